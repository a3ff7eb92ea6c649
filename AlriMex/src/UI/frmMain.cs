namespace AlriMex.UI;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Threading;
using AlriMex.Configuration;
using AlriMex.UI.HtmlHelp;
using AlriMex.R;
using AlriMex.UI.Scripting;
using AlriMex.UI.WebReports;
using AlriMex.UI.Learning;
using AlriMex.Templates;

/// <summary>
/// The main window: an MDI frame whose toolbar holds the sixteen commands that
/// SharpToolbarRenderer draws, and whose menus hold the same commands.
/// </summary>
internal sealed class frmMain : Form
{
    /// <summary>Room for the UTF-8 that IpcSender writes: 2028 characters of up to 3 bytes, and two line ends.</summary>
    private const int IpcMapSize = 8192;

    private readonly string[] args;
    private readonly MenuStrip menu = new();
    private readonly ToolStrip toolbar = new() { Renderer = new SharpToolbarRenderer(), ImageScalingSize = new Size(20, 20) };
    private readonly Dictionary<string, (ToolStripButton Button, ToolStripMenuItem Item)> commands = new();
    private readonly List<ToolStripItem> documentItems = new();
    private volatile bool ipcClosing;
    private readonly List<WorksheetCommand> analyses = new();
    private WorksheetCommandPicker? picker;
    private frmReportWebView? selectedReport;
    private HelpIndexMenu? helpIndex;
    private LearningService? learning;
    private HelpCatalog? helpCatalog;

    internal frmMain(string[] args)
    {
        this.args = args;
        Text = "AlriMex";
        IsMdiContainer = true;
        Size = new Size(1200, 800);
        WindowState = FormWindowState.Maximized;
        var file = AddMenu("&File");
        var edit = AddMenu("&Edit");
        var tools = AddMenu("&Tools");
        var analyse = AddMenu("&Analyse");
        var window = AddMenu("&Window");
        var help = AddMenu("&Help");
        menu.MdiWindowListItem = window;

        Command(file, "new", "&New", Keys.Control | Keys.N, (_, _) => ShowDocument(new frmSpreadsheetGear(null)));
        Command(file, "open", "&Open…", Keys.Control | Keys.O, (_, _) => Refocus(OpenWithDialog));
        Command(file, "save", "&Save", Keys.Control | Keys.S, (_, _) => Refocus(() => ActiveDocument?.SaveContents()), document: true);
        var saveAs = new ToolStripMenuItem("Save &As…", null, (_, _) => Refocus(() => ActiveDocument?.SaveAsContents())) { Name = "saveAsMenuItem", Enabled = false };
        file.DropDownItems.Add(saveAs);
        documentItems.Add(saveAs);
        Command(file, "print", "&Print", Keys.Control | Keys.P, (_, _) => ActiveDocument?.Print(), document: true);
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(new ToolStripMenuItem("E&xit", null, (_, _) => Close()));
        toolbar.Items.Add(new ToolStripSeparator());
        Command(edit, "undo", "&Undo", Keys.Control | Keys.Z, (_, _) => ActiveDocument?.EditUndo(), document: true);
        Command(edit, "redo", "&Redo", Keys.Control | Keys.Y, (_, _) => ActiveDocument?.EditRedo(), document: true);
        Command(edit, "cut", "Cu&t", Keys.Control | Keys.X, (_, _) => ActiveDocument?.EditCut(), document: true);
        Command(edit, "copy", "&Copy", Keys.Control | Keys.C, (_, _) => ActiveDocument?.EditCopy(), document: true);
        Command(edit, "paste", "&Paste", Keys.Control | Keys.V, (_, _) => ActiveDocument?.EditPaste(), document: true);
        Command(edit, "find", "&Find…", Keys.Control | Keys.F, (_, _) => ActiveDocument?.Find(), document: true);
        toolbar.Items.Add(new ToolStripSeparator());
        Command(tools, "run", "&Run", Keys.F5, (_, _) => ActiveDocument?.Run(), document: true);
        Command(tools, "analyse", "&Analyse…", Keys.None, (_, _) => ShowAnalysePicker());
        Command(tools, "r", "New &R Script", Keys.None, (_, _) => ShowDocument(new frmScript(null)));
        Command(tools, "rPlus", WorksheetRPrompt.InternalTitle, Keys.None, (_, _) => OpenInR(false));
        tools.DropDownItems.Add(new ToolStripMenuItem(WorksheetRPrompt.ExternalTitle, null, (_, _) => OpenInR(true)) { Name = "externalRMenuItem" });
        Command(tools, "ai", "Ask &AI", Keys.None, (_, _) => AskAI());
        Command(help, "help", "&Help", Keys.F1, (_, _) => ShowHelpIndex());

        AddAnalyses(analyse);
        UpdateCommands();

        Controls.Add(toolbar);
        Controls.Add(menu);
        MainMenuStrip = menu;
        MdiChildActivate += (_, _) => ChildActivated();
        Shown += (_, _) => OpenArguments();
        Disposed += (_, _) =>
        {
            ScriptAI?.Dispose();
            learning?.Dispose();
            picker?.Dispose();
            helpIndex?.Dispose();
        };
        StartIpc();
    }

    private AlriMexForm? ActiveDocument => ActiveMdiChild as AlriMexForm;

    /// <summary>The main window's AI services, made when first asked for.</summary>
    internal LearningService Learning => learning ??= new LearningService(this);

    /// <summary>The Script AI pane, once opened.</summary>
    internal ScriptAIPane? ScriptAI { get; private set; }

    /// <summary>True while the tutor runs an analysis.</summary>
    internal bool LearningCalculationRunning { get; set; }

    /// <summary>
    /// The ai button: the Script AI pane for the active script or report window, hidden again by
    /// a second press; with a worksheet or no window, the Learning window.
    /// </summary>
    private void AskAI()
    {
        if (ActiveMdiChild is frmScript or frmReportWebView)
        {
            if (ScriptAI is { IsOpen: true }) ScriptAI.Hide();
            else ShowScriptAI((AlriMexForm)ActiveMdiChild);
        }
        else if (ActiveMdiChild is null or frmSpreadsheetGear) Learning.OpenLearning();
    }

    internal void ShowScriptAI(AlriMexForm document) => (ScriptAI ??= new ScriptAIPane(this, Learning)).Open(document);

    /// <summary>True while an analysis asks its questions or runs.</summary>
    internal bool InOperation { get; private set; }

    /// <summary>The report window last active, or else any open one.</summary>
    internal IReport? SelectedReportWindow =>
        selectedReport is { IsDisposed: false } ? selectedReport : MdiChildren.OfType<frmReportWebView>().LastOrDefault();

    internal frmReportWebView OpenReportWindow()
    {
        var report = new frmReportWebView();
        ShowDocument(report);
        return report;
    }

    /// <summary>
    /// The analysis menu (Menus/Analyse.xml beside AlriMex.exe): one item per operation under its
    /// groups, each running that operation on the active worksheet.
    /// </summary>
    private void AddAnalyses(ToolStripMenuItem parent)
    {
        SDMenuItem root;
        using (var reader = File.OpenRead(Path.Combine(SDConfiguration.InstallationDirectory, "Menus", "Analyse.xml")))
            root = (SDMenuItem)new System.Xml.Serialization.XmlSerializer(typeof(SDMenuItem)).Deserialize(reader);
        void Add(ToolStripMenuItem into, SDMenuItem[]? items, string[] path)
        {
            foreach (var item in items ?? [])
            {
                var entry = new ToolStripMenuItem(item.Label) { ToolTipText = item.Tooltip };
                into.DropDownItems.Add(entry);
                if (item.Operation is { } name && TemplateFactory.Operations.TryGetValue(name, out var operation))
                {
                    entry.Enabled = false;
                    entry.Click += (_, _) => { if (ActiveMdiChild is frmSpreadsheetGear grid) RunOperation(operation, grid); };
                    analyses.Add(new WorksheetCommand(entry, item.Label, path, name));
                }
                else Add(entry, item.SubItems, [.. path, item.Label]);
            }
        }
        Add(parent, root.SubItems, []);
    }

    private void RunOperation(Operation operation, frmSpreadsheetGear grid)
    {
        if (InOperation) return;
        InOperation = true;
        UpdateCommands();
        try
        {
            SdApplication.SoleInstance.Run(operation, grid);
        }
        finally
        {
            InOperation = false;
            UpdateCommands();
        }
    }

    /// <summary>Opens an analysis on a worksheet as the tutor asks: its questions come from its own forms.</summary>
    internal void OpenLearningAnalysis(string operation, AlriMexForm document)
    {
        if (TemplateFactory.Operations.TryGetValue(operation, out var found) && document is frmSpreadsheetGear grid)
            BeginInvoke(new Action(() => RunOperation(found, grid)));
    }

    /// <summary>The analyse button's search over the Analyse menu.</summary>
    private void ShowAnalysePicker()
    {
        if (picker == null)
        {
            picker = new WorksheetCommandPicker();
            picker.CommandChosen += command => command.Item.PerformClick();
            picker.HelpSearchRequested += text => ShowHelpIndex(text);
        }
        var button = commands["analyse"].Button;
        picker.Prepare([.. analyses], this, button);
        picker.Show(toolbar, new Point(button.Bounds.Left, button.Bounds.Bottom));
    }

    /// <summary>The help button's keyword drop-down over the help folder's index, filtered on <paramref name="query"/> if given; a chosen topic opens in the browser.</summary>
    private void ShowHelpIndex(string? query = null)
    {
        var catalog = helpCatalog ??= new HelpCatalog(SDConfiguration.HelpDirectory);
        if (helpIndex == null)
        {
            helpIndex = new HelpIndexMenu();
            helpIndex.TopicChosen += entry => SdApplication.OpenPage(catalog.PageAddress(new Uri(HelpCatalog.Root, entry.Path)));
        }
        var button = commands["help"].Button;
        helpIndex.Prepare(catalog.Entries, this, button, query);
        helpIndex.Show(toolbar, new Point(button.Bounds.Left, button.Bounds.Bottom));
    }

    private ToolStripMenuItem AddMenu(string text)
    {
        var item = new ToolStripMenuItem(text);
        menu.Items.Add(item);
        return item;
    }

    /// <summary>
    /// Adds a toolbar button named as SharpToolbarRenderer expects and a menu item for the same
    /// command. A command with no handler yet stays disabled; a document command needs an active
    /// child window.
    /// </summary>
    private void Command(ToolStripMenuItem parent, string name, string text, Keys keys, EventHandler? run, bool document = false)
    {
        var tip = text.Replace("&", "").TrimEnd('…');
        var button = new ToolStripButton(tip, new Bitmap(20, 20)) { Name = name + "ToolStripButton", DisplayStyle = ToolStripItemDisplayStyle.Image, Enabled = run != null && !document };
        var item = new ToolStripMenuItem(text, null, run) { Name = name + "MenuItem", ShortcutKeys = keys, Enabled = button.Enabled };
        if (run != null) button.Click += run;
        if (document) documentItems.AddRange([button, item]);
        toolbar.Items.Add(button);
        parent.DropDownItems.Add(item);
        commands[name] = (button, item);
    }

    private void ChildActivated()
    {
        if (ActiveMdiChild is frmReportWebView report) selectedReport = report;
        UpdateCommands();
    }

    private void UpdateCommands()
    {
        var active = ActiveDocument != null;
        foreach (var item in documentItems) item.Enabled = active;
        var analysable = ActiveMdiChild is frmSpreadsheetGear && !InOperation;
        commands["analyse"].Button.Enabled = commands["analyse"].Item.Enabled = analysable;
        foreach (var command in analyses) command.Item.Enabled = analysable;
    }

    /// <summary>
    /// Starts R with the active worksheet's data, as the user chooses it, inside AlriMex or in
    /// external R; without a worksheet or data, R opens empty.
    /// </summary>
    private void OpenInR(bool external)
    {
        string? script = null, folder = null;
        try
        {
            if (ActiveMdiChild is frmSpreadsheetGear grid
                && !grid.AskForRData(external ? WorksheetRPrompt.ExternalTitle : WorksheetRPrompt.InternalTitle, out script, out folder))
                return;
            if (!external)
            {
                var data = folder == null ? null : Path.Combine(folder, WorksheetRData.CsvFileName);
                ShowDocument(new frmScript(null, script ?? "", data, run: script != null));
            }
            else if (WorksheetRLauncher.FindRGui() is { } r)
                WorksheetRLauncher.Launch(r, script, folder);
            else
                WorksheetRLauncher.DeleteImportFolder(folder);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException
                                     or System.ComponentModel.Win32Exception)
        {
            MessageBox.Show(this, "R could not be opened: " + e.Message, "AlriMex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Shows a child window inside the main window.</summary>
    internal void ShowDocument(AlriMexForm form)
    {
        form.Tag = new WindowInformation(form);
        form.MdiParent = this;
        // Mono raises MdiChildActivate when a child is shown, not when it is activated again (its title bar, the
        // Window menu, Ctrl+Tab); the child's own Activated it does raise.
        form.Activated += (_, _) =>
        {
            ChildActivated();
            SdApplication.SoleInstance.NoteFormActivated((WindowInformation)form.Tag);
        };
        form.FormClosing += (_, e) => SdApplication.SoleInstance.NoteFormClosing(form, e);
        form.FormClosed += (_, _) => learning?.RefreshWorkspace();
        form.Show();
        learning?.RefreshWorkspace();
        UpdateCommands();
    }

    /// <summary>
    /// Shows a file dialog, then gives the focus to the active window's control: under Mono with no
    /// window manager the closed dialog keeps it, and the keys with it.
    /// </summary>
    private void Refocus(Action dialog)
    {
        dialog();
        Control focus = this;
        while (focus is ContainerControl { ActiveControl: { } active }) focus = active;
        if (!focus.IsDisposed) focus.Focus();
    }

    private void OpenWithDialog()
    {
        using var dialog = new OpenFileDialog
        {
            Filter = "Spreadsheets and text tables|*.xls;*.xlt;*.csv;*.tsv;*.tab;*.xlsx;*.xltx;*.xlsm;*.xltm;*.xlsb|R scripts|*.r|Reports|*.rtf;*.ipynb|All files|*.*",
        };
        if (dialog.ShowDialog(this) == DialogResult.OK) Open(dialog.FileName);
    }

    private void OpenArguments()
    {
        if (args.Length > 0) Open(args[0]);
    }

    /// <summary>Opens a file in a new window, or brings forward the window that already shows it.</summary>
    internal void Open(string path)
    {
        path = Path.GetFullPath(path);
        if (MdiChildren.OfType<AlriMexForm>().FirstOrDefault(f => string.Equals(f.Id(), path, StringComparison.OrdinalIgnoreCase)) is { } open)
        {
            open.EnsureActive();
            return;
        }
        try
        {
            if (SpreadsheetFiles.CanOpen(Path.GetExtension(path).ToLowerInvariant()))
                ShowDocument(new frmSpreadsheetGear(path));
            else if (Path.GetExtension(path).Equals(".r", StringComparison.OrdinalIgnoreCase))
                ShowDocument(new frmScript(path));
            else if (Path.GetExtension(path).Equals(".rtf", StringComparison.OrdinalIgnoreCase))
                ShowDocument(frmReportWebView.OpenLegacy(path));
            else if (Path.GetExtension(path).Equals(".ipynb", StringComparison.OrdinalIgnoreCase))
                OpenNotebook(ReportNotebookImport.Read(path));
            else
                MessageBox.Show(this, "AlriMex cannot open " + Path.GetFileName(path) + ".", "AlriMex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException
                                     or ExcelDataReader.Exceptions.ExcelReaderException or InvalidOperationException
                                     or KeyNotFoundException or FormatException)
        {
            MessageBox.Show(this, "Could not open " + Path.GetFileName(path) + ":\n" + e.Message, "AlriMex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>A notebook AlriMex exported: its report in a report window, its datasets as worksheets of one workbook, its code in an R script window.</summary>
    private void OpenNotebook(ReportNotebookImport.ImportPlan plan)
    {
        ShowDocument(frmReportWebView.FromNotebook(plan));
        if (plan.Tables.Length > 0)
        {
            var data = new frmSpreadsheetGear(null) { Text = plan.Title + " data" };
            for (var t = 0; t < plan.Tables.Length; t++)
            {
                var sheet = t == 0 ? data.Workbook.Worksheets[0] : data.Workbook.Worksheets.Add();
                sheet.Name = plan.Tables[t].Title;
                for (var c = 0; c < plan.Tables[t].Columns.Length; c++)
                {
                    sheet.Cells[0, c].Value = plan.Tables[t].Columns[c].Title;
                    for (var r = 0; r < plan.Tables[t].Columns[c].Values.Length; r++) sheet.Cells[r + 1, c].Value = plan.Tables[t].Columns[c].Values[r];
                }
            }
            ShowDocument(data);
        }
        if (plan.Script.Trim().Length > 0) ShowDocument(new frmScript(null, plan.Script));
        if (plan.Warnings.Length > 0) MessageBox.Show(this, string.Join("\n", plan.Warnings), plan.Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// The receiving side of IpcSender: holding "AlriMex3IPCWait" at zero tells a second start that
    /// this one is running; each release by a sender means a path waits in the shared memory, up
    /// to an empty line.
    /// </summary>
    private void StartIpc()
    {
        Semaphore wait;
        MemoryMappedFile map;
        try
        {
            wait = new Semaphore(0, 1, "AlriMex3IPCWait", out var createdNew);
            if (!createdNew)
            {
                wait.Dispose();
                return;
            }
            map = MemoryMappedFile.CreateOrOpen("AlriMex3IPCMemoryFile", IpcMapSize);
        }
        catch (Exception e) when (e is IOException or NotSupportedException or UnauthorizedAccessException or WaitHandleCannotBeOpenedException)
        {
            return;
        }
        // Closing wakes the receiver, which then lets go of the names, so a later start owns them.
        Disposed += (_, _) =>
        {
            if (ipcClosing) return;
            ipcClosing = true;
            try { wait.Release(); }
            catch (SemaphoreFullException) { }
        };
        new Thread(() =>
        {
            using var access = new Semaphore(1, 1, "AlriMex3IPCMemoryAccess");
            while (true)
            {
                wait.WaitOne();
                if (ipcClosing)
                {
                    wait.Dispose();
                    map.Dispose();
                    return;
                }
                string? path;
                access.WaitOne();
                try
                {
                    using var reader = new StreamReader(map.CreateViewStream());
                    path = reader.ReadLine();
                }
                finally
                {
                    access.Release();
                }
                try
                {
                    if (!string.IsNullOrEmpty(path) && IsHandleCreated)
                        BeginInvoke(new Action(() =>
                        {
                            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                            Activate();
                            Open(path);
                        }));
                }
                catch (InvalidOperationException)
                {
                    // The window went while the path was read.
                }
            }
        }) { IsBackground = true, Name = "AlriMex IPC" }.Start();
    }
}
