namespace AlriMex.UI;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using AlriMex.Configuration;
using AlriMex.UI.HtmlHelp;

/// <summary>
/// The base of every child window of the main window. The main window's file, edit and help
/// commands call these virtuals on the active child; a window overrides those it supports.
/// </summary>
public class AlriMexForm : Form, IForm
{
    private readonly string id = Guid.NewGuid().ToString("N");

    /// <summary>A file window answers its path; others a fixed identifier of their own.</summary>
    public virtual string Id() => id;

    public void EnsureActive()
    {
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    internal virtual bool SaveContents() => false;

    internal virtual bool SaveAsContents() => false;

    internal virtual void EditCopy()
    {
    }

    internal virtual void EditCut()
    {
    }

    internal virtual void EditPaste()
    {
    }

    internal virtual void EditUndo()
    {
    }

    internal virtual void EditRedo()
    {
    }

    internal virtual void Find()
    {
    }

    internal virtual void Run()
    {
    }

    internal virtual void Print()
    {
    }

    internal virtual void ShowHelp()
    {
    }

    public virtual IList<Pane> AvailablePanes => [];

    public virtual Pane? SelectedPane => null;

    public virtual bool SelectPane(Pane? pane) => false;
}

/// <summary>What the main window keeps about a child window, in the child's Tag.</summary>
public sealed record WindowInformation(AlriMexForm Form);

/// <summary>A view within a window that can be shown and selected.</summary>
public sealed record Pane(string Name, WindowInformation? Window, AlriMexForm Form);

/// <summary>The application's single instance: which window is active, and help.</summary>
internal sealed partial class SdApplication
{
    internal static SdApplication SoleInstance { get; } = new();

    internal WindowInformation? ActiveWindow { get; private set; }

    internal void NoteFormActivated(WindowInformation window) => ActiveWindow = window;

    internal void NoteFormClosing(AlriMexForm form, FormClosingEventArgs e)
    {
        if (ActiveWindow?.Form == form) ActiveWindow = null;
    }

    /// <summary>Opens the help page of a topic (a page name, a topic number or an index keyword).</summary>
    internal void ShowHelp(Form owner, string topic)
    {
        var catalog = new HelpCatalog(SDConfiguration.HelpDirectory);
        if (catalog.Resolve(topic) is { } page) OpenPage(catalog.PageAddress(page));
        else MessageBox.Show(owner, "No help page was found for " + topic + ".", "AlriMex Help", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Opens a page in the system's browser.</summary>
    internal static void OpenPage(string path)
    {
        using var process = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })
            : Process.Start(new ProcessStartInfo("xdg-open") { ArgumentList = { path }, UseShellExecute = false });
    }
}
