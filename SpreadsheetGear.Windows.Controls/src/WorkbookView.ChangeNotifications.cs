/*
 * Reacts to change notifications from the workbook model inside WorkbookView. It branches on the
 * notification's flag type to invalidate layout parts, the sheet painter and update flags, and to
 * raise view-level events such as range, selection, scroll and active-tab changes. Many branches
 * act only when the notification names this view or its active window. After that branch, every
 * notification goes on to SheetPanel. The helpers below set the active sheet, select ranges or
 * shapes once layout is checked, and force a full relayout.
 */
namespace SpreadsheetGear.Windows.Controls
{
#region Using Directives

using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using SpreadsheetGear;
using SpreadsheetGear.Advanced.Cells;
using SpreadsheetGear.Calculation;
using SpreadsheetGear.Data;
using SpreadsheetGear.Shapes;
using SpreadsheetGear.Windows;
using SpreadsheetGear.Windows.Controls;
using SpreadsheetGear.Windows.Printing;
using Drawing = System.Drawing;
using ComTypes = System.Runtime.InteropServices.ComTypes;
using Microsoft.Win32;

#endregion

public partial class WorkbookView
{
	// Runs on the UI thread
	async Task FireChangedQueuedInternalAsync(UIJob uiJob, object sender, EventArgs e)
	{
		// Each inner break leaves only this switch, so early exits still fall through to
		// SheetPanel.OnChanged below.
		switch (e.GetFlagType())
		{
			case FlagType.CustomTabsChanged:
				this.InvalidateEventFlag(true);
				this.InvalidateLayoutCustomTabs();
				break;
			case FlagType.Invalidate:
				this.InvalidateLayoutAll();					
				break;
			case FlagType.RangeChanged:
				// The range-changed event is awaited before the component flag is invalidated, so
				// handlers run before that invalidation.
				await UIJobTasks.Wrap(uiJob, this.FireRangeChangedAsync(uiJob, e.GetRange()));
				this.InvalidateComponentFlagChanged();
				break;
			case FlagType.LockReleased:
				// Order matters: the locking message is hidden, flags are validated, and only then
				// is the GUI invalidated in immediate mode.
				this.CheckHideLockingMessage();
				await UIJobTasks.Wrap(uiJob, this.ValidateFlagsAsync(uiJob));
				this.CheckInvalidateGUIOnReleaseLock(ReleaseLockMode.Immediate);
				break;
			case FlagType.RecalculationHandled:
				this.InvalidateComponentFlagChanged();						
				break;							
			case FlagType.SheetModesChanged:
				switch (e.GetSheetModesChangeType())
				{
					case SheetModesChangeType.All:
						this.InvalidateUpdateFlags(UpdateFlags.LayoutActive);
						break;
					case SheetModesChangeType.Stats:
					{
						// InvalidateLayoutStandardTabs returns a bool; the painter is invalidated
						// only when it returns true.
						if (this.InvalidateLayoutStandardTabs(e.GetSheet().Workbook))
							this.InvalidateSheetPainter();
						break;
					}
					case SheetModesChangeType.Display:
						// With a display reference, the painter and all four layout flags are
						// invalidated; without one, only the second flag is set.
						if (this.HasDisplayReference)
						{
							this.InvalidateSheetPainter();
							this.InvalidateLayout(e.GetSheet().Workbook, true, true, true, true);
						}
						else
							this.InvalidateLayout(e.GetSheet().Workbook, false, true, false, false);
						break;
					case SheetModesChangeType.Background:
						this.InvalidateLayout(e.GetSheet().Workbook, false, true, false, false);
						break;
				}
				this.InvalidateComponentFlagChanged();						
				break;
			case FlagType.DisplayReferenceSupportedChanged:
				// When support is turned off this case exits at once, so not even the component
				// flag is invalidated.
				if (!this.DisplayReferenceSupported)
					break;
				this.InvalidateLayoutAll();
				this.InvalidateComponentFlagChanged();						
				break;				
			case FlagType.CalculationModeChanged:
				switch (e.GetCalculationModeChangedAction())
				{
					case CalculationModeChangedAction.Changed:
					{
						this.InvalidateUpdateFlags(UpdateFlags.TextBoxes);
						this.InvalidateSheetPainter();
						this.InvalidateLayout(e.GetWorkbook(), true, true, true, true);
						break;
					}
					case CalculationModeChangedAction.FullRebuild:
					{
						this.InvalidateSheetPainter();
						this.InvalidateLayout(e.GetWorkbook(), true, true, true, true);
						break;
					}
				}
				this.InvalidateComponentFlagChanged();						
				break;
			case FlagType.WorkbookWindowsReset:
				// Casting both sides to object makes this a reference comparison. _workbook is
				// cleared only when the reset workbook is the active one.
				if (((object)this.ActiveWorkbookInternal) == ((object)e.GetWorkbook()))
					this._workbook = null;
				this.InvalidateLayoutAll();
				this.InvalidateComponentFlagChanged();						
				break;
			case FlagType.ThemeColorsChanged:
				this.InvalidateComponentFlagChanged();						
				break;
			case FlagType.WorkbookPropertiesChanged:
				switch (e.GetWorkbookPropertiesChangeType())
				{
					case WorkbookPropertiesChangeType.Protection:
					{
						// Protection changes matter only for the active workbook window. The
						// painter is invalidated only when the standard tabs also reported a
						// change.
						if (this.IsActiveWorkbookWindowInfo(e.GetWorkbookWindowInfo()) && this.InvalidateLayoutStandardTabs(e.GetWorkbookWindowInfo().Workbook))
							this.InvalidateSheetPainter();
						break;
					}
					case WorkbookPropertiesChangeType.DisplayWorkbookTabs:
					case WorkbookPropertiesChangeType.ShowInternationalTransition:
						this.InvalidateLayout(e.GetWorkbookWindowInfo(), false, true, true, false);
						break;
				}
				this.InvalidateComponentFlagChanged();						
				break;			
			case FlagType.WorksheetWindowPropertyChanged:
				switch (e.GetWorksheetWindowPropertyChangeType())
				{
					case WorksheetWindowPropertyChangeType.Panes:
						if (!this.IsActiveWorksheetWindowInfo(e.GetWorksheetWindowInfo()))
							break;
						this.InvalidateLayout(false, false, true, false);
						break;
					case WorksheetWindowPropertyChangeType.ScrollPosition:
						if (!this.IsActiveWorksheetWindowInfo(e.GetWorksheetWindowInfo()))
							break;
						this.FireScrollPositionChanged();
						break;
					case WorksheetWindowPropertyChangeType.DisplayFormulas:
					{
						IWorksheetWindowInfo v = e.GetWorksheetWindowInfo();
						// The text layout is invalidated only when the window's DisplayFormulas
						// differs from what the graphics core currently shows, so a repeat of the
						// same value does nothing.
						if (this.IsActiveWorksheetWindowInfo(v) && (v.DisplayFormulas != ((IGraphicsCoreImplWorksheet)this._graphicsCoreImpl).GetDisplayFormulas()))
							this.InvalidateLayout(false, false, false, true);
						break;						
					}
					case WorksheetWindowPropertyChangeType.ColumnsAndRowsVisible:
					{
						WindowInfos.SheetWindowInfo v = e.GetWorksheetWindowInfo() as WindowInfos.SheetWindowInfo;
						// Chart sheets are handled first and return early; only the active chart
						// sheet gets the narrower relayout.
						if (v.GetSheetWindow().GetSheet().Type == SheetType.Chart)
						{
							if (this.IsActiveChartSheetWindowInfo(v))
								this.InvalidateLayout(false, false, false, true);
							break;
						}
						if (!this.IsActiveWorksheetWindowInfo(v))
							break;
						// A window with more than one pane gets a full relayout; a single pane
						// needs only the last layout flag.
						if (v.Panes.Count > 1)
							this.InvalidateLayoutAll();
						else
							this.InvalidateLayout(false, false, false, true);
						break;
					}
					case WorksheetWindowPropertyChangeType.RangeSelection:
					{
						IWorksheetWindowInfo v = e.GetWorksheetWindowInfo();
						// The selection event fires only for the active window, but the edit
						// manager's selection update below runs whenever an edit is in progress,
						// whatever the window.
						if (this.IsActiveWorksheetWindowInfo(v))
							await UIJobTasks.Wrap(uiJob, this.CheckFireSelectionChangedAsync(uiJob, v.RangeSelection, v.ShapeSelection));
						if (this.IsEditingInternal)
							await UIJobTasks.WrapResult<bool>(uiJob, this.EditManager.UpdateSelectionAsync(uiJob, this));
						break;
					}
				}
				this.InvalidateComponentFlagChanged();						
				break;
			case FlagType.WorksheetViewChanged:
				// This and the following cases react only to notifications aimed at this view
				// instance, again by reference comparison.
				if (((object)this) != ((object)e.GetView()))
					break;
				this.InvalidateLayoutAll();
				this.InvalidateComponentFlagChanged();						
				break;
			case FlagType.WorkbookChanged:
				if (((object)this) != ((object)e.GetView()))
					break;
				// A workbook change only invalidates the chart layout and does not touch the
				// component flag.
				this.LayoutDetail.Invalidate(Layouts.Chart);
				break;
			case FlagType.ActiveCellChanged:
				if (((object)this) != ((object)e.GetView()))
					break;
				await UIJobTasks.Wrap(uiJob, this.CheckFireSelectionChangedAsync(uiJob, this.RangeSelectionInternal, this.ShapeSelectionInternal));
				break;
			case FlagType.ActiveChartChanged:
				if (((object)this) != ((object)e.GetView()))
					break;
				await UIJobTasks.Wrap(uiJob, this.CheckFireSelectionChangedAsync(uiJob, this.RangeSelectionInternal, this.ShapeSelectionInternal));
				break;
			case FlagType.ActiveSheetChanged:
			{
				if (((object)this) != ((object)e.GetView()))
					break;
				
				this.InvalidateLayout(false, true, true, true);

				// Must invalidate after that since we changed sheets.
				this.InvalidateSheetPainter();

				// The active-tab event is raised before the selection check, so tab handlers see
				// the new sheet first.
				await UIJobTasks.Wrap(uiJob, this.FireActiveTabChangedAsync(uiJob, this.ActiveSheetInternal, this.ActiveTabIndexInternal));						
				await UIJobTasks.Wrap(uiJob, this.CheckFireSelectionChangedAsync(uiJob, this.RangeSelectionInternal, this.ShapeSelectionInternal));
				break;
			}
			case FlagType.ShowGridlinesChanged:
				if (((object)this) != ((object)e.GetView()))
					break;
				this.InvalidateSheetPainter();
				this.SheetPanel.InvalidateGridlines();
				break;			
			case FlagType.TabRatioChanged:
				if (((object)this) != ((object)e.GetView()))
					break;
				this.InvalidateLayout(false, true, true, false);
				this.TabBar.UpdateTabRatio();
				break;
			case FlagType.ThemeChanged:
				if (((object)this) != ((object)e.GetView()))
					break;
				this.InvalidateThemeColors();
				this.InvalidateLayoutAll();
				break;
			case FlagType.SheetObjectVisibilityChanged:
				// Unlike its neighbours, this case is not filtered by view.
				this.InvalidateLayoutAll();
				break;
		}

		// SheetPanel receives every notification, including those the switch above ignored.
		this.SheetPanel.OnChanged(sender, e);
		// WorksheetChanged has no case in the switch above and is handled only here. After a
		// column or row fit on the active worksheet with an editor open, each cell editor in the
		// presenter's visual tree is laid out again.
		if (e.GetFlagType() == FlagType.WorksheetChanged)
		{
			switch (e.GetChangeType())
			{
				case ChangeType.ColumnFit:
				case ChangeType.RowFit:
					if (this.EditManager.HasActiveEditor() && ((object)e.GetChangedRange().GetWorksheet()) == ((object)this.ActiveWorksheetInternal))
						foreach (ICellEditor cellEditor in FindVisualChildren<ICellEditor>(this.SheetPresenterElement))
							cellEditor.Relayout(true);
					break;
			}
		}
	}

	/// <summary>
	/// The workbook is made active and layout checked before the window's active sheet is set.
	/// Cached last selections from a different sheet are then dropped before cached state changes
	/// are checked.
	/// </summary>
	async Task SetActiveSheetInternalAsync(UIJob uiJob, ISheet sheet)
	{
		await UIJobTasks.Wrap(uiJob, this.SetActiveWorkbookInternalAsync(uiJob, sheet.Workbook as WorkbookImpl, false));
		await UIJobTasks.Wrap(uiJob, this.CheckLayoutActiveAsync(uiJob));
		IWorkbookWindowInfo windowInfoLocal = this.ActiveWorkbookWindowInfoInternal;
		if (windowInfoLocal != null)
			windowInfoLocal.ActiveSheet = sheet;

		if ((this._lastRangeSelection != null) && (this._lastRangeSelection.Worksheet != sheet))
			this._lastRangeSelection = null;

		if ((this._lastShapeSelection != null) && (this._lastShapeSelection.Sheet != sheet))
			this._lastShapeSelection = null;

		await UIJobTasks.Wrap(uiJob, this.CheckFireCachedStateChangesAsync(uiJob));
	}

	/// <summary>
	/// Sheet activation is optional and goes through the tabs. Layout is checked before
	/// ActiveWorksheetPainterVerified is read, so the selection lands on the painter for the
	/// current layout.
	/// </summary>
	async Task SetActiveWorksheetPainterVerifiedAsync(UIJob uiJob, IRange range, RangeSelectionState state, bool wasShiftKeyDown, bool activateSheet)
	{
		if (activateSheet)
			await this.TabsInternal.ActivateSheetAsync(uiJob, (ISheet)range.Worksheet, true);
		await UIJobTasks.Wrap(uiJob, this.CheckLayoutAsync(uiJob));
		await UIJobTasks.Wrap(uiJob, this.ActiveWorksheetPainterVerified.SelectAsync(uiJob, range, state, wasShiftKeyDown));
	}

	/// <summary>
	/// Same ordering as the range overload, but without sheet activation: layout first, then the
	/// shape painter selects.
	/// </summary>
	async Task SetActiveWorksheetPainterVerifiedAsync(UIJob uiJob, SpreadsheetGear.Shapes.IShapeRange shapeRange, ShapeSelectionState state)
	{
		await UIJobTasks.Wrap(uiJob, this.CheckLayoutAsync(uiJob));
		await UIJobTasks.Wrap(uiJob, this.ActiveWorksheetPainterVerified.GetShapePainter().SelectAsync(uiJob, shapeRange, state));
	}

	/// <summary>
	/// Marks every layout flag dirty, runs the active layout check, then refreshes the tabs and the
	/// active sheet painter in that order.
	/// </summary>
	async Task InvalidateFlagsLaterAsync(UIJob uiJob)
	{
		this.InvalidateUpdateFlags(UpdateFlags.LayoutAll);
		await UIJobTasks.Wrap(uiJob, this.CheckLayoutActiveAsync(uiJob));
		this.TabsInternal.Refresh();
		await UIJobTasks.Wrap(uiJob, this.ActiveSheetPainterVerified.RefreshAsync(uiJob));
	}
}
}
