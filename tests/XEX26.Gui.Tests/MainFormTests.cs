/*
 * Drives the real main window end to end. Each test writes XEX files to the temp folder and opens
 * a MainForm on its own STA thread through WithForm. It then changes controls found by reflection
 * or by their button text, and waits in Settle until the refresh timer has rebuilt the preview.
 * Finally it reads the grids, the status label and the command-line box. Private fields and
 * protected handlers are reached by name, so renaming one in MainForm breaks these tests. Test
 * parallelization is turned off for the assembly, so the forms of different tests never run at
 * once.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XEX26.Gui.Tests;

/// <summary>Drives the real MainForm, shown on its own STA thread, through its controls.</summary>
public class MainFormTests
{
    /// <summary>
    /// Thirty-two bytes: sixteen fixed bytes followed by 1 to 16, so the block built from it at
    /// $2000 spans $2000-$201F.
    /// </summary>
    static readonly byte[] Code = [0xA9, 0x22, 0x8D, 0xC6, 0x02, 0x4C, 0x05, 0x20, 0, 0, 0, 0, 0, 0, 0, 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16];
    /// <summary>
    /// A two-byte block at $02E0-$02E1 holding the little-endian word $2000; the grids label it
    /// RUNAD.
    /// </summary>
    static readonly byte[] Run = Block(0x02E0, 0x00, 0x20);
    /// <summary>
    /// Three blocks, $2000-$201F, $2040-$2043 and $02E0-$02E1, behind one $FFFF header: 2 + (4+32)
    /// + (4+4) + (4+2) = 52 bytes.
    /// </summary>
    static readonly byte[] Game = File(Block(0x2000, Code), Block(0x2040, 1, 2, 3, 4), Run);
    /// <summary>
    /// A second file whose blocks are $3000-$3001 and $02E2-$02E3; the second one holds $3000 and
    /// is labelled INITAD.
    /// </summary>
    static readonly byte[] Two = File(Block(0x3000, 9, 9), Block(0x02E2, 0x00, 0x30));

    static byte[] Block(int start, params byte[] data)
    {
        // The end address is inclusive, so Block(0x3000, 9, 9) gives 00 30 01 30 09 09: start and
        // end as low byte then high byte, then the data.
        int end = start + data.Length - 1;
        return [(byte)start, (byte)(start >> 8), (byte)end, (byte)(end >> 8), .. data];
    }

    /// <summary>
    /// Prepends the $FFFF header once and concatenates the blocks in the given order.
    /// </summary>
    static byte[] File(params byte[][] blocks) => [0xFF, 0xFF, .. blocks.SelectMany(b => b)];

    static string Write(byte[] bytes)
    {
        // A fresh GUID per call keeps the files of different tests from colliding in the shared
        // temp folder.
        string path = Path.Combine(Path.GetTempPath(), "xex26-" + Guid.NewGuid().ToString("N") + ".xex");
        System.IO.File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// Windows Forms controls, drag and drop and the clipboard need a single-threaded apartment, so
    /// the test body runs on a new STA thread. The form is shown and settled first and disposed
    /// when the body returns. Any exception is captured and rethrown on the calling thread with
    /// ExceptionDispatchInfo, which keeps its original stack trace, so xUnit reports the failure
    /// where it happened.
    /// </summary>
    static void WithForm(string[] args, Action<MainForm> test)
    {
        Exception? failure = null;
        Thread thread = new(() =>
        {
            try
            {
                using MainForm form = new(args);
                form.Show();
                Settle(form);
                test(form);
            }
            catch (Exception e) { failure = e; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Join blocks until the form is disposed, so the check below sees the final value of
        // failure.
        thread.Join();
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// Reads a private instance field of MainForm by name; a misspelled name makes GetField return
    /// null and the call fail with NullReferenceException rather than a clear assertion.
    /// </summary>
    static T Field<T>(MainForm form, string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;

    /// <summary>
    /// Calls a non-public method such as OnDragDrop or OnKeyDown whose single parameter has exactly
    /// the runtime type of e, raising the event without real mouse or keyboard input.
    /// </summary>
    static void Protected(Control control, string method, EventArgs e) =>
        control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, [e.GetType()], null)!.Invoke(control, [e]);

    /// <summary>Lets the form's refresh timer run the preview.</summary>
    static void Settle(MainForm form)
    {
        var timer = Field<System.Windows.Forms.Timer>(form, "_refreshTimer");
        // Pumps messages every 10 ms at least five times, even when the timer is already off, and
        // at most 500 times (about five seconds) while it stays enabled; the assertion fails if
        // the preview never finished.
        for (int i = 0; i < 500 && (timer.Enabled || i < 5); i++)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        Assert.False(timer.Enabled);
    }

    static void Click(MainForm form, string text)
    {
        // Finds the button by its visible Slovak text anywhere in the control tree; Single throws
        // if no button or several buttons carry that text.
        Button button = All(form).OfType<Button>().Single(b => b.Text == text);
        button.PerformClick();
        Settle(form);
    }

    /// <summary>
    /// Walks the tree depth first, yielding each control before its children.
    /// </summary>
    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    static List<string> Files(MainForm form) => Field<ListBox>(form, "_files").Items.Cast<string>().ToList();
    static DataGridView Grid(MainForm form, string name) => Field<DataGridView>(form, name);
    /// <summary>
    /// string.Join writes a null cell as an empty string, which is why rows without a label come
    /// out as ,,RUNAD,,INITAD.
    /// </summary>
    static string Column(DataGridView grid, string column) => string.Join(",", grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[column].Value));
    static string Status(MainForm form) => Field<ToolStripStatusLabel>(form, "_status").Text;
    static string Text(MainForm form, string name) => Field<TextBox>(form, name).Text;
    /// <summary>
    /// Option text boxes and flag check boxes are looked up by their one-letter option key in
    /// dictionaries the form keeps.
    /// </summary>
    static TextBox Option(MainForm form, char key) => Field<Dictionary<char, TextBox>>(form, "_values")[key];
    static CheckBox Flag(MainForm form, char key) => Field<Dictionary<char, CheckBox>>(form, "_flags")[key];

    [Fact]
    public void Starts_with_the_files_given()
    {
        // missing.xex does not exist and is left out of both the file list and the command line,
        // while the two real files keep their order.
        string game = Write(Game), two = Write(Two);
        WithForm([game, "missing.xex", two], form =>
        {
            Assert.Equal([game, two], Files(form));
            // Start cells show hex and decimal side by side; the five input blocks are the three
            // of Game followed by the two of Two.
            Assert.Equal("$2000  8192,$2040  8256,$02E0   736,$3000 12288,$02E2   738", Column(Grid(form, "_inputGrid"), "Start"));
            Assert.Equal(",,RUNAD,,INITAD", Column(Grid(form, "_inputGrid"), "Label"));
            Assert.Equal("32,4,2,2,2", Column(Grid(form, "_outputGrid"), "Length"));
            // 64 bytes is one output file: a 2-byte header plus 36 + 8 + 6 + 6 + 6 bytes for the
            // five blocks with their 4-byte headers.
            Assert.Equal("Vstupné bloky: 5, výstupné bloky: 5, 64 bajtov.", Status(form));
            Assert.Equal($"xex26 {game} {two}", Text(form, "_commandLine"));
        });
    }

    [Fact]
    public void Files_are_added_removed_moved_and_cleared()
    {
        string game = Write(Game), two = Write(Two);
        WithForm([game], form =>
        {
            ListBox files = Field<ListBox>(form, "_files");
            DataGridView input = Grid(form, "_inputGrid");
            DataObject drop = new(DataFormats.FileDrop, new[] { two });
            // Drops the second file by calling OnDragDrop directly with a FileDrop data object;
            // the same object is reused for the drop further down.
            Protected(form, "OnDragDrop", new DragEventArgs(drop, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
            Settle(form);
            Assert.Equal([game, two], Files(form));
            Assert.Equal(5, input.Rows.Count);

            files.SelectedIndex = 1;
            // The second file moves to the top, and the input grid follows the file order, so its
            // first row is now $3000.
            Click(form, "Hore");
            Assert.Equal([two, game], Files(form));
            Assert.Equal("$3000 12288", input.Rows[0].Cells["Start"].Value);
            // The selection follows the moved file to index 0, so moving it down restores the
            // original order.
            Click(form, "Dole");
            Assert.Equal([game, two], Files(form));

            // Clearing first leaves only the first file selected before Delete is sent to the list
            // box.
            files.ClearSelected();
            files.SelectedIndex = 0;
            Protected(files, "OnKeyDown", new KeyEventArgs(Keys.Delete));
            Settle(form);
            Assert.Equal([two], Files(form));
            // Only Two's two blocks remain in the input grid.
            Assert.Equal(2, input.Rows.Count);

            files.SelectedIndex = 0;
            Click(form, "Odstrániť");
            Assert.Empty(Files(form));
            Assert.Equal(0, input.Rows.Count);
            // With no files left, the status falls back to a prompt to add XEX files.
            Assert.StartsWith("Pridaj XEX súbory", Status(form));

            Protected(form, "OnDragDrop", new DragEventArgs(drop, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
            Settle(form);
            // Vymazať empties the list after the file was dropped in again.
            Click(form, "Vymazať");
            Assert.Empty(Files(form));
        });
    }

    /// <summary>
    /// Each row sets one option and lists the start addresses expected in the output grid; flags
    /// are set by ticking their box, valued options by typing text. -s $2010 splits the $2000 block
    /// in two. -z 32 merges $2000 and $2040, because the gap $2020-$203F is 32 bytes. -r drops the
    /// eight zeros at $2008-$200F. -d leaves three rows with no start address.
    /// </summary>
    [Theory]
    [InlineData('i', "3,1", "$02E0,$2000")]
    [InlineData('x', "2", "$2000,$02E0")]
    [InlineData('s', "$2010", "$2000,$2010,$2040,$02E0")]
    [InlineData('e', "$2041-$2042", "$2041")]
    [InlineData('a', "$4000-$400F,$5000,$6000", "$4000,$4010,$5000,$6000")]
    [InlineData('v', "559=0", "$2000,$2040,$02E0,$022F")]
    [InlineData('w', "$3000", "$2000,$2040,$02E0,$02E0")]
    [InlineData('z', "32", "$2000,$02E0")]
    [InlineData('r', null, "$2000,$2010,$2040,$02E0")]
    [InlineData('d', null, ",,")]
    [InlineData('m', null, "$0000")]
    [InlineData('b', null, "$0000")]
    [InlineData('f', null, "$2000,$2040,$02E0")]
    public void Each_option_changes_the_preview_and_the_command_line(char key, string? value, string starts)
    {
        string game = Write(Game);
        WithForm([game], form =>
        {
            if (value is null) Flag(form, key).Checked = true;
            else Option(form, key).Text = value;
            Settle(form);
            // A flag appears as -k alone, a valued option as -k followed by its text, and both
            // come before the file.
            string option = value is null ? "-" + key : $"-{key} {value}";
            Assert.Equal($"xex26 {option} {game}", Text(form, "_commandLine"));
            // Keeps only the hex part of each Start cell, so "$2000  8192" compares as $2000 and
            // empty cells stay empty.
            Assert.Equal(starts, string.Join(",", Column(Grid(form, "_outputGrid"), "Start").Split(',').Select(s => s.Split(' ')[0])));
            Assert.StartsWith("Vstupné bloky: ", Status(form));
        });
    }

    [Fact]
    public void Bad_values_and_notes_show_in_slovak()
    {
        // Declares $2000-$200F, 16 bytes, but holds only 4 of them, so loading fails without -f.
        string damaged = Write([0xFF, 0xFF, 0x00, 0x20, 0x0F, 0x20, 5, 5, 5, 5]);
        WithForm([damaged], form =>
        {
            Assert.Equal("CHYBA - Poškodený súbor: načítaných 4 z 16 bajtov (skús voľbu -f)", Status(form));
            // Errors are shown in Firebrick in the status label.
            Assert.Equal(Color.Firebrick, Field<ToolStripStatusLabel>(form, "_status").ForeColor);

            Flag(form, 'f').Checked = true;
            Option(form, 'v').Text = "1";
            Option(form, 'a').Text = "$4000-$4007,$5000-$5001";
            Settle(form);
            // Notes from the library appear in Slovak, with an empty cell where a row has none.
            Assert.Equal("skrátený na 4 bajtov,", Column(Grid(form, "_inputGrid"), "Note"));
            Assert.Equal("skrátený,,doplnený nulami", Column(Grid(form, "_outputGrid"), "Note"));

            // 1-2-3 is rejected; the message goes to both the status bar and the end of the log,
            // and the input grid keeps its previous two rows.
            Option(form, 'i').Text = "1-2-3";
            Settle(form);
            const string message = "Neplatný zoznam blokov (-i): dvakrát \"-\"";
            Assert.Equal(message, Status(form));
            Assert.EndsWith(message + Environment.NewLine, Text(form, "_log"));
            Assert.Equal(2, Grid(form, "_inputGrid").Rows.Count);
        });
    }

    [Fact]
    public void Selected_blocks_show_their_dump_and_fill_the_index_lists()
    {
        string game = Write(Game);
        WithForm([game], form =>
        {
            DataGridView input = Grid(form, "_inputGrid");
            input.ClearSelection();
            // Selecting the second block alone fills the hex pane with a dump starting at its
            // address, $2040.
            input.Rows[1].Selected = true;
            Assert.StartsWith("$2040: 01 02 03 04    ", Text(form, "_hex"));

            // Rows 0 and 2 are added to the already selected row 1, so the first menu item writes
            // 1-3: 1-based indices with a consecutive run collapsed into a range.
            input.Rows[0].Selected = true;
            input.Rows[2].Selected = true;
            input.ContextMenuStrip!.Items[0].PerformClick();
            Settle(form);
            Assert.Equal("1-3", Option(form, 'i').Text);

            input.ClearSelection();
            input.Rows[0].Selected = true;
            input.Rows[2].Selected = true;
            // With only rows 0 and 2 selected, the second menu item clears -i and puts 1,3 into
            // -x, leaving only block 2 in the output.
            input.ContextMenuStrip.Items[1].PerformClick();
            Settle(form);
            Assert.Equal("", Option(form, 'i').Text);
            Assert.Equal("1,3", Option(form, 'x').Text);
            Assert.Equal(1, Grid(form, "_outputGrid").Rows.Count);
        });
    }

    [Fact]
    public void Saves_the_output_as_xex26_writes_it()
    {
        // Write creates an empty .xex file; changing the extension gives a path with no file yet
        // for the saved output.
        string game = Write(Game), output = Path.ChangeExtension(Write([]), ".out");
        WithForm([game], form =>
        {
            Option(form, 'i').Text = "3,1";
            Field<TextBox>(form, "_output").Text = output;
            Settle(form);
            Click(form, "Uložiť výstup");
            // The saved bytes equal a file holding RUNAD first and then the $2000 block, matching
            // -i 3,1.
            Assert.Equal(File(Run, Block(0x2000, Code)), System.IO.File.ReadAllBytes(output));
            Assert.Equal($"Uložené: \"{output}\".", Status(form));
            // After saving, the second bottom tab is selected.
            Assert.Equal(1, Field<TabControl>(form, "_bottomTabs").SelectedIndex);

            Option(form, 'i').Text = "2";
            Flag(form, 'd').Checked = true;
            // Builds a WM_KEYDOWN message (0x0100) for S and passes Ctrl+S to the protected
            // ProcessCmdKey, which returns true when the form handles the shortcut; with -d and -i
            // 2 the file then holds only 1, 2, 3, 4.
            Message keyDown = Message.Create(form.Handle, 0x0100, (IntPtr)Keys.S, IntPtr.Zero);
            object[] key = [keyDown, Keys.Control | Keys.S];
            Assert.True((bool)typeof(Form).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, key));
            Assert.Equal([1, 2, 3, 4], System.IO.File.ReadAllBytes(output));
        });
    }

    [Fact]
    public void Copies_the_command_resets_options_and_clears_all()
    {
        string game = Write(Game);
        WithForm([game], form =>
        {
            Option(form, 'x').Text = "1";
            Flag(form, 'r').Checked = true;
            Field<TextBox>(form, "_output").Text = "out.xex";
            Settle(form);
            Click(form, "Kopírovať príkaz");
            // Flags come before valued options, and -o comes before the files in the copied
            // command.
            Assert.Equal($"xex26 -r -x 1 -o out.xex {game}", Clipboard.GetText());

            // Zrušiť voľby clears every option but keeps the output path.
            Click(form, "Zrušiť voľby");
            Assert.Equal("", Option(form, 'x').Text);
            Assert.False(Flag(form, 'r').Checked);
            Assert.Equal($"xex26 -o out.xex {game}", Text(form, "_commandLine"));

            // The clear-all item is found by its text, ampersand mnemonic included, in the first
            // top-level menu; it also empties the output path and the command line.
            var menu = (ToolStripMenuItem)form.MainMenuStrip!.Items[0];
            menu.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "&Vymazať všetko").PerformClick();
            Settle(form);
            Assert.Empty(Files(form));
            Assert.Equal("", Text(form, "_output"));
            Assert.Equal("", Text(form, "_commandLine"));
        });
    }
}
