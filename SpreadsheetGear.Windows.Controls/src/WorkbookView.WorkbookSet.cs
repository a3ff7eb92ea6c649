/*
 * Switches a WPF workbook view between workbooks and workbook sets, applies range and shape
 * selections, and decides whether to show an evaluation notice. Work runs under a UI job that
 * holds the workbook set's locks. Changing sets discards pending edits, unwinds locks, cancels
 * outstanding jobs and releases the old job. It then takes a fresh job from the new set's UI
 * manager, pumps its requests and fires a metadata change. The fields _workbookSet, _uiManager and
 * _workbook are shared state and change together during these switches.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SpreadsheetGear;
using SpreadsheetGear.Shapes;

namespace SpreadsheetGear.Windows.Controls
{
	[
		System.Windows.TemplatePartAttribute(
			Type = typeof(global::SpreadsheetGear.Windows.Controls.SheetPresenter),
			Name = "SheetPresenter"
		),
		System.Windows.TemplatePartAttribute(
			Type = typeof(global::SpreadsheetGear.Windows.Controls.HorizontalScrollbarsPresenter),
			Name = "HorizontalScrollbarsPresenter"
		),
		System.Windows.TemplatePartAttribute(
			Type = typeof(global::SpreadsheetGear.Windows.Controls.VerticalScrollbarsPresenter),
			Name = "VerticalScrollbarsPresenter"
		),
		System.Windows.StyleTypedPropertyAttribute(
			Property = "RowHeaderStyle",
			StyleTargetType = typeof(global::SpreadsheetGear.Windows.Controls.RowHeader)
		),
		System.Windows.StyleTypedPropertyAttribute(
			Property = "ColumnHeaderStyle",
			StyleTargetType = typeof(global::SpreadsheetGear.Windows.Controls.ColumnHeader)
		),
		System.Windows.StyleTypedPropertyAttribute(
			Property = "SheetTabStyle",
			StyleTargetType = typeof(global::SpreadsheetGear.Windows.Controls.SheetTab)
		),
		System.Windows.StyleTypedPropertyAttribute(
			Property = "SheetTabScrollButtonStyle",
			StyleTargetType = typeof(global::SpreadsheetGear.Windows.Controls.SheetTabScrollButton)
		),
		System.Windows.TemplateVisualStateAttribute(
			GroupName = "CommonStates",
			Name = "Disabled"
		),
		System.Windows.TemplateVisualStateAttribute(
			GroupName = "CommonStates",
			Name = "Normal"
		)
	]
	[System.ComponentModel.DefaultEvent("RangeSelectionChanged")]
	public partial class WorkbookView : System.Windows.Controls.Control, global::IGeometryHost, global::IUIManagerView, global::IToolTipHost, global::IEditHost, System.IDisposable
	{
		// Passing the current workbook returns at once, so no metadata change fires for a no-op.
		// Layout is checked only after listeners have been notified.
		private async Task SetWorkbookAsync(global::Workbook workbook, global::IUIJob uiJob, bool checkLayoutActive)
		{
			if (_workbook == workbook)
			{
				return;
			}
			InitWorkbook(workbook);
			await FireUIStateChangeAsync(uiJob, global::UIStateChange.MetadataChange);
			if (checkLayoutActive)
			{
				await CheckLayoutActiveAsync(uiJob);
			}
		}

		// When the set is unchanged, the given job comes back untouched. Otherwise the returned
		// job belongs to the new set.
		private async Task<global::UIJob> ChangeWorkbookSetAsync(global::WorkbookSet workbookSet, global::UIJob uiJob, bool checkLayoutActive)
		{
			global::WorkbookSet previousWorkbookSet = _workbookSet;
			if (previousWorkbookSet != workbookSet)
			{
				// Rejecting pending changes is best effort: any exception is swallowed so the
				// switch still goes ahead.
				try
				{
					await ((global::ChangeTrackingEditManager)EditManager).RejectAllChangesAsync(uiJob, this);
				}
				catch (Exception)
				{
				}
				workbookSet.UnwindAllLocks();
				await _uiManager.CancelOutstandingJobsAsync(uiJob, this);
				// The old job's access count is saved before release so the new job ends with the
				// same count. AddRef(1) plus AddRef(accessCount - 1) totals accessCount, so a
				// count of 3 becomes 1 and then 2 more.
				int accessCount = ((global::IUIJob)uiJob).GetAccessCount();
				ReleaseUIJob(uiJob);
				global::UIManager uiManager = global::UIManager.FromWorkbookSet(workbookSet, true);
				// The fields change only after the old job is released. _workbook is cleared
				// because it belonged to the previous set.
				_workbookSet = workbookSet;
				_uiManager = uiManager;
				_workbook = null;
				// This job comes from the new set, because _uiManager already points at it.
				uiJob = await GetUIJobAsync(global::IUIJob.LockFlags.RejectChanges, false, false, global::IUIJob.InitializeWorkbookForUI.DoNothing);
				((global::IUIJob)uiJob).AddRef(1);
				await uiManager.PumpAllRequestsAsync(uiJob, this);
				await FireUIStateChangeAsync(uiJob, global::UIStateChange.MetadataChange);
				if (checkLayoutActive)
				{
					await CheckLayoutActiveAsync(uiJob);
				}
				// The lock depth unwound from the previous set, less one, is handed to the new
				// set's UnlockAfterAsyncRead.
				workbookSet.UnlockAfterAsyncRead(previousWorkbookSet.UnwindLock() - 1);
				((global::IUIJob)uiJob).AddRef(accessCount - 1);
			}
			return uiJob;
		}

		// This runs first for a view with no attached set. It builds the first job with the
		// synchronous GetUIJob and assigns the fields. An already attached view instead drops the
		// write lock and delegates to SetActiveWorkbookSetInternalAsync.
		private async Task<global::UIJob> InitWorkbookSetAsync(global::WorkbookSet workbookSet, bool checkLayoutActive)
		{
			_createDefaultWorkbook = false;
			workbookSet.UnwindAllLocks();
			if (_workbookSet == null)
			{
				global::UIManager uiManager = global::UIManager.FromWorkbookSet(workbookSet, true);
				global::UIJob uiJob = GetUIJob(global::IUIJob.LockFlags.RejectChanges, global::IUIJob.InitializeWorkbookForUI.DoNothing);
				_workbookSet = workbookSet;
				_uiManager = uiManager;
				((global::IUIJob)uiJob).AddRef(1);
				await uiManager.PumpAllRequestsAsync(uiJob, this);
				await FireUIStateChangeAsync(uiJob, global::UIStateChange.MetadataChange);
				if (checkLayoutActive)
				{
					await CheckLayoutActiveAsync(uiJob);
				}
				return uiJob;
			}
			workbookSet.UnwriteLockForAsyncUI();
			return await SetActiveWorkbookSetInternalAsync(workbookSet, checkLayoutActive, false);
		}

		// The sheet is activated and layout checked before the verified window info is read, so it
		// reflects the selection's worksheet. If that info is null, the selection is not applied,
		// but cached state changes are still checked.
		private async Task SetRangeSelectionAsync(global::IUIJob uiJob, IRange rangeSelection)
		{
			await SetActiveSheetInternalAsync(uiJob, rangeSelection.Worksheet);
			await global::UIJobTasks.WaitAsync(uiJob, CheckLayoutActiveAsync(uiJob));
			IWorksheetWindowInfo activeWorksheetWindowInfoVerified = ActiveWorksheetWindowInfoVerified;
			if (activeWorksheetWindowInfoVerified != null)
			{
				activeWorksheetWindowInfoVerified.RangeSelection = rangeSelection;
			}
			await global::UIJobTasks.WaitAsync(uiJob, CheckFireCachedStateChangesAsync(uiJob));
		}

		private async Task SetShapeSelectionAsync(global::IUIJob uiJob, IShapeRange shapeSelection)
		{
			// Unlike in SetRangeSelectionAsync, sheet activation here is also wrapped in
			// UIJobTasks.WaitAsync.
			await global::UIJobTasks.WaitAsync(uiJob, SetActiveSheetInternalAsync(uiJob, shapeSelection.Sheet));
			await global::UIJobTasks.WaitAsync(uiJob, CheckLayoutActiveAsync(uiJob));
			// Worksheet window info is tried first, then chart sheet window info. If neither
			// exists, no selection is assigned.
			IWorksheetWindowInfo activeWorksheetWindowInfoVerified = ActiveWorksheetWindowInfoVerified;
			if (activeWorksheetWindowInfoVerified != null)
			{
				activeWorksheetWindowInfoVerified.ShapeSelection = shapeSelection;
			}
			else
			{
				IChartSheetWindowInfo activeChartSheetWindowInfoVerified = ActiveChartSheetWindowInfoVerified;
				if (activeChartSheetWindowInfoVerified != null)
				{
					activeChartSheetWindowInfoVerified.ShapeSelection = shapeSelection;
				}
			}
			await global::UIJobTasks.WaitAsync(uiJob, CheckFireCachedStateChangesAsync(uiJob));
		}

		// The instance flag is cleared once a decision is reached: either the set is not an
		// evaluation set, or an active view shows a notice. An inactive view leaves the flag set
		// so a later call can retry. Disposed views return immediately.
		private async Task CheckShowTrialMessageAsync(global::IUIJob uiJob)
		{
			if (!_checkShowTrialMessage || IsDisposedView)
			{
				return;
			}
			await CheckLayoutActiveWithLockAsync(uiJob);
			global::UIManager activeUIManagerInternal = ActiveUIManagerInternal;
			if (!((global::IEvaluationInfo)activeUIManagerInternal).IsEvaluationWorkbookSet())
			{
				_checkShowTrialMessage = false;
				return;
			}
			if (!IsActiveView)
			{
				return;
			}
			_checkShowTrialMessage = false;
			string text = "SpreadsheetGear Evaluation Version";
			// If the version lookup throws, the title stays without a version suffix.
			try
			{
				text = text + " " + global::AssemblyVersionInfo<WorkbookView>.Version.ToString();
			}
			catch (Exception)
			{
			}
			if (((global::IEvaluationInfo)activeUIManagerInternal).IsEvaluationExpired())
			{
				// This flag is static, so every WorkbookView shares it and the expired dialog
				// appears only once among them. Later views show the tooltip instead.
				if (WorkbookView._checkShowTrialExpiredDialog)
				{
					WorkbookView._checkShowTrialExpiredDialog = false;
					global::TrialExpiredDialog trialExpiredDialog = new global::TrialExpiredDialog();
					Window window = Window.GetWindow(this);
					// With a hosting window the dialog is centered over it, otherwise on the
					// screen. ShowDialog blocks until the dialog closes.
					if (window != null)
					{
						trialExpiredDialog.Owner = window;
						trialExpiredDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
					}
					else
					{
						trialExpiredDialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
					}
					trialExpiredDialog.Title = text;
					trialExpiredDialog.ShowDialog();
					return;
				}
				ToolTipManager.ShowToolTip(global::ToolTipType.ActiveRangeInfo, global::ToolTipPlacement.Center, text, global::WorkbookSet.LicenseString, 64, 32, 15000, true);
			}
			else if (WorkbookView._checkShowTrial30DayMessage)
			{
				ToolTipManager.ShowToolTip(global::ToolTipType.ActiveRangeInfo, global::ToolTipPlacement.Center, text, "Please contact SpreadsheetGear LLC to license SpreadsheetGear for .NET.", 64, 32, 4000, true);
			}
		}
	}
}
