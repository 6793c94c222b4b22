/*
 * Windows Forms front end that gathers input files, option text boxes and flag checkboxes into a
 * FilterOptions object and runs XexFilterEngine on it. Every edit calls ScheduleRefresh, which
 * restarts a 300 ms timer. When the timer fires, RefreshPreview rebuilds the command line text and
 * runs the engine twice, once only reading the inputs and once with all options, then fills the
 * two block grids, the hex dump, the log and the status bar. Saving runs the engine again with a
 * factory that creates output files. Grid rows keep their FilterBlock in Tag, which ShowHex,
 * SetIndexOption and SaveBlockData read back.
 */
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using XEX26.Core;

namespace XEX26.Gui;

public sealed class MainForm : Form
{
    /// <summary>
    /// Each Key is the letter under which BuildLeftPanel stores the text box in _values and which
    /// CurrentOptions reads back through Value. Entries appear as table rows in this order. A new
    /// entry only has an effect if CurrentOptions also reads its key.
    /// </summary>
    static readonly (char Key, string Label, string Tip)[] ValueOptions =
    [
        ('i', "-i Vybrať bloky", "Zoznam indexov blokov na zápis, v tomto poradí.\nPríklad: 3-5,1  alebo  83-1,84 (opačne)"),
        ('x', "-x Vylúčiť bloky", "Zoznam indexov blokov, ktoré sa vynechajú.\nPríklad: 2,4-6"),
        ('s', "-s Rozdeliť na", "Adresy v pamäti, na ktorých sa bloky rozdelia.\nPríklad: $6000  alebo  $2050-$2060 (oddelí tento rozsah)"),
        ('e', "-e Extrahovať", "Rozsahy pamäte vybraté zo simulovanej pamäte.\nPríklad: $2000-$20FF,$A000"),
        ('a', "-a Nové adresy", "Jedna nová adresa pre každý výstupný blok (rozsah blok rozdelí alebo doplní nulami).\nPríklad: $4000,$5000-$50FF"),
        ('v', "-v Pridať bajty", "Pridá jednobajtové bloky. Predvolená adresa $0000, potom nasledujúce.\nPríklad: 559=0,54017=$B3,RAMTOP=$80"),
        ('w', "-w Pridať slová", "Pridá dvojbajtové bloky (word). Predvolená adresa RUNAD ($02E0), potom +2.\nPríklad: $2000  alebo  INITAD=$2000"),
        ('z', "-z Max. medzera", "Spojí po sebe idúce bloky, ak je medzera medzi nimi najviac toľko bajtov.\n0 = iba priamo nadväzujúce bloky."),
    ];

    /// <summary>
    /// Keys index _flags, and CurrentOptions looks up 'r', 'd', 'm', 'b' and 'f' directly, so
    /// removing an entry makes that lookup throw KeyNotFoundException.
    /// </summary>
    static readonly (char Key, string Label, string Tip)[] FlagOptions =
    [
        ('r', "-r Odstrániť nuly", "Odstráni viac ako 4 nuly za sebou (blok sa rozdelí) a nuly na začiatku a konci bloku."),
        ('d', "-d Iba dáta", "Zapíše iba dáta bez hlavičky $FFFF a adries."),
        ('m', "-m Mapa pamäte", "Zapíše 64K obraz pamäte z vybraných blokov."),
        ('b', "-b Surové dáta", "Načíta vstupné súbory ako surové dáta na adrese $0000 (umiestni ich voľbou -a)."),
        ('f', "-f Opraviť", "Toleruje chýbajúce hlavičky, skrátené bloky a nadbytočné dáta na konci."),
    ];

    /// <summary>
    /// Items are full paths, and their order is the order of files handed to the engine.
    /// MultiExtended lets RemoveSelectedFiles delete several at once, while MoveFile moves only
    /// SelectedIndex.
    /// </summary>
    readonly ListBox _files = new()
    {
        Dock = DockStyle.Fill,
        HorizontalScrollbar = true,
        SelectionMode = SelectionMode.MultiExtended,
        IntegralHeight = false,
    };
    /// <summary>
    /// Filled by BuildLeftPanel, which the constructor runs before anything can schedule a refresh,
    /// so CurrentOptions always finds every key.
    /// </summary>
    readonly Dictionary<char, TextBox> _values = [];
    readonly Dictionary<char, CheckBox> _flags = [];
    readonly TextBox _output = new() { Dock = DockStyle.Fill };
    readonly TextBox _commandLine = new() { Dock = DockStyle.Fill, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical };
    /// <summary>
    /// The input grid lists blocks as read from the files, and the output grid lists the filtered
    /// preview. Both come from CreateGrid, so their columns match the value order used in Fill.
    /// </summary>
    readonly DataGridView _inputGrid = CreateGrid();
    readonly DataGridView _outputGrid = CreateGrid();
    readonly TextBox _hex = CreateMonoBox();
    readonly TextBox _log = CreateMonoBox();
    readonly TabControl _bottomTabs = new() { Dock = DockStyle.Fill };
    readonly ToolStripStatusLabel _status = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Debounce timer: ScheduleRefresh restarts it, and the Tick handler stops it, so a burst of
    /// edits produces a single RefreshPreview 300 ms after the last one.
    /// </summary>
    readonly System.Windows.Forms.Timer _refreshTimer = new() { Interval = 300 };
    readonly ToolTip _toolTip = new() { AutoPopDelay = 20000 };
    /// <summary>
    /// While true, ScheduleRefresh does nothing, so ResetOptions can clear many controls without
    /// restarting the timer for each change.
    /// </summary>
    bool _loading;

    public MainForm(string[] args)
    {
        Text = ProductInfo.Name;
        Width = 1280;
        Height = 820;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        AllowDrop = true;

        // Uses the embedded "xex26.ico" resource when it exists, otherwise the stock application
        // icon.
        using (Stream? icoStream = typeof(MainForm).Assembly.GetManifestResourceStream("xex26.ico"))
        {
            Icon = icoStream is not null ? new Icon(icoStream) : SystemIcons.Application;
        }

        // BuildLayout must run before the timer can tick, because RefreshPreview and
        // CurrentOptions read the controls and dictionaries it creates.
        BuildLayout();
        _refreshTimer.Tick += (_, _) =>
        {
            _refreshTimer.Stop();
            RefreshPreview();
        };
        // Accepts only file-drop data and shows the copy cursor; anything else is refused.
        DragEnter += (_, e) => e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy : DragDropEffects.None;
        DragDrop += (_, e) =>
        {
            // AddFiles checks File.Exists again, so dropped folders are skipped.
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] paths) AddFiles(paths);
        };
        // Command-line arguments that are not existing files are dropped without a message.
        AddFiles(args.Where(File.Exists));
        ScheduleRefresh();
    }

    void BuildLayout()
    {
        MenuStrip menu = new();
        ToolStripMenuItem fileMenu = new("&Súbor");
        // The shortcuts are set as properties, since Mono's constructor with shortcut keys drops them.
        fileMenu.DropDownItems.Add(new ToolStripMenuItem("&Pridať súbory...", null, (_, _) => BrowseFiles()) { ShortcutKeys = Keys.Control | Keys.O });
        fileMenu.DropDownItems.Add(new ToolStripMenuItem("&Uložiť výstup", null, (_, _) => SaveOutput()) { ShortcutKeys = Keys.Control | Keys.S });
        fileMenu.DropDownItems.Add("&Vymazať všetko", null, (_, _) => ClearAll());
        fileMenu.DropDownItems.Add(new ToolStripSeparator());
        fileMenu.DropDownItems.Add("&Koniec", null, (_, _) => Close());
        ToolStripMenuItem helpMenu = new("&Pomocník");
        helpMenu.DropDownItems.Add("&Návestia", null, (_, _) => ShowLabels());
        helpMenu.DropDownItems.Add("&O programe", null, (_, _) => ShowAbout());
        menu.Items.Add(fileMenu);
        menu.Items.Add(helpMenu);

        StatusStrip statusBar = new();
        statusBar.Items.Add(_status);

        // FixedPanel keeps the left panel's width when the window is resized; only the right side
        // grows.
        SplitContainer main = new() { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
        main.Panel1.Controls.Add(BuildLeftPanel());
        main.Panel2.Controls.Add(BuildRightPanel());

        // Docking follows reverse add order, so the menu and status bar, added after the Fill
        // container, claim their edges first and the split container takes what remains.
        Controls.Add(main);
        Controls.Add(menu);
        Controls.Add(statusBar);
        MainMenuStrip = menu;
        // Set on Load, once the container has its real size; at 144 DPI the 400 logical units
        // become 600 pixels.
        Load += (_, _) => main.SplitterDistance = LogicalToDeviceUnits(400);
    }

    Control BuildLeftPanel()
    {
        // Rows in add order: the file list takes all spare height, options and output size to
        // content, the command line gets a fixed 90 logical units, and the buttons size to
        // content.
        TableLayoutPanel panel = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(4),
        };
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, LogicalToDeviceUnits(90)));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // Files
        GroupBox filesGroup = new() { Text = "Vstupné súbory (možno sem pretiahnuť)", Dock = DockStyle.Fill };
        // Docked Bottom and added after the Fill list box, so it takes the bottom edge and the
        // list fills the rest of the group.
        FlowLayoutPanel filesButtons = new() { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = false };
        filesButtons.Controls.Add(Button("Pridať...", BrowseFiles));
        filesButtons.Controls.Add(Button("Odstrániť", RemoveSelectedFiles));
        filesButtons.Controls.Add(Button("Hore", () => MoveFile(-1)));
        filesButtons.Controls.Add(Button("Dole", () => MoveFile(1)));
        // Clears only the file list; options and the output name stay as they are.
        filesButtons.Controls.Add(Button("Vymazať", () => { _files.Items.Clear(); ScheduleRefresh(); }));
        _files.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Delete) RemoveSelectedFiles();
        };
        filesGroup.Controls.Add(_files);
        filesGroup.Controls.Add(filesButtons);
        panel.Controls.Add(filesGroup);

        // Options
        GroupBox options = new() { Text = "Voľby", Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        TableLayoutPanel table = new() { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true };
        table.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // Label and box land in consecutive cells of the two-column table, so labels sit in the
        // auto-sized column and boxes stretch across the rest. Each keystroke restarts the refresh
        // timer.
        foreach (var (key, label, tip) in ValueOptions)
        {
            Label name = new() { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 3, 3) };
            TextBox box = new() { Dock = DockStyle.Fill };
            box.TextChanged += (_, _) => ScheduleRefresh();
            _toolTip.SetToolTip(name, tip);
            _toolTip.SetToolTip(box, tip);
            _values[key] = box;
            table.Controls.Add(name);
            table.Controls.Add(box);
        }

        // Three columns hold the five checkboxes in two rows; the panel spans both columns of the
        // option table.
        TableLayoutPanel flags = new() { Dock = DockStyle.Fill, AutoSize = true };
        flags.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flags.ColumnCount = 3;
        foreach (var (key, label, tip) in FlagOptions)
        {
            CheckBox check = new() { Text = label, AutoSize = true };
            check.CheckedChanged += (_, _) => ScheduleRefresh();
            _toolTip.SetToolTip(check, tip);
            _flags[key] = check;
            flags.Controls.Add(check);
        }
        table.Controls.Add(flags);
        table.SetColumnSpan(flags, 2);
        options.Controls.Add(table);
        panel.Controls.Add(options);

        // Output
        GroupBox outputGroup = new() { Text = "-o Výstupný súbor", Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        TableLayoutPanel outRow = new() { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true };
        outRow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        outRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        outRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _output.TextChanged += (_, _) => ScheduleRefresh();
        outRow.Controls.Add(_output);
        // The bool result of BrowseOutput is ignored here; a new name arrives through
        // _output.TextChanged.
        outRow.Controls.Add(Button("...", () => BrowseOutput()));
        outputGroup.Controls.Add(outRow);
        panel.Controls.Add(outputGroup);

        // Command line preview
        GroupBox cmdGroup = new() { Text = "Príkazový riadok", Dock = DockStyle.Fill };
        _commandLine.Font = new Font(FontFamily.GenericMonospace, 8.5f);
        cmdGroup.Controls.Add(_commandLine);
        panel.Controls.Add(cmdGroup);

        // RightToLeft flow puts the first added button, the bold save button, at the far right.
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        Button runButton = Button("Uložiť výstup", SaveOutput);
        runButton.Font = new Font(runButton.Font, FontStyle.Bold);
        buttons.Controls.Add(runButton);
        buttons.Controls.Add(Button("Kopírovať príkaz", () =>
        {
            // Clipboard.SetText throws on an empty string, so nothing is copied when no command
            // line is shown.
            if (_commandLine.Text.Length > 0) Clipboard.SetText(_commandLine.Text);
        }));
        buttons.Controls.Add(Button("Zrušiť voľby", ResetOptions));
        panel.Controls.Add(buttons);
        return panel;
    }

    Control BuildRightPanel()
    {
        // Horizontal orientation stacks the block grids above the hex dump and log tabs.
        SplitContainer split = new() { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
        TabControl gridTabs = new() { Dock = DockStyle.Fill };
        TabPage inputPage = new("Vstupné bloky");
        inputPage.Controls.Add(_inputGrid);
        TabPage outputPage = new("Výstupné bloky (náhľad)");
        outputPage.Controls.Add(_outputGrid);
        gridTabs.TabPages.Add(inputPage);
        gridTabs.TabPages.Add(outputPage);
        split.Panel1.Controls.Add(gridTabs);

        TabPage hexPage = new("Hex výpis");
        hexPage.Controls.Add(_hex);
        TabPage logPage = new("Záznam");
        logPage.Controls.Add(_log);
        _bottomTabs.TabPages.Add(hexPage);
        _bottomTabs.TabPages.Add(logPage);
        split.Panel2.Controls.Add(_bottomTabs);

        // Changing the selection in either grid updates the hex dump of that grid's first selected
        // block.
        _inputGrid.SelectionChanged += (_, _) => ShowHex(_inputGrid);
        _outputGrid.SelectionChanged += (_, _) => ShowHex(_outputGrid);
        ContextMenuStrip gridMenu = new();
        // Turns the selected input rows into an index list in the -i or -x box; see
        // SetIndexOption.
        gridMenu.Items.Add("Vybrať tieto bloky (-i)", null, (_, _) => SetIndexOption('i'));
        gridMenu.Items.Add("Vylúčiť tieto bloky (-x)", null, (_, _) => SetIndexOption('x'));
        gridMenu.Items.Add(new ToolStripSeparator());
        gridMenu.Items.Add("Uložiť dáta bloku ako...", null, (_, _) => SaveBlockData(_inputGrid));
        _inputGrid.ContextMenuStrip = gridMenu;
        ContextMenuStrip outMenu = new();
        outMenu.Items.Add("Uložiť dáta bloku ako...", null, (_, _) => SaveBlockData(_outputGrid));
        _outputGrid.ContextMenuStrip = outMenu;
        // Set on Load so the height is known: the grids get 55% of it, e.g. 600 pixels gives a
        // 330-pixel top pane.
        Load += (_, _) => split.SplitterDistance = split.Height * 55 / 100;
        return split;
    }

    /// <summary>
    /// Static because the grid fields are created in field initializers. The column names are used
    /// with Columns[...], and the column order must match the order of values Fill passes to
    /// Rows.Add.
    /// </summary>
    static DataGridView CreateGrid()
    {
        DataGridView grid = new()
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells,
            BackgroundColor = SystemColors.Window,
            BorderStyle = BorderStyle.None,
        };
        grid.DefaultCellStyle.Font = new Font("Consolas", 9.5f);
        foreach (var (name, header) in new[]
        {
            ("Index", "#"), ("Start", "Začiatok"), ("End", "Koniec"), ("Length", "Dĺžka"),
            ("Label", "Návestie"), ("Content", "Obsah"), ("Note", "Poznámka"), ("Source", "Zdroj"),
        })
        {
            grid.Columns.Add(name, header);
        }
        grid.Columns["Index"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        grid.Columns["Length"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        // Only the source column stretches to fill the width left over by the other columns.
        grid.Columns["Source"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        return grid;
    }

    /// <summary>
    /// Read-only, unwrapped text box for the hex dump and log; MaxLength 0 removes the default
    /// length limit so long dumps are not cut off.
    /// </summary>
    static TextBox CreateMonoBox()
    {
        TextBox box = new()
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Font = new Font("Consolas", 10f),
            BackColor = SystemColors.Window,
            MaxLength = 0,
        };
        return box;
    }

    /// <summary>
    /// Wraps a parameterless action as the Click handler of an auto-sized button; the name shadows
    /// the Button type only inside this class.
    /// </summary>
    Button Button(string text, Action action)
    {
        Button button = new() { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(4, 0, 4, 0) };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Takes a fresh snapshot of the controls on every call. Blank or whitespace boxes become null
    /// through Value, not empty strings, and a blank output box becomes a null Output.
    /// </summary>
    FilterOptions CurrentOptions()
    {
        FilterOptions options = new();
        options.Files.AddRange(_files.Items.Cast<string>());
        options.Include = Value('i');
        options.Exclude = Value('x');
        options.Split = Value('s');
        options.Extract = Value('e');
        options.Addresses = Value('a');
        options.Values = Value('v');
        options.Words = Value('w');
        options.MaxFill = Value('z');
        options.RemoveZeros = _flags['r'].Checked;
        options.DataOnly = _flags['d'].Checked;
        options.MemoryMap = _flags['m'].Checked;
        options.RawInput = _flags['b'].Checked;
        options.Fix = _flags['f'].Checked;
        options.Output = string.IsNullOrWhiteSpace(_output.Text) ? null : _output.Text.Trim();
        return options;
    }

    /// <summary>
    /// Stop followed by Start restarts the interval: typing "$2000" quickly gives one refresh 300
    /// ms after the last key, not five.
    /// </summary>
    void ScheduleRefresh()
    {
        if (_loading) return;
        _refreshTimer.Stop();
        _refreshTimer.Start();
    }

    void RefreshPreview()
    {
        FilterOptions options = CurrentOptions();
        // A command line is shown only when there is something to process: files, or -v or -w,
        // which add blocks without any input file.
        _commandLine.Text = options.Files.Count == 0 && options.Values is null && options.Words is null ? "" : options.ToCommandLine("xex26");

        // Input blocks preview: read and fix only, so the grid shows blocks even when a later filter fails.
        FilterOptions analysis = new() { RawInput = options.RawInput, Fix = options.Fix, Values = options.Values, Words = options.Words };
        analysis.Files.AddRange(options.Files);
        // TextWriter.Null discards this pass's log, so the log tab shows only the full preview
        // run.
        XexFilterEngine inputEngine = new(TextWriter.Null);
        string? inputError = Try(() => inputEngine.Run(analysis, null));
        // Filled even when the run failed, showing whatever InputBlocks holds at that point.
        Fill(_inputGrid, inputEngine.InputBlocks);
        ShowHex(_inputGrid);

        StringWriter log = new();
        // The placeholder output name is set on the clone, so options and the command line above
        // keep the user's real value.
        FilterOptions preview = options.Clone();
        preview.Output ??= "(náhľad)";
        XexFilterEngine outputEngine = new(log);
        // The full run is skipped when reading the inputs already failed, so the reported error is
        // the reading error.
        string? outputError = inputError is null ? Try(() => outputEngine.Run(preview, null)) : null;
        string? error = inputError ?? outputError;
        if (error is not null) log.WriteLine(error);
        Fill(_outputGrid, outputEngine.OutputBlocks);
        _log.Text = log.ToString();

        // Status order: the hint to add files when there is nothing to process, otherwise the
        // error, otherwise block counts and the byte total.
        if (options.Files.Count == 0 && options.Values is null && options.Words is null)
        {
            SetStatus("Pridaj XEX súbory (Súbor > Pridať súbory alebo ich pretiahni do okna).", false);
        }
        else if (error is not null)
        {
            SetStatus(error, true);
        }
        else
        {
            SetStatus($"Vstupné bloky: {inputEngine.InputBlocks.Count}, výstupné bloky: {outputEngine.OutputBlocks.Count}, {outputEngine.BytesWritten} bajtov.", false);
        }
    }

    /// <summary>
    /// Returns null on success, or the Slovak text of a XexFilterException. Other exception types
    /// are not caught and leave the caller.
    /// </summary>
    static string? Try(Action action)
    {
        try
        {
            action();
            return null;
        }
        catch (XexFilterException ex)
        {
            return SlovakMessages.Error(ex.Message);
        }
    }

    void SetStatus(string text, bool error)
    {
        _status.Text = text;
        _status.ForeColor = error ? Color.Firebrick : SystemColors.ControlText;
    }

    /// <summary>
    /// SuspendLayout and ResumeLayout wrap the bulk refill so the grid lays out once, not once per
    /// row.
    /// </summary>
    static void Fill(DataGridView grid, List<FilterBlock> blocks)
    {
        grid.SuspendLayout();
        grid.Rows.Clear();
        foreach (FilterBlock block in blocks)
        {
            // Addresses show the hex form, then the decimal value right-aligned in five
            // characters, e.g. 8192 gives " 8192". Null addresses leave the cell blank, and the
            // source shows only the file name.
            int row = grid.Rows.Add(
                block.Index,
                block.Start is { } s ? $"{BlockFormatter.Hex(s)} {s,5}" : "",
                block.End is { } e ? $"{BlockFormatter.Hex(e)} {e,5}" : "",
                block.Length,
                block.Label ?? "",
                block.Description,
                block.Message is null ? "" : SlovakMessages.Note(block.Message),
                block.Source is null ? "" : Path.GetFileName(block.Source));
            // The block is kept in Tag so ShowHex, SetIndexOption and SaveBlockData can read it
            // back; rows that carry a message are drawn orange.
            grid.Rows[row].Tag = block;
            if (block.Message is not null) grid.Rows[row].DefaultCellStyle.ForeColor = Color.DarkOrange;
        }
        grid.ResumeLayout();
    }

    void ShowHex(DataGridView grid)
    {
        // Returns when the grid has neither focus nor a selection, so a refill does not replace
        // the dump shown for the other grid.
        if (!grid.Focused && grid.SelectedRows.Count == 0) return;
        if (grid.SelectedRows.Count > 0 && grid.SelectedRows[0].Tag is FilterBlock block)
        {
            // Dumps 16 bytes per line starting at the block's address, or at 0 when the block has
            // no start address; then switches to the hex tab.
            _hex.Text = HexDump.Format(block.Data, block.Start ?? 0, 16);
            _bottomTabs.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Builds a compact range list from the selected blocks' Index values, not row numbers:
    /// selected 5, 1, 3, 4, 8 sorts to 1, 3, 4, 5, 8 and gives "1,3-5,8".
    /// </summary>
    void SetIndexOption(char option)
    {
        List<int> indexes = _inputGrid.SelectedRows.Cast<DataGridViewRow>().Select(r => ((FilterBlock)r.Tag!).Index).Order().ToList();
        if (indexes.Count == 0) return;
        List<string> parts = [];
        for (int i = 0; i < indexes.Count;)
        {
            // j walks to the end of a run of consecutive indexes, and i then jumps past it; a
            // one-element run is written as a single number.
            int j = i;
            while (j + 1 < indexes.Count && indexes[j + 1] == indexes[j] + 1) j++;
            parts.Add(j > i ? $"{indexes[i]}-{indexes[j]}" : $"{indexes[i]}");
            i = j + 1;
        }
        // Clears the opposite option, -x when setting -i and -i when setting -x, so the two lists
        // don't both apply.
        _values[option == 'i' ? 'x' : 'i'].Text = "";
        _values[option].Text = string.Join(",", parts);
    }

    /// <summary>
    /// Clears every value box and flag under _loading, then schedules one refresh; the file list
    /// and output name are left unchanged.
    /// </summary>
    void ResetOptions()
    {
        _loading = true;
        foreach (TextBox box in _values.Values) box.Text = "";
        foreach (CheckBox check in _flags.Values) check.Checked = false;
        _loading = false;
        ScheduleRefresh();
    }

    /// <summary>
    /// Stores full paths, so the command line and engine don't depend on the current directory; the
    /// same file can be added more than once.
    /// </summary>
    void AddFiles(IEnumerable<string> paths)
    {
        foreach (string path in paths)
        {
            if (File.Exists(path)) _files.Items.Add(Path.GetFullPath(path));
        }
        ScheduleRefresh();
    }

    void BrowseFiles()
    {
        using OpenFileDialog dialog = new()
        {
            Title = "Pridať vstupné súbory",
            Filter = "Binárne súbory Atari (*.xex;*.exe;*.com;*.obj;*.bin)|*.xex;*.exe;*.com;*.obj;*.bin|Všetky súbory (*.*)|*.*",
            Multiselect = true,
        };
        if (dialog.ShowDialog(this) == DialogResult.OK) AddFiles(dialog.FileNames);
    }

    void RemoveSelectedFiles()
    {
        // Removes the highest index first so that earlier removals don't shift the indexes still
        // to be removed, e.g. 3 before 1.
        foreach (int index in _files.SelectedIndices.Cast<int>().OrderDescending()) _files.Items.RemoveAt(index);
        ScheduleRefresh();
    }

    /// <summary>
    /// Moves only the first selected file one place; with no selection or at either end it returns,
    /// e.g. index 2 of 3 with delta 1 gives target 3, which is out of range.
    /// </summary>
    void MoveFile(int delta)
    {
        int index = _files.SelectedIndex;
        int target = index + delta;
        if (index < 0 || target < 0 || target >= _files.Items.Count) return;
        object item = _files.Items[index];
        _files.Items.RemoveAt(index);
        _files.Items.Insert(target, item);
        // Reselects the moved item at its new place so repeated clicks keep moving the same file.
        _files.ClearSelected();
        _files.SelectedIndex = target;
        ScheduleRefresh();
    }

    /// <summary>
    /// ResetOptions ends with ScheduleRefresh, which covers the file list cleared here as well.
    /// </summary>
    void ClearAll()
    {
        _files.Items.Clear();
        _output.Text = "";
        ResetOptions();
    }

    /// <summary>
    /// Returns false on cancel, so SaveOutput can abort. The dialog starts with the current name,
    /// and accepting sets _output, whose TextChanged schedules a refresh.
    /// </summary>
    bool BrowseOutput()
    {
        using SaveFileDialog dialog = new()
        {
            Title = "Výstupný súbor",
            Filter = "Binárny súbor Atari (*.xex)|*.xex|Dáta (*.dat;*.bin;*.fnt)|*.dat;*.bin;*.fnt|Všetky súbory (*.*)|*.*",
            FileName = _output.Text,
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return false;
        _output.Text = dialog.FileName;
        return true;
    }

    /// <summary>
    /// Stops any pending preview first; a name picked in BrowseOutput restarts the timer. Only
    /// XexFilterException is caught, and in either case the log tab is shown at the end.
    /// </summary>
    void SaveOutput()
    {
        _refreshTimer.Stop();
        if (string.IsNullOrWhiteSpace(_output.Text) && !BrowseOutput()) return;
        FilterOptions options = CurrentOptions();
        StringWriter log = new();
        try
        {
            // Each path the engine asks for is opened with FileMode.Create, which creates the file
            // or truncates an existing one.
            new XexFilterEngine(log).Run(options, path => new FileStream(path, FileMode.Create, FileAccess.Write));
            _log.Text = log.ToString();
            SetStatus($"Uložené: \"{options.Output}\".", false);
        }
        catch (XexFilterException ex)
        {
            string message = SlovakMessages.Error(ex.Message);
            log.WriteLine(message);
            _log.Text = log.ToString();
            SetStatus(message, true);
            MessageBox.Show(this, message, ProductInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        _bottomTabs.SelectedIndex = 1;
    }

    /// <summary>
    /// Selected blocks are sorted by Index and their data joined into one file. The default name
    /// uses the first block: index 3 at $2000 gives "block003_2000.bin", and without an address
    /// "block003.bin".
    /// </summary>
    void SaveBlockData(DataGridView grid)
    {
        List<FilterBlock> blocks = grid.SelectedRows.Cast<DataGridViewRow>()
            .Select(r => (FilterBlock)r.Tag!).OrderBy(b => b.Index).ToList();
        if (blocks.Count == 0) return;
        using SaveFileDialog dialog = new()
        {
            Title = "Uložiť surové dáta bloku",
            Filter = "Binárne dáta (*.bin)|*.bin|Všetky súbory (*.*)|*.*",
            FileName = blocks[0].Start is { } start ? $"block{blocks[0].Index:000}_{start:X4}.bin" : $"block{blocks[0].Index:000}.bin",
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        File.WriteAllBytes(dialog.FileName, blocks.SelectMany(b => b.Data).ToArray());
        SetStatus($"Uložených {blocks.Sum(b => b.Data.Length)} bajtov do \"{dialog.FileName}\".", false);
    }

    /// <summary>
    /// Each label is shown as its name left-aligned in eight characters, then its address in hex
    /// and in decimal.
    /// </summary>
    void ShowLabels()
    {
        string text = string.Join(Environment.NewLine, Labels.All.Select(l => $"{l.Name,-8} = {BlockFormatter.Hex(l.Address)} ({l.Address})"));
        MessageBox.Show(this, "Návestia použiteľné v zoznamoch adries:\n\n" + text, "Návestia", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Shows the product name, version, author and a one-line description in an information box.
    /// </summary>
    void ShowAbout() => MessageBox.Show(this, $"{ProductInfo.Name}\nVerzia {ProductInfo.Version}\n\nAutor: {ProductInfo.Author}\n\nAnalýza a úprava binárnych súborov Atari 8-bit (XEX/COM/EXE).", "O programe", MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>
    /// Stands in for Control.LogicalToDeviceUnits, which Mono's Windows Forms lacks: logical units
    /// scaled by the screen's DPI over 96.
    /// </summary>
    new int LogicalToDeviceUnits(int value)
    {
        using Graphics screen = Graphics.FromHwnd(IntPtr.Zero);
        // Scales by the screen's horizontal DPI over 96 and rounds to even: 90 at 120 DPI is
        // 112.5, which becomes 112.
        return (int)Math.Round(value * screen.DpiX / 96f);
    }

    /// <summary>
    /// Blank or whitespace text becomes null and anything else is trimmed; a key absent from
    /// ValueOptions throws KeyNotFoundException.
    /// </summary>
    string? Value(char key) => string.IsNullOrWhiteSpace(_values[key].Text) ? null : _values[key].Text.Trim();
}
