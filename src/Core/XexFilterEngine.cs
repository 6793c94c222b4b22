/*
 * Filters, rearranges and rewrites .XEX blocks. Run checks that the options are compatible and
 * parses their strings. It then loads each input file into numbered input blocks, either XEX
 * blocks from XexReader or raw 64 KB slices at address 0, and appends -v/-w values as extra
 * blocks. When an output is named, the selected blocks are merged across small gaps, cut at split
 * addresses, stripped of zero runs and optionally relocated. They are then serialized into a
 * memory stream, or first painted into a 64 KB image that is emitted whole or in extracted ranges.
 * Counters, the address-list cursor and the mapping flag are instance state shared by these steps.
 */
namespace XEX26.Core;

/// <summary>
/// Vstupný alebo výstupný blok filtra.
/// </summary>
public sealed class FilterBlock
{
    public int Index { get; init; }
    /// <summary>Začiatočná adresa; null pri výstupe iba dát.</summary>
    public int? Start { get; init; }
    public int? End { get; init; }
    /// <summary>
    /// With both addresses, the length is the address span, so $2000-$20FF gives 256. Data-only
    /// output blocks use the data length instead.
    /// </summary>
    public int Length => Start is { } s && End is { } e ? e - s + 1 : Data.Length;
    public string? Source { get; init; }
    public string? Message { get; init; }
    public byte[] Data { get; init; } = [];
    public string? Label => Start is { } s ? Labels.NameOf(s) : null;
    public string Description => Start is { } s && End is { } e ? BlockFormatter.Describe(s, e, Data) : "DATA";
}

/// <summary>
/// Filtrovanie blokov .XEX: číta vstupy, pridáva hodnoty a zapisuje výstup podľa <see cref="FilterOptions"/>.
/// Priebeh sa vypisuje do <see cref="TextWriter"/> zadaného v konštruktore.
/// </summary>
public sealed class XexFilterEngine
{
    private readonly TextWriter _log;
    private readonly List<FilterBlock> _inputBlocks = [];
    private readonly List<FilterBlock> _outputBlocks = [];
    /// <summary>
    /// While _mapping is set, output blocks are copied here instead of being written, and later
    /// blocks overwrite the overlapping bytes of earlier ones.
    /// </summary>
    private readonly byte[] _map = new byte[0x10000]; // $0000-$FFFF

    private FilterOptions _options = new FilterOptions();
    private List<int> _cuts = [];
    /// <summary>
    /// _newAddressPos consumes these in order, one per output block, and a null End keeps the
    /// block's own length. WriteBlock inserts extra entries when a block overflows its new range.
    /// </summary>
    private List<(int Start, int? End)> _newAddresses = [];
    private int _newAddressPos;
    private bool _mapping;
    /// <summary>
    /// Counts every output byte: 2 for the $FFFF header, 4 for each block header, plus each block's
    /// data.
    /// </summary>
    private int _written;
    private int _outIndex;
    private MemoryStream _out = new();

    public XexFilterEngine(TextWriter log) => _log = log;

    public List<FilterBlock> InputBlocks => _inputBlocks;
    public List<FilterBlock> OutputBlocks => _outputBlocks;
    /// <summary>Bajty zapísaného výstupu; nastaví sa pri <see cref="Run"/>, ak je zadaný <see cref="FilterOptions.Output"/>.</summary>
    public byte[]? OutputData { get; private set; }
    public int BytesWritten => _written;

    /// <summary>
    /// Without openOutput the result is kept only in OutputData. When no output is named, Run stops
    /// after filling InputBlocks.
    /// </summary>
    public void Run(FilterOptions options, Func<string, Stream>? openOutput = null)
    {
        _options = options;
        if ((_options.MaxFill is not null || _options.Include is not null || _options.Split is not null
            || _options.DataOnly || _options.Extract is not null || _options.Addresses is not null
            || _options.MemoryMap || _options.RemoveZeros || _options.Exclude is not null) && _options.Output is null)
            throw new XexFilterException("-o option is required for selected options");
        if ((_options.Addresses is not null || _options.Split is not null) && (_options.DataOnly || _options.MemoryMap))
            throw new XexFilterException("Do not use -a or -s options with -d or -m");
        if ((_options.Addresses is not null || _options.MemoryMap) && _options.RemoveZeros)
            throw new XexFilterException("Do not use -a or -m options with -r");
        if (_options.MemoryMap && _options.Extract is not null)
            throw new XexFilterException("Do not use -m option with -e");
        if (_options.Exclude is not null && _options.Include is not null)
            throw new XexFilterException("Do not use -x option with -i");

        List<long>? include = _options.Include is null ? null : OptionParser.BlockIndexes(_options.Include, "Invalid block count list", "Invalid block count list (double \"-\")");
        long? maxFill = _options.MaxFill is null ? null : OptionParser.MaxFill(_options.MaxFill);
        _cuts = _options.Split is null ? [] : OptionParser.SplitAddresses(_options.Split);
        _newAddresses = _options.Addresses is null ? [] : OptionParser.NewAddresses(_options.Addresses);
        List<(int Start, int End)> extract = _options.Extract is null ? [] : OptionParser.ExtractRanges(_options.Extract);
        List<(int Address, int Value)> assigns = _options.Values is null ? [] : OptionParser.Assignments(_options.Values, words: false);
        List<(int Address, int Value)> words = _options.Words is null ? [] : OptionParser.Assignments(_options.Words, words: true);
        HashSet<long> exclude = _options.Exclude is null ? [] : OptionParser.BlockIndexes(_options.Exclude, "Invalid block exclusion list", "Invalid block exclusion list (double \"-\")").ToHashSet();

        // -e also needs the memory image, because extraction ranges are copied out of _map after
        // all blocks have been painted.
        _mapping = _options.MemoryMap || _options.Extract is not null;

        foreach (string file in _options.Files)
            ReadInput(file);

        if (_options.Values is not null)
        {
            _log.WriteLine("Adding values...");
            // These values are appended after the file blocks, so their block numbers follow those
            // of the files.
            foreach ((int addr, int v) in assigns)
                AddInput(addr, addr, [(byte)v], "-v", null);
        }
        if (_options.Words is not null)
        {
            _log.WriteLine("Adding words...");
            // Words are stored little-endian: $1234 at $02E0 becomes $34 $12 at $02E0-$02E1.
            foreach ((int addr, int v) in words)
                AddInput(addr, addr + 1, [(byte)v, (byte)(v >> 8)], "-w", null);
        }

        if (_options.Output is null) return; // iba analýza

        _log.WriteLine("Writing \"" + _options.Output + "\"...");
        Stream? stream = null;
        if (openOutput is not null)
        {
            // Any failure to open the output is turned into XexFilterException.
            try { stream = openOutput(_options.Output); }
            catch (Exception) { throw new XexFilterException("ERROR - Cannot write output file"); }
        }

        try
        {
            // The whole output is built in _out first, and the stream receives it only after
            // WriteOutput returns. The finally block disposes the stream even when writing throws.
            WriteOutput(include, exclude, maxFill, extract);
            OutputData = _out.ToArray();
            stream?.Write(OutputData);
        }
        finally { stream?.Dispose(); }
        _log.WriteLine($"{_written} bytes written");
    }

    // ------------------------------------------------------------------ čítanie

    private void ReadInput(string file)
    {
        _log.WriteLine("Analyzing \"" + file + "\"...");
        byte[] data;
        try { data = File.ReadAllBytes(file); }
        catch (Exception) { throw new XexFilterException("ERROR - Cannot open " + file); }

        if (_options.RawInput)
        {
            // Raw input is cut into 64 KB slices, each placed at address 0. A 70000-byte file
            // gives blocks 0-65535 and 0-4463.
            for (int a = 0; a < data.Length; a += 0x10000)
            {
                int n = Math.Min(0x10000, data.Length - a);
                AddInput(0, n - 1, data.AsSpan(a, n).ToArray(), file);
            }
            return;
        }

        // This is set by the first $FFFF header. Without Fix, a block, range or extra-pointer
        // event before it means the input is not an XEX file.
        bool header = false;
        foreach (XexEvent ev in XexReader.Read(data))
        {
            switch (ev.Kind)
            {
                case XexEventKind.Header:
                    _log.WriteLine(BlockFormatter.HeaderLine());
                    header = true;
                    break;
                case XexEventKind.IncompleteAddress:
                    // An incomplete end address before any header is reported as not XEX, and any
                    // other incomplete address as corruption. With Fix it is only logged.
                    if (ev.InEndAddress && !header && !_options.Fix) throw new XexFilterException("ERROR - Not an XEX file");
                    if (!_options.Fix) throw new XexFilterException("ERROR - Corrupt file: Incomplete address");
                    _log.WriteLine("Incomplete address!");
                    break;
                case XexEventKind.ExtraPointers:
                    if (!header && !_options.Fix) throw new XexFilterException("ERROR - Not an XEX file");
                    // With Fix, trailing pointers are dropped without a log line.
                    if (!_options.Fix) throw new XexFilterException("ERROR - Extra pointers at end of file");
                    break;
                case XexEventKind.InvalidRange:
                    if (!header && !_options.Fix) throw new XexFilterException("ERROR - Not an XEX file");
                    _log.WriteLine($"-: {ev.Start}-{ev.End} [{BlockFormatter.Hex(ev.Start)}-{BlockFormatter.Hex(ev.End)}]");
                    if (!_options.Fix) throw new XexFilterException("ERROR - Corrupt file: invalid addresses");
                    _log.WriteLine("Corrupt file: invalid addresses");
                    break;
                case XexEventKind.Block:
                    if (!header && !_options.Fix) throw new XexFilterException("ERROR - Not an XEX file");
                    if (ev.IsTruncated && !_options.Fix)
                    {
                        _log.WriteLine(BlockFormatter.BlockLine(_inputBlocks.Count + 1, ev.Start, ev.End, ev.Data, null));
                        throw new XexFilterException($"ERROR - Corrupt file: {ev.ReadLength} bytes of {ev.Length}");
                    }
                    // With Fix, a truncated block keeps its full length, with the missing tail
                    // zero-filled by XexReader, and it carries a message.
                    AddInput(ev.Start, ev.End, ev.Data, file, ev.IsTruncated ? $"truncated at {ev.ReadLength} bytes" : null);
                    break;
            }
        }
    }

    /// <summary>
    /// Input block numbers are 1-based and are the numbers that the -i and -x lists refer to.
    /// </summary>
    private void AddInput(int start, int end, byte[] data, string source, string? message = null)
    {
        FilterBlock block = new()
        {
            Index = _inputBlocks.Count + 1, Start = start, End = end, Data = data, Source = source, Message = message,
        };
        _inputBlocks.Add(block);
        _log.WriteLine(BlockFormatter.BlockLine(block.Index, start, end, data, message));
    }

    // ------------------------------------------------------------------ zápis

    private void WriteOutput(List<long>? include, HashSet<long> exclude, long? maxFill, List<(int Start, int End)> extract)
    {
        // DataOnly output gets neither this $FFFF header nor any block headers.
        if (!_options.DataOnly)
        {
            _out.Write([0xFF, 0xFF]);
            _written = 2;
            _log.WriteLine(BlockFormatter.HeaderLine());
        }
        // An -i list is used as given, in its own order, with every entry checked by BlockAt.
        // Otherwise all blocks are taken in ascending order, minus the -x set.
        List<long> indexes = include ?? Enumerable.Range(1, _inputBlocks.Count).Select(i => (long)i).Where(i => !exclude.Contains(i)).ToList();
        if (indexes.Count == 0) throw new XexFilterException("ERROR - No blocks written");

        FilterBlock block = BlockAt(indexes[0]);
        List<byte> data = new(block.Data);
        int start = block.Start!.Value, end = block.End!.Value;
        // Consecutive selected blocks merge when the gap fits maxFill. $2000-$20FF followed by
        // $2104-$21FF has a hole of 4, so a maxFill of 4 or more joins them into $2000-$21FF with
        // four zero bytes. A negative hole, from an overlap or a lower address, always starts a
        // new range.
        foreach (long index in indexes.Skip(1))
        {
            FilterBlock next = BlockAt(index);
            long hole = next.Start!.Value - end - 1L;
            if (maxFill is not null && hole >= 0 && hole <= maxFill.Value)
            {
                data.AddRange(new byte[hole]);
                data.AddRange(next.Data);
                end = next.End!.Value;
            }
            else
            {
                WriteRange(start, end, data.ToArray());
                data = [.. next.Data];
                start = next.Start.Value;
                end = next.End!.Value;
            }
        }
        WriteRange(start, end, data.ToArray());

        // Cleared so that the map itself reaches the output; every WriteRange above only painted
        // _map.
        _mapping = false;
        // -m emits the whole 64 KB image as one range, while -e copies each requested range out of
        // the image.
        if (_options.MemoryMap) WriteRange(0, 0xFFFF, _map);
        else foreach ((int from, int to) in extract) WriteRange(from, to, _map.AsSpan(from, to - from + 1).ToArray());
    }

    /// <summary>
    /// Splits the range at each cut strictly inside it; the early break relies on _cuts being
    /// ascending. For example, $2000-$3FFF with cut $3000 yields $2000-$2FFF and $3000-$3FFF, and a
    /// cut equal to start is ignored.
    /// </summary>
    private void WriteRange(int start, int end, byte[] data)
    {
        foreach (int c in _cuts)
        {
            if (c > end) break;
            if (start < c && c <= end)
            {
                WriteBlock(start, c - 1, data[..(c - start)]);
                data = data[(c - start)..];
                start = c;
            }
        }
        WriteBlock(start, end, data);
    }

    private void WriteBlock(int start, int? end, byte[] data)
    {
        // With -r, leading and trailing zeros are trimmed from blocks longer than two bytes. Each
        // run of five or more zeros then splits the block, and the pieces before a run are written
        // recursively. An all-zero block writes nothing.
        if (_options.RemoveZeros)
        {
            if (data.Length > 2)
            {
                int lead = 0;
                while (lead < data.Length && data[lead] == 0) lead++;
                data = data[lead..];
                start += lead;
                int trail = 0;
                while (trail < data.Length && data[^(trail + 1)] == 0) trail++;
                data = data[..^trail];
                // A null end, from an overflow remainder, stays null and is later computed from
                // the length.
                end = end is null ? null : end.Value - trail;
            }
            while (FindZeroRun(data, out int pos, out int len))
            {
                if (pos > 0) WriteBlock(start, start + pos - 1, data[..pos]);
                start += pos + len;
                data = data[(pos + len)..];
            }
            if (data.Length == 0) return;
        }

        int length = data.Length;
        // Mapping copies only up to $FFFF, and any bytes beyond it are dropped.
        if (_mapping)
        {
            int n = Math.Min(length, 0x10000 - start);
            Array.Copy(data, 0, _map, start, n);
            return;
        }

        _outIndex++;
        // With -a, each output block takes the next address pair. Running out of pairs, or an end
        // above $FFFF, aborts.
        if (_options.Addresses is not null)
        {
            if (_newAddressPos >= _newAddresses.Count)
                throw new XexFilterException("ERROR - Missing addresses in -a list");
            (start, int? newEnd) = _newAddresses[_newAddressPos++];
            end = newEnd ?? start + length - 1;
            if (end is > 0xFFFF)
                throw new XexFilterException($"ERROR - New end address {end} out of range");
        }
        int blockEnd = end ?? start + length - 1;
        int blockLength = blockEnd - start + 1;
        _written += blockLength;

        // If the target range is longer than the data, the chunk is zero-padded and marked filled.
        // If it is shorter, only the first blockLength bytes go here and the block is marked
        // truncated.
        byte[] chunk = length == blockLength ? data : data.AsSpan(0, Math.Min(length, blockLength)).ToArray();
        if (length < blockLength) Array.Resize(ref chunk, blockLength);
        string? msg = length > blockLength ? "truncated" : length < blockLength ? "filled" : null;

        if (_options.DataOnly)
        {
            _log.WriteLine(BlockFormatter.DataOnlyLine(_outIndex, length));
            _outputBlocks.Add(new FilterBlock { Index = _outIndex, Data = chunk });
        }
        else
        {
            // The block header is start and end, little-endian, so $2000-$20FF gives $00 $20 $FF
            // $20.
            _out.Write([(byte)start, (byte)(start >> 8), (byte)blockEnd, (byte)(blockEnd >> 8)]);
            _log.WriteLine(BlockFormatter.BlockLine(_outIndex, start, blockEnd, chunk, msg));
            _outputBlocks.Add(new FilterBlock { Index = _outIndex, Start = start, End = blockEnd, Data = chunk, Message = msg });
            _written += 4;
        }

        _out.Write(chunk);
        // The overflow continues as a new block right after this one. Inserting
        // (start+blockLength, null) at the cursor makes the recursive call take that entry instead
        // of the next -a pair. For example, 300 bytes relocated to $2000-$20FF leave 44 bytes
        // written at $2100-$212B.
        if (length > blockLength)
        {
            _newAddresses.Insert(_newAddressPos, (start + blockLength, null));
            WriteBlock(start + blockLength, null, data[blockLength..]);
        }
    }

    /// <summary>
    /// Finds the first run of at least five zeros and skips shorter runs whole. For 01 00 00 01 00
    /// 00 00 00 00 02 it returns pos 4 and len 5.
    /// </summary>
    private static bool FindZeroRun(byte[] data, out int pos, out int len)
    {
        for (int a = 0; a < data.Length; a++)
        {
            if (data[a] == 0)
            {
                int b = a;
                while (b < data.Length && data[b] == 0) b++;
                if (b - a >= 5)
                {
                    pos = a;
                    len = b - a;
                    return true;
                }
                a = b;
            }
        }
        pos = len = 0;
        return false;
    }

    /// <summary>
    /// Block numbers are 1-based, and zero, negative or too-large numbers abort.
    /// </summary>
    private FilterBlock BlockAt(long i)
        => i is <= 0 || i > _inputBlocks.Count ? throw new XexFilterException($"ERROR - Invalid block {i}") : _inputBlocks[(int)i - 1];
}

/// <summary>Chyba pri filtrovaní; <c>XexFilterEngine</c> ňou ukončí spracovanie.</summary>
public sealed class XexFilterException(string message) : Exception(message);
