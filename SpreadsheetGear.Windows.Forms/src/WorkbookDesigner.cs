/*
 * Partial definition of a form that hosts one view per open workbook and serves as the
 * user-interface, refresh, invoke and rendering host for a command layer. Most interface members
 * are explicit and just forward to the form's own members or to standard Form methods. Undo and
 * redo controls are refreshed lazily: a flag marks them stale, and ValidateUndo copies state from
 * the command manager only while that flag is set. Shared events are sorted by type into cheap
 * invalidations or, on workbook activation, immediate revalidation. Some view and data menu items
 * can be swapped for switch-style items that keep their name, text, checked state and position.
 */
using System;
using System.Collections.Generic;
using SpreadsheetGear;
using SpreadsheetGear.Windows;
using SpreadsheetGear.Windows.Forms;
using SpreadsheetGear.Commands;
using SpreadsheetGear.UIElements;
using System.Windows.Forms;
using Size = System.Drawing.Size;
using RectangleF = SpreadsheetGear.Drawing.RectangleF;

namespace SpreadsheetGear.Windows.Forms
{
  /// <summary>
  /// The WorkbookDesigner is a fully-featured Form that mimics the functionality
  /// of an Excel workbook window by hosting a separate <see cref="WorkbookView"/> for
  /// each open workbook.  This makes it a handy way to make a complete spreadsheet
  /// application with very little effort.  The Microsoft .NET
  /// <see href="https://en.wikipedia.org/wiki/Multiple_document_interface">MDI (Multiple Document Interface)</see>
  /// feature is used to host the separate WorkbookView forms.
  /// </summary>
  public partial class WorkbookDesigner : Form,
    IUserInterface,
    IRefreshable,
    IInvoker,
    IWorksheetRenderer
  {
    /// <summary>
    /// Clears the stale flag before refreshing, so later calls do nothing until the undo state is
    /// invalidated again. Menu items get both enabled state and display text from the command
    /// manager, while toolbar buttons only get their enabled state.
    /// </summary>
    internal void ValidateUndo()
    {
      if (_undoCommandInvalid)
      {
        _undoCommandInvalid = false;
        CommandManager cm = this.CommandManager;
        this.editRedoMenuItem.Enabled = cm.RedoEnabled;
        this.editRedoMenuItem.Text = cm.RedoDisplayText;
        this.editUndoMenuItem.Enabled = cm.UndoEnabled;
        this.editUndoMenuItem.Text = cm.UndoDisplayText;
        this.redoToolStripButton.Enabled = cm.RedoEnabled;
        this.undoToolStripButton.Enabled = cm.UndoEnabled;
      }
    }

    /// <summary>
    /// Each field is reassigned from the return value because the original item is disposed during
    /// replacement.
    /// </summary>
    private void InitializeHighDpi()
    {
      this.viewFormulaBarMenuItem = this.ReplaceMenuItem(this.viewMenu, this.viewFormulaBarMenuItem, this.ViewFormulaBar_Click);
      this.viewStatusBarMenuItem = this.ReplaceMenuItem(this.viewMenu, this.viewStatusBarMenuItem, this.ViewStatusStrip_Click);
      this.viewToolbarStandardMenuItem = this.ReplaceMenuItem(this.viewToolbarsMenu, this.viewToolbarStandardMenuItem, this.ViewToolStripStandard_Click);
      this.dataFilterMenuItem = this.ReplaceMenuItem(this.dataFilterMenu, this.dataFilterMenuItem, this.DataFilter_Click);
    }

    /// <summary>
    /// The menu item must already be in the parent's drop-down items. If it is not, IndexOf returns
    /// -1 and Insert throws. Click handlers on the old item are not carried over, so the caller
    /// passes the one to attach.
    /// </summary>
    private ToolStripMenuItem ReplaceMenuItem(ToolStripMenuItem parent, ToolStripMenuItem menuItem, EventHandler clickHandler)
    {
      var items = parent.DropDownItems;
      var index = items.IndexOf(menuItem);

      var name = menuItem.Name;
      var text = menuItem.Text;
      var isChecked = menuItem.Checked;

      items.Remove(menuItem);
      // The old item is removed from the collection before it is disposed, so the menu never holds
      // a disposed item.
      menuItem.Dispose();

      menuItem = new SwitchMenuItem();
      // Going through SetMenuItemChecked means the checked state is written through
      // ISwitchMenuItem whenever the new item implements it.
      this.SetMenuItemChecked(menuItem, isChecked);
      menuItem.Name = name;
      menuItem.Text = text;
      menuItem.Click += clickHandler;

      // Inserting at the saved index keeps the original menu order.
      items.Insert(index, menuItem);
      return menuItem;
    }

    /// <summary>
    /// IsMenuItemChecked and SetMenuItemChecked read and write the same property:
    /// ISwitchMenuItem.Checked when the item implements it, otherwise the standard Checked.
    /// </summary>
    private bool IsMenuItemChecked(ToolStripMenuItem menuItem)
    {
      var item = menuItem as ISwitchMenuItem;
      if (item != null)
      {
        return item.Checked;
      }
      return menuItem.Checked;
    }

    private void SetMenuItemChecked(ToolStripMenuItem menuItem, bool isChecked)
    {
      var item = menuItem as ISwitchMenuItem;
      if (item != null)
      {
        item.Checked = isChecked;
      }
      else
      {
        // The assignment is skipped when the item already has the requested state.
        if (menuItem.Checked != isChecked)
          menuItem.Checked = isChecked;
      }
    }

    /// <summary>
    /// Control.BeginInvoke needs a window handle, so callers check this before marshalling work to
    /// the UI thread.
    /// </summary>
    private bool CanInvoke
    {
      get { return this.IsHandleCreated; }
    }

    WorkbookViewCommander.ControlType IUserInterface.ControlType
    {
      get { return this.ControlType; }
      set { this.ControlType = value; }
    }

    IDialogManager IUserInterface.DialogManagerDelegate { get { return this.DialogManagerDelegate; } }

    IActiveValidator IUserInterface.ActiveValidator { get { return this.ActiveValidator; } }
    IActiveWindow IUserInterface.ActiveWindow { get { return this.ActiveWindow; } }
    IActiveWorkbookView IUserInterface.ActiveWorkbookView { get { return this.ActiveWorkbookView; } }
    UIManager IUserInterface.UIManager { get { return this.UIManager; } }

    bool IUserInterface.CanInvoke { get { return this.CanInvoke; } }
    bool IInvoker.InvokeRequired { get { return this.InvokeRequired; } }
    System.Windows.Forms.FormWindowState IUserInterface.WindowState { get { return this.WindowState; } set { this.WindowState = value; } }

    void IUserInterface.ActivateWorkbookView(IActiveWorkbookView workbookView)
    {
      this.Activate(workbookView);
    }

    void IInvoker.BeginInvoke(Delegate method, object[] args)
    {
      this.BeginInvoke(method, args);
    }

    /// <summary>
    /// The startup workbook is closed at most once: the field is cleared whether or not the
    /// workbook was destroyed. It is destroyed only if it is still open and unmodified. The finally
    /// block releases the lock even if DestroyWorkbook throws.
    /// </summary>
    void IUserInterface.CloseStartupWorkbook()
    {
      if (_startUpWorkbook != null)
      {
        GetLock();
        try
        {
          if (this.Workbooks.Contains(this._startUpWorkbook) && !this._startUpWorkbook.IsModified)
          {
            this.UIManager.DestroyWorkbook(this._startUpWorkbook);
          }

          this._startUpWorkbook = null;
        }
        finally
        {
          ReleaseLock();
        }
      }
    }

    List<IActiveWindow> IUserInterface.GetActiveWindows()
    {
      return this.GetWindows();
    }

    void IRefreshable.InvalidateUndo()
    {
      this.InvalidateUndo();
    }

    void IUserInterface.LayoutMdi(MdiLayout state)
    {
      this.LayoutMdi(state);
    }

    void IUserInterface.NewWindow()
    {
      this.NewWindow();
    }

    void IUserInterface.NewWorkbook(string filename)
    {
      this.NewWorkbook(filename);
    }

    void IUserInterface.AddRecentFile(string filename)
    {
      this.RecentFileList.Add(filename);
    }

    void IUserInterface.StatusInfoChange(string status)
    {
      this.StatusInfoChange(status);
    }

    /// <summary>
    /// Most sheet, shape and workbook events only mark commands stale, so several events in a row
    /// cost one refresh later. Workbook activation refreshes windows, toolbar and status at once.
    /// Events not listed are ignored.
    /// </summary>
    void IUserInterface.HandleCommonEvent(object sender, CommonEventArgs e)
    {
      switch (e.EventType)
      {
        case CommonEventType.WorkbookSetChange:
          InvalidateCommands();
          InvalidateWindows();
          break;

        case CommonEventType.SheetSelect:
        case CommonEventType.ControlRefSelect:
        case CommonEventType.SheetChange:
        case CommonEventType.SheetActivate:
        case CommonEventType.WindowInfoChange:
        case CommonEventType.SheetCalculate:
        case CommonEventType.SheetDeactivate:
        case CommonEventType.ShapeSelect:
        case CommonEventType.ShapeChange:
        case CommonEventType.WorkbookNewSheet:
        case CommonEventType.SheetRename:
        case CommonEventType.WorkbookOpen:
        case CommonEventType.WorkbookModified:
          InvalidateCommands();
          break;

        case CommonEventType.WorkbookActivate:
          ValidateWindows();
          ValidateToolbarCommands();
          // Menu commands are revalidated only while at least one menu is open, i.e. the open-menu
          // count is above zero.
          if (this._menuOpenedCount > 0)
          {
            this.ValidateMenuCommands();
          }
          StatusInfoChange(((WorkbookSet)ActiveWorkbookSet).StatusInfo);
          break;

        case CommonEventType.SheetDestroy:
          // Only a workbook that has been saved to a file is added to the recent file list, since
          // an unsaved one has no file path to reopen.
          if (WorkbookHelper.IsSavedToFile(e.Workbook))
          {
            RecentFileList.Add(e.Workbook.FullName);
          }
          InvalidateWindows();
          break;

        case CommonEventType.WindowStateChange:
          InvalidateWindows();
          break;
        case CommonEventType.WorkbookSave:
          this.RecentFileList.Add(e.Workbook.FullName);
          InvalidateWindows();
          InvalidateCommands();
          break;
        default:
          break;
      }
    }

    void IRefreshable.ValidateUndo()
    {
      ValidateUndo();
    }

    void IUserInterface.ValidateWindows()
    {
      ValidateWindows();
    }

    bool IUserInterface.ContainsFocus => this.ContainsFocus;

    bool IUserInterface.Focused => this.Focused;

    /// <summary>
    /// Setting the size truncates the float values, so 800.7 by 600.2 becomes 800 by 600.
    /// </summary>
    SizeF IUserInterface.Size
    {
      get => new SizeF(this.Width, this.Height);
      set => this.Size = new Size((int)value.Width, (int)value.Height);
    }

    void IUserInterface.Focus()
    {
      this.Focus();
    }

    #region Code To Support Constructor
    /// <summary>
    /// The designer's components container is disposed only on an explicit dispose, not during
    /// finalization. The base call always runs.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }
    #endregion
  }

}
