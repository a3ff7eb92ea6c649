/*
 * Lets the control raise cancellable sheet, selection and edit events, respond to background
 * graphics updates, and expose its active-object state through public properties and methods. The
 * private WaitUntilComplete helpers raise an event, wait until its handlers finish, and report
 * whether the action may go ahead. ProcessGraphicsUpdateJobAsync maps each update job to layout,
 * painter and component-flag invalidations, awaits any change events it must raise, and then
 * always hands the job to the sheet panel. CheckActiveWorkbookSet creates the workbook set the
 * first time it is needed. The public setters validate their argument and then block on an async
 * activation call, while the getters read their values through a UI-job lock.
 */
namespace SpreadsheetGear.Windows.Controls
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Media;
	using SpreadsheetGear;
	using SpreadsheetGear.Commands;
	using SpreadsheetGear.Controls;
	using SpreadsheetGear.Drawing;
	using SpreadsheetGear.Shapes;

	/// <summary>
	/// Control that displays <see cref="IWorkbook">IWorkbooks</see> contained within an <see cref="IWorkbookSet"/>.
	/// <seealso cref="ActiveSheet"/><seealso cref="ActiveWorkbook"/><seealso cref="ActiveWorksheet"/><seealso cref="ActiveChartSheet"/><seealso cref="ActiveCell"/>
	/// </summary>
	public partial class WorkbookView : System.Windows.Controls.Control, IWindowMessageFilter, IWorkbookViewInternal, IGraphicsUpdateManagerController, IFromBackgroundThreadInvokerClient, IDisposable
	{
		#region Implementation

		#region Wait Until Complete Methods

		/// <summary>
		/// Returns true when the tab change may go ahead. When editing is active, when there is no
		/// subclass and no handler, or when the sheet is disposed, no event is raised and the
		/// result stays true.
		/// </summary>
		private async Task<bool> WaitUntilCompleteActiveTabChangingAsync(UIJob uiJob, ISheet sheet, int activeTabIndex)
		{
			// Starts as true so that every path that skips the event allows the change.
			var ret = true;
			if (IsEditingInternal == false)
			{
				if (IsSubClassed || ActiveTabChanging != null)
				{
					if (!sheet.IsDisposed)
					{
						using (var e = new ActiveTabChangingEventArgs(uiJob.TraceContext, this, sheet, activeTabIndex))
						{
							try
							{
								this.OnActiveTabChanging(e);
							}
							finally
							{
								// Handlers may finish asynchronously, so Cancel is read only after
								// completion, and still inside the using block before the args are
								// disposed. If OnActiveTabChanging throws, this wait still runs,
								// and the exception then propagates instead of a result being
								// returned.
								await e.WaitForCompletionAsync();
								ret = e.Cancel == false;
							}
						}
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Returns (proceed, entry), where the entry may have been rewritten by a handler. For
		/// example, a handler that sets Entry to "=A1" makes Item2 "=A1". Unlike the tab and
		/// range-selection helpers, this one raises the event even while editing.
		/// </summary>
		private async Task<Tuple<bool, string>> WaitUntilCompleteCellBeginEditAsync(UIJob uiJob, ChangeReason editReason, string entry)
		{
			var ret = true;
			if (IsSubClassed || CellBeginEdit != null)
			{
				using (var e = new CellBeginEditEventArgs(uiJob, this, GetCellBeginEditReason(editReason)))
				{
					// The caller's entry is seeded into the args so that handlers can read it and
					// replace it.
					e.Entry = entry;
					try
					{
						this.OnCellBeginEdit(e);
					}
					finally
					{
						await e.WaitForCompletionAsync();
						ret = e.Cancel == false;
						//  NOTE: could have been updated.
						entry = e.Entry;
					}
				}
			}
			return new Tuple<bool, string>(ret, entry);
		}
		/// <summary>
		/// Converts the internal change reason to the public begin-edit reason. Any reason not
		/// listed falls back to API.
		/// </summary>
		private static CellBeginEditReason GetCellBeginEditReason(ChangeReason editReason)
		{
			switch (editReason)
			{
				case ChangeReason.API: return CellBeginEditReason.API;
				case ChangeReason.FormulaBar: return CellBeginEditReason.FormulaBar;
				case ChangeReason.KeyEvent: return CellBeginEditReason.KeyEvent;
				case ChangeReason.MouseEvent: return CellBeginEditReason.MouseEvent;
				default: return CellBeginEditReason.API;
			}
		}
		/// <summary>
		/// Skipped when the selection is disposed. Only rangeSelection is checked here, not
		/// activeCell. The returned entry is whatever the handlers left in e.Entry.
		/// </summary>
		private async Task<Tuple<bool, string>> WaitUntilCompleteCellCancelEditAsync(UIJob uiJob, IRange rangeSelection, IRange activeCell, string entry)
		{
			var ret = true;
			if (IsSubClassed || CellCancelEdit != null)
			{
				if (!rangeSelection.IsDisposed)
				{
					using (var e = new CellCancelEditEventArgs(uiJob, this, rangeSelection, activeCell))
					{
						e.Entry = entry;
						try
						{
							this.OnCellCancelEdit(e);
						}
						finally
						{
							await e.WaitForCompletionAsync();
							ret = e.Cancel == false;
							//  NOTE: could have been updated.
							entry = e.Entry;
						}
					}
				}
			}
			return new Tuple<bool, string>(ret, entry);
		}
		/// <summary>
		/// Follows the same pattern as the cancel helper. The caller receives the possibly
		/// rewritten entry together with the proceed flag from CellEndEdit.
		/// </summary>
		private async Task<Tuple<bool, string>> WaitUntilCompleteCellEndEditAsync(UIJob uiJob, IRange rangeSelection, IRange activeCell, string entry)
		{
			var ret = true;
			if (IsSubClassed || CellEndEdit != null)
			{
				if (!rangeSelection.IsDisposed)
				{
					using (var e = new CellEndEditEventArgs(uiJob, this, rangeSelection, activeCell))
					{
						e.Entry = entry;
						try
						{
							this.OnCellEndEdit(e);
						}
						finally
						{
							await e.WaitForCompletionAsync();
							ret = e.Cancel == false;
							//  NOTE: could have been updated.
							entry = e.Entry;
						}
					}
				}
			}
			return new Tuple<bool, string>(ret, entry);
		}
		private async Task<bool> WaitUntilCompleteRangeSelectionChangingAsync(UIJob uiJob, IRange range)
		{
			var ret = true;
			// Selection-changing events are suppressed while a cell is being edited, and the
			// change is then allowed.
			if (IsEditingInternal == false)
			{
				if (IsSubClassed || RangeSelectionChanging != null)
				{
					if (!range.IsDisposed)
					{
						using (var e = new RangeSelectionChangingEventArgs(uiJob, this, range))
						{
							try
							{
								this.OnRangeSelectionChanging(e);
							}
							finally
							{
								await e.WaitForCompletionAsync();
								ret = e.Cancel == false;
							}
						}
					}
				}
			}
			return ret;
		}
		private async Task<bool> WaitUntilCompleteShapeSelectionChangingAsync(UIJob uiJob, IShapeRange shapeRange)
		{
			var ret = true;
			if (IsSubClassed || ShapeSelectionChanging != null)
			{
				// A null shape range still raises the event. Only a non-null range that is
				// disposed is skipped.
				if (shapeRange == null || !shapeRange.IsDisposed)
				{
					using (var e = new ShapeSelectionChangingEventArgs(uiJob, this, shapeRange))
					{
						try
						{
							this.OnShapeSelectionChanging(e);
						}
						finally
						{
							await e.WaitForCompletionAsync();
							ret = e.Cancel == false;
						}
					}
				}
			}
			return ret;
		}

		#endregion        

		#region FireUIStateChangeAsync Methods

		/// <summary>
		/// Passes the cause straight to FireUIStateChangeSync. This method and the Request and
		/// Raise wrappers below add no logic of their own.
		/// </summary>
		private void RaiseUIStateChangeSync(UpdateCause cause)
		{
			this.FireUIStateChangeSync(cause);
		}

		private Task RaiseUIStateChangeAsync(UIJob uiJob, GraphicsUpdateManagerJobType cause)
		{
			return this.FireUIStateChangeAsync(uiJob, cause);
		}

		#endregion
		#region InvalidateGUI

		private void RequestInvalidateGUI(PreciseRectangle rect, InvalidateComponentType type, InvalidateComponentFlags flags)
		{
			this.InvalidateGUI(rect, type, flags);
		}

		#endregion

		#region LocationToRangeAsync

		private Task<IRange> LocationToRangeFromPixelAsync(UIJob uiJob, int x, int y)
		{
			return this.LocationToRangeAsync(uiJob, x, y);
		}

		#endregion

		#region CheckLayoutActiveAsync

		/// <summary>
		/// Does nothing while the control is disposing.
		/// </summary>
		private async Task CheckLayoutActiveAndPainterAsync(UIJob uiJob)
		{
			if (!IsDisposing)
			{
				await this.CheckLayoutActiveAsync(uiJob);
				// Runs only after the awaited layout check has finished.
				this.ActiveSheetPainterVerified.CheckValid();
			}
		}

		#endregion

		#region ReleaseLock

		/// <summary>
		/// Explicit filter callback that releases this control's lock once the UI lock has been
		/// released.
		/// </summary>
		void IWindowMessageFilter.OnUILockReleased()
		{
			this.ReleaseLock();
		}

		#endregion

		#region SelectRangeAsync

		private Task RequestSelectRangeAsync(UIJob uiJob, IRange range, SelectFlags state, bool activateSheet, bool wasShiftKeyDown)
		{
			return this.SelectRangeAsync(uiJob, range, state, activateSheet, wasShiftKeyDown);
		}

		#endregion

		#region SelectShapeAsync

		private Task RequestSelectShapeAsync(UIJob uiJob, IShapeRange shapeRange, ShapeSelectFlags state)
		{
			return this.SelectShapeAsync(uiJob, shapeRange, state);
		}

		#endregion

		#region FireActiveTabIndexChanged

		/// <summary>
		/// Raises the tab-changed notification through the tab bar with every invalidate flag set.
		/// </summary>
		private void FireActiveTabChanged(ISheet sheet)
		{
			this.TabBar.FireActiveTabChanged(sheet, InvalidateComponentFlags.All);
		}

		#endregion

		#region FindVisualChildren

		/// <summary>
		/// Walks the visual tree depth first and yields matches in pre-order, including matches
		/// nested inside other matches. A null root yields nothing. For the tree A→[B:T→[C:T], D],
		/// the result is B and then C. The iterator is lazy, so nothing is walked until the result
		/// is enumerated.
		/// </summary>
		internal static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
		{
			if (depObj != null)
			{
				for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
				{
					DependencyObject child = VisualTreeHelper.GetChild(depObj, i);

					if (child != null && child is T)
					{
						yield return (T)child;
					}

					// Recursion happens for every child whether or not it matched, so deeper
					// matches are never skipped.
					foreach (T childOfChild in FindVisualChildren<T>(child))
					{
						yield return childOfChild;
					}
				}
			}
		}
		#endregion
		#region ScrollableControl

		/// <summary>
		/// Only EditUIActiveChanged fires a scroll-position change. Every other cause is ignored.
		/// </summary>
		private void ScrollableControl(UpdateCause cause)
		{
			if (cause == UpdateCause.EditUIActiveChanged)
				this.FireScrollPositionChanged();
		}

		#endregion

		#region IGraphicsUpdateManager

		/// <summary>
		/// Most cases finish by calling InvalidateComponentFlagChanged so that component state is
		/// rechecked. Awaited steps, such as firing range or selection events, finish before the
		/// flag is set.
		/// </summary>
		private async Task ProcessGraphicsUpdateJobAsync(UIJob uiJob, object sender, GraphicsUpdateManagerEventArgs e)
		{
			var updateCause = e.Cause;
			switch (updateCause)
			{
				// Core data changes re-mark the event flag and invalidate only the custom-tab
				// layout.
				case GraphicsUpdateManagerJobType.GraphicsCoreDataChanged:
					this.InvalidateEventFlag(true);
					this.InvalidateLayoutCustomTabs();
					break;
				case GraphicsUpdateManagerJobType.EventDeferrerTimerThreadDispatchedEvent:
					this.InvalidateLayoutAll();
					break;
				case GraphicsUpdateManagerJobType.RangeChanged:
					await FireRangeChangedAsync(uiJob, e.Range);
					this.InvalidateComponentFlagChanged();
					break;
				// After a background recalc, the locking message is checked, flags are validated
				// (awaited), and a full GUI invalidation is queued for when the lock is released,
				// in that order.
				case GraphicsUpdateManagerJobType.RecalcFinishedBackground:
					this.CheckHideLockingMessage();
					await this.ValidateFlagsAsync(uiJob);
					// Check InvalidateGUI after calculation
					this.CheckInvalidateGUIOnReleaseLock(InvalidateComponentFlags.All);
					break;
				case GraphicsUpdateManagerJobType.FastInvalidate:
					// The switch matches exact values, so an Updates value equal to none of the
					// four cases causes no inner invalidation, only the component-flag change
					// below.
					switch (e.Updates)
					{
						case WorkbookUpdates.RepaintRequired:
							this.InvalidateUpdateFlags(UpdatesRequired.ShapesUpdate);
							break;
						case WorkbookUpdates.LayoutRequired:
							// The sheet painter is invalidated only when the standard-tab
							// invalidation reports true.
							if (this.InvalidateLayoutStandardTabs(e.WorkbookWindowInfo.Workbook))
								this.InvalidateSheetPainter();
							break;
						case WorkbookUpdates.Appearance:
							// With a display reference, both the painter and the full layout are
							// invalidated. Otherwise only the narrow layout invalidation runs, the
							// same one that RedrawRequired uses.
							if (this.HasDisplayReference)
							{
								this.InvalidateSheetPainter();
								this.InvalidateLayout(e.WorkbookWindowInfo.Workbook, true, true, true, true);
							}
							else
								this.InvalidateLayout(e.WorkbookWindowInfo.Workbook, false, true, false, false);
							break;
						case WorkbookUpdates.RedrawRequired:
							this.InvalidateLayout(e.WorkbookWindowInfo.Workbook, false, true, false, false);
							break;
					}
					this.InvalidateComponentFlagChanged();
					break;
				case GraphicsUpdateManagerJobType.CustomLayoutNameChange:
					this.InvalidateComponentFlagChanged();
					break;
				case GraphicsUpdateManagerJobType.CustomLayoutFlagsUpdated:
					if (this.DisplayReferenceSupported)
					{
						this.InvalidateLayoutAll();
						this.InvalidateComponentFlagChanged();
					}
					break;
				case GraphicsUpdateManagerJobType.CustomLayoutWindowInfoChanged:
					WorkbookChangedType customWorkbookChangedType = e.WorkbookChangedType;
					// Only two change types act here. A background-thread shutdown also requests a
					// full update before the painter and the whole layout are invalidated.
					switch (customWorkbookChangedType)
					{
						case WorkbookChangedType.BackgroundThreadShutdown:
							this.InvalidateUpdateFlags(UpdatesRequired.FullUpdate);
							this.InvalidateSheetPainter();
							this.InvalidateLayout(e.Workbook, true, true, true, true);
							break;
						case WorkbookChangedType.CustomLayoutAdded:
							{
								this.InvalidateSheetPainter();
								this.InvalidateLayout(e.Workbook, true, true, true, true);
								break;
							}
					}
					this.InvalidateComponentFlagChanged();
					break;
				case GraphicsUpdateManagerJobType.WorkbooksCollectionChanged:
					// When the changed workbook is the active one, _workbook is cleared before the
					// layout is invalidated.
					if (ActiveWorkbookInternal == e.Workbook)
						this._workbook = null;
					this.InvalidateLayoutAll();
					this.InvalidateComponentFlagChanged();
					break;
				case GraphicsUpdateManagerJobType.NewThemeAdded:
					// might add a new special color to be changed.
					this.InvalidateComponentFlagChanged();
					break;
				case GraphicsUpdateManagerJobType.WindowChanged:
					WindowChangedType windowChangedType = e.WindowChangedType;
					switch (windowChangedType)
					{
						// A shown window matters only when it belongs to the active workbook
						// window.
						case WindowChangedType.WindowShown:
							if (this.IsActiveWorkbookWindowInfo(e.WorkbookWindowInfo))
							{
								if (this.InvalidateLayoutStandardTabs(e.WorkbookWindowInfo.Workbook))
									this.InvalidateSheetPainter();
							}
							break;
						case WindowChangedType.WindowInserted:
						case WindowChangedType.WindowDeleted:
							this.InvalidateLayout(e.WorkbookWindowInfo, false, true, true, false);
							break;
					}
					this.InvalidateComponentFlagChanged();
					break;
				case GraphicsUpdateManagerJobType.WorksheetWindowChanged:
					var worksheetWindowInfoChangedType = e.WorksheetWindowInfoChangedType;
					switch (worksheetWindowInfoChangedType)
					{
						// Gridline, scroll and formula-display changes act only when they come
						// from the active worksheet window info.
						case WorksheetWindowInfoChangedType.GridlinesShownChanged:
							if (this.IsActiveWorksheetWindowInfo(e.WorksheetWindowInfo))
								this.InvalidateLayout(false, false, true, false);
							break;
						case WorksheetWindowInfoChangedType.ScrollPositionChanged:
							if (this.IsActiveWorksheetWindowInfo(e.WorksheetWindowInfo))
								this.FireScrollPositionChanged();
							break;
						// Selection events are checked for the active window. Separately, an edit
						// in progress is told about the component change whether or not this
						// window is the active one.
						case WorksheetWindowInfoChangedType.ComponentChanged:
							{
								var wsWindowInfo = e.WorksheetWindowInfo;
								if (this.IsActiveWorksheetWindowInfo(wsWindowInfo))
									await this.CheckFireSelectionChangedAsync(uiJob, wsWindowInfo.RangeSelection, wsWindowInfo.ShapeSelection);
								if (this.IsEditingInternal)
									await this.EditManager.WorkbookViewComponentChanged(uiJob, this);
								break;
							}
						// Chart sheets invalidate only the last layout part, and only when active.
						// For an active worksheet, more than one pane invalidates the whole
						// layout, and a single pane invalidates only the last part.
						case WorksheetWindowInfoChangedType.PaneCollectionChanged:
							var chartSheetWindowInfoInternal = e.WorksheetWindowInfo as IChartSheetWindowInfoInternal;
							if (chartSheetWindowInfoInternal.ActualSheet.Type == SheetType.Chart)
							{
								if (this.IsActiveChartSheetWindowInfo(chartSheetWindowInfoInternal))
									this.InvalidateLayout(false, false, false, true);
							}
							else if (this.IsActiveWorksheetWindowInfo(chartSheetWindowInfoInternal))
							{
								if (chartSheetWindowInfoInternal.Panes.Count > 1)
									this.InvalidateLayoutAll();
								else
									this.InvalidateLayout(false, false, false, true);
							}
							break;
						// Layout is invalidated only when the window's formula display differs
						// from the graphics core's current setting.
						case WorksheetWindowInfoChangedType.DisplayFormulasChanged:
							var wsWindowInfoChanged = e.WorksheetWindowInfo;
							if (this.IsActiveWorksheetWindowInfo(wsWindowInfoChanged)
											&& wsWindowInfoChanged.DisplayFormulas != this._graphicsCoreImpl.DisplayFormulas)
								this.InvalidateLayout(false, false, false, true);
							break;
					}
					this.InvalidateComponentFlagChanged();
					break;
				// This case and the ones below act only on jobs whose sender is this view
				// (SenderIs(this)). SystemColorsChanged is the exception.
				case GraphicsUpdateManagerJobType.ActiveWorkbookChanging:
					if (e.SenderIs(this))
					{
						this.InvalidateLayoutAll();
						this.InvalidateComponentFlagChanged();
					}
					break;
				case GraphicsUpdateManagerJobType.ActiveWorkbookChanged:
					if (e.SenderIs(this))
						this.LayoutDetail.OnCurrentWindowChanged(LayoutArea.MainArea);
					break;
				case GraphicsUpdateManagerJobType.RangeSelectionChanged:
					if (e.SenderIs(this))
						await this.CheckFireSelectionChangedAsync(uiJob, this.RangeSelectionInternal, this.ShapeSelectionInternal);
					break;
				case GraphicsUpdateManagerJobType.ShapeSelectionChanged:
					if (e.SenderIs(this))
						await this.CheckFireSelectionChangedAsync(uiJob, this.RangeSelectionInternal, this.ShapeSelectionInternal);
					break;
				// Layout and painter are invalidated first. The tab-changed event and then the
				// selection-changed check are awaited in sequence.
				case GraphicsUpdateManagerJobType.ActiveSheetChanged:
					if (e.SenderIs(this))
					{
						this.InvalidateLayout(false, true, true, true);
						this.InvalidateSheetPainter();
						await this.FireActiveTabChangedAsync(uiJob, this.ActiveSheetInternal, this.ActiveTabIndexInternal);
						await this.CheckFireSelectionChangedAsync(uiJob, this.RangeSelectionInternal, this.ShapeSelectionInternal);
					}
					break;
				case GraphicsUpdateManagerJobType.ActiveCustomLayoutChanged:
					if (e.SenderIs(this))
					{
						this.InvalidateSheetPainter();
						this.SheetPanel.InvalidateMeasure();
					}
					break;
				// The tab bar is told its content changed after the layout is invalidated.
				case GraphicsUpdateManagerJobType.ActiveTabIndexChanged:
					if (e.SenderIs(this))
					{
						//  NOTE: Need to invalidate the layout to update tab scroll buttons...
						this.InvalidateLayout(false, true, true, false);
						this.TabBar.ContentChanged();
					}
					break;
				case GraphicsUpdateManagerJobType.ThemeColorsChanged:
					if (e.SenderIs(this))
					{
						this.InvalidateThemeColors();
						this.InvalidateLayoutAll();
					}
					break;
				case GraphicsUpdateManagerJobType.SystemColorsChanged:
					this.InvalidateLayoutAll();
					break;
			}

			// Every job is forwarded to the sheet panel, including causes that no case above
			// handled.
			this.SheetPanel.ProcessGraphicsUpdateJob(sender, e);
			// While the active worksheet is being edited, a range or shape selection component
			// change is pushed to every SheetPresenter found under SheetPresenterElement.
			if (updateCause == GraphicsUpdateManagerJobType.WorkbookViewComponentChanged)
			{
				WorkbookViewComponent comp = e.WorkbookViewComponent;
				if (comp == WorkbookViewComponent.RangeSelection || comp == WorkbookViewComponent.ShapeSelection)
				{
					if (this.EditManager.IsEditing && e.Sheet == this.ActiveWorksheetInternal)
					{
						foreach (SheetPresenter sheetPresenter in WorkbookView.FindVisualChildren<SheetPresenter>(this.SheetPresenterElement))
						{
							sheetPresenter.RangeSelectionChanged(true);
						}
					}
				}
			}
		}

		#endregion

		#region WorkbookSet

		/// <summary>
		/// Returns the workbook set and creates it if it does not exist yet. With getLock true, the
		/// set's UI lock is held on return on every path. The fast path returns straight from
		/// inside the loop. Only the creation path reaches the job processing after the loop.
		/// </summary>
		internal IWorkbookSetInternal CheckActiveWorkbookSet(bool getLock)
		{
			GraphicsUpdateManagerController uiManager;
			IWorkbookSetInternal realWorkbookSet;
			while (true)
			{
				uiManager = null;

				realWorkbookSet = this._workbookSet;
				if (realWorkbookSet != null)
				{
					if (getLock)
					{
						realWorkbookSet.BeginUILockUpdate();
						// Another thread may have replaced the set between the read and the lock.
						// If so, the lock taken on the old set is released and the loop retries.
						if (realWorkbookSet != this._workbookSet)
						{
							realWorkbookSet.ReleaseLock();
							continue;
						}
					}
					return realWorkbookSet;
				}

				lock (this)
				{
					// This is a double check under the lock. If another thread created the set
					// first, the loop restarts and takes the fast path.
					if (this._workbookSet != null)
						continue;

					// The set is created with its UI lock already taken, and it gets this
					// control's background-calculation setting before the controller is built.
					// Both fields are published together while the lock is still held.
					realWorkbookSet = this.CreateWorkbookSet();
					realWorkbookSet.BeginUILockUpdate();
					realWorkbookSet.BackgroundCalculation = this._backgroundCalculation;
					uiManager = GraphicsUpdateManagerController.Create(realWorkbookSet, true);
					this._workbookSet = realWorkbookSet;
					this._uiManager = uiManager;
				}
				break;
			}

			// uiManager is non-null here because only the creation branch breaks out of the loop.
			var uiJob = GetUIJob(UIJob.WaitMode.Barrier, UIJob.LockMode.Locked);
			uiJob.AdjustBarrierCount(1);
			// Pending invalid jobs are processed synchronously, inside a barrier job whose count
			// is raised by one.
			TaskSync.Wait(uiJob, uiManager.ProcessInvalidJobsAsync(uiJob, this));
			// With getLock, the barrier count is lowered and only the job is released, so the UI
			// lock taken at 560 stays held for the caller. Without getLock, both the job and the
			// lock are released.
			if (getLock)
			{
				uiJob.AdjustBarrierCount(-1);
				ReleaseUIJob(uiJob);
			}
			else
				TaskSync.Wait(uiJob, ReleaseUIJobAndLockAsync(uiJob));
			return realWorkbookSet;
		}

		#endregion

		#endregion

		#region Public Interface

		/// <summary>
		/// Gets the currently active cell.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public IRange ActiveCell
		{
			// Each public getter reads its Verified value through
			// WithUIJobLockAndCheckLayoutActive.
			get { return WithUIJobLockAndCheckLayoutActive(() => ActiveCellVerified); }
		}
		#region ActiveChartSheet

		/// <summary>
		/// Gets or sets the currently active <see cref="IChartSheet"/>.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public IChartSheet ActiveChartSheet
		{
			get { return WithUIJobLockAndCheckLayoutActive(() => ActiveChartSheetVerified); }
			set
			{
				// Setters follow one pattern: check disposal and the thread, validate the value,
				// then block until activation of the value's own workbook set finishes. Only the
				// slot that matches the value is filled, and the other slots are null.
				CheckDisposedAndUIThread();
				var realChartSheet = CheckHelper.ChartSheet(value, nameof(ActiveChartSheet));
				TaskSync.Wait(SetActiveWorkbookSetPlusInternalAsync(((IParentWorkbookSetGetter)realChartSheet).WorkbookSet, null, realChartSheet, null, null));
			}
		}
		/// <summary>
		/// Chart and worksheet activation share the general sheet path.
		/// </summary>
		private Task SetActiveChartSheetAsync(UIJob uiJob, IChartSheet chartSheet)
		{
			return SetActiveSheetInternalAsync(uiJob, chartSheet);
		}
		#endregion

		#region ActiveCommandManager

		/// <summary>
		/// Gets the currently active <see cref="CommandManager"/>.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public CommandManager ActiveCommandManager
		{
			get { return WithUIJobLockAndCheckLayoutActive(() => ActiveCommandManagerVerified); }
		}
		#endregion

		#region ActiveSheet

		/// <summary>
		/// Gets or sets the currently active <see cref="ISheet"/>.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public ISheet ActiveSheet
		{
			get { return WithUIJobLockAndCheckLayoutActive(() => ActiveSheetVerified); }
			set
			{
				CheckDisposedAndUIThread();
				CheckHelper.NotNull(value, nameof(ActiveSheet));
				// Only a non-null check is made here, so any sheet type is accepted.
				TaskSync.Wait(SetActiveWorkbookSetPlusInternalAsync(value.WorkbookSet, null, value, null, null));
			}
		}
		#endregion

		#region ActiveTabIndex

		/// <summary>
		/// Gets or sets the index of the currently active <see cref="ISheet"/>.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public int ActiveTabIndex
		{
			get { return WithUIJobLockAndCheckLayoutActive(() => ActiveTabIndexVerified); }
			set
			{
				CheckDisposedAndUIThread();
				// Unlike the other setters, this one runs inside a barrier UI job and blocks on
				// the task within that job.
				WithUIJobAndLock(UIJob.WaitMode.Barrier, uiJob =>
				{
					SetActiveTabIndexAsync(uiJob, value).Wait();
				});
			}
		}
		private Task SetActiveTabIndexAsync(UIJob uiJob, int activeTabIndex)
		{
			return SetCheckActiveTabIndexAsync(uiJob, activeTabIndex);
		}
		#endregion

		#region ActiveWorkbook

		/// <summary>
		/// Gets or sets the currently active <see cref="IWorkbook"/>.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public IWorkbook ActiveWorkbook
		{
			get { return WithUIJobLockAndCheckLayoutActive(() => ActiveWorkbookVerified); }
			set
			{
				CheckDisposedAndUIThread();
				var realWorkbook = CheckHelper.Workbook(value, nameof(ActiveWorkbook));
				TaskSync.Wait(SetActiveWorkbookSetPlusInternalAsync(realWorkbook.WorkbookSet, realWorkbook, null, null, null));
			}
		}
		private Task SetActiveWorkbookAsync(UIJob uiJob, IWorkbook workbook)
		{
			// The `as` cast passes null when the workbook is not an IWorkbookInternal.
			return SetActiveWorkbookInternalAsync(uiJob, workbook as IWorkbookInternal, true);
		}
		#endregion

		#region ActiveWorkbookSet

		IWorkbookSetInternal IWorkbookViewInternal.ActiveWorkbookSet
		{
			get
			{
				CheckDisposedAndUIThread();
				// Passing false means the set may be created, but no UI lock is kept for the
				// caller.
				return this.CheckActiveWorkbookSet(false);
			}
		}

		#endregion

		#region ActiveWorkbookWindowInfo

		/// <summary>
		/// Gets the <see cref="IWorkbookWindowInfo"/> associated with the active <see cref="IWorkbook"/>.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public IWorkbookWindowInfo ActiveWorkbookWindowInfo
		{
			get { return WithUIJobLockAndCheckLayoutActive(() => ActiveWorkbookWindowInfoVerified); }
		}
		#endregion

		#region ActiveWorksheet

		/// <summary>
		/// Gets or sets the currently active <see cref="IWorksheet"/>.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public IWorksheet ActiveWorksheet
		{
			get { return WithUIJobLockAndCheckLayoutActive(() => ActiveWorksheetVerified); }
			set
			{
				CheckDisposedAndUIThread();
				var realSheet = CheckHelper.Worksheet(value, nameof(ActiveWorksheet));
				TaskSync.Wait(SetActiveWorkbookSetPlusInternalAsync(realSheet.WorkbookSet, null, realSheet, null, null));
			}
		}
		private Task SetActiveWorksheetAsync(UIJob uiJob, IWorksheet worksheet)
		{
			return SetActiveSheetInternalAsync(uiJob, worksheet);
		}
		#endregion

		#region ActiveWorksheetWindowInfo

		/// <summary>
		/// Gets the <see cref="IWorksheetWindowInfo"/> associated with the active <see cref="IWorksheet"/>.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public IWorksheetWindowInfo ActiveWorksheetWindowInfo
		{
			get { return WithUIJobLockAndCheckLayoutActive(() => ActiveWorksheetWindowInfoVerified); }
		}
		#endregion

		/// <summary>
		/// Gets a value indicating whether a cell is currently being edited.
		/// </summary>
		public bool IsEditing
		{
			// Reads the internal editing flag under the same lock as the other getters.
			get { return WithUIJobLockAndCheckLayoutActive(() => IsEditingInternal); }
		}

		#region RangeSelection

		/// <summary>
		/// Gets or sets the currently selected cell range.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public IRange RangeSelection
		{
			get { return WithUIJobLockAndCheckLayoutActive(() => RangeSelectionVerified); }
			set
			{
				CheckDisposedAndUIThread();
				var realSelectRange = CheckHelper.SelectRange(value, nameof(RangeSelection));
				// The workbook set comes from the range, and the range fills the selection slot.
				TaskSync.Wait(SetActiveWorkbookSetPlusInternalAsync(realSelectRange.GetWorkbookSet(), null, null, realSelectRange, null));
			}
		}
		#endregion

		#region ShapeSelect

		/// <summary>
		/// Gets or sets the currently selected ShapeRange.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public IShapeRange ShapeSelection
		{
			get { return WithUIJobLockAndCheckLayoutActive(() => ShapeSelectionVerified); }
			set
			{
				CheckDisposedAndUIThread();
				var realShapeRange = CheckHelper.ShapeSelectFlags(value, "ShapeSelectFlags");
				// The workbook set comes from the shape range's sheet, and the range fills the
				// last slot.
				TaskSync.Wait(SetActiveWorkbookSetPlusInternalAsync(realShapeRange.Sheet.WorkbookSet, null, null, null, realShapeRange));
			}
		}
		#endregion

		/// <summary>
		/// Begins the editing mode for the active cell.
		/// </summary>
		/// <seealso cref="EndEdit"/><seealso cref="IsEditing"/>
		/// <seealso cref="CellBeginEdit"/>
		public void BeginEdit()
		{
			// Each edit method blocks inside a barrier UI job until the async work finishes.
			CheckDisposedAndUIThread();
			WithUIJobAndLock(UIJob.WaitMode.Barrier, uiJob =>
			{
				BeginEditAsync(uiJob).Wait();
			});
		}
		private async Task BeginEditAsync(UIJob uiJob)
		{
			// The view is activated before editing begins. Editing begins with the API reason, and
			// the active state is rechecked when the lock is released.
			await ActivateAsync(uiJob, false);
			await EditManager.BeginEditActiveWorksheet(uiJob, ChangeReason.API);
			EditManager.VerifyActiveStateOnReleaseLock();
		}

		/// <summary>
		/// Cancels the editing mode for the active cell if <see cref="IsEditing"/> is true.
		/// </summary>
		///<seealso cref="EndEdit"/><seealso cref="BeginEdit"/><seealso cref="IsEditing"/>
		///<seealso cref="CellCancelEdit"/>
		public void CancelEdit()
		{
			CheckDisposedAndUIThread();
			WithUIJobAndLock(UIJob.WaitMode.Barrier, uiJob =>
			{
				CancelEditAsync(uiJob).Wait();
			});
		}
		/// <summary>
		/// Cancels through the edit manager, which decides what happens when no edit is active.
		/// </summary>
		private Task CancelEditAsync(UIJob uiJob)
		{
			return EditManager.CancelEditAsync(uiJob);
		}

		/// <summary>
		/// Ends the editing mode for the active cell if <see cref="IsEditing"/> is true and commits the entry to the cell content.
		/// </summary>
		///<seealso cref="IsEditing"/><seealso cref="BeginEdit"/>
		///<seealso cref="CellEndEdit"/>
		public void EndEdit()
		{
			CheckDisposedAndUIThread();
			WithUIJobAndLock(UIJob.WaitMode.Barrier, uiJob =>
			{
				// Uses the edit manager's own blocking call instead of waiting on a task here.
				EditManager.EndEditAndWait(uiJob);
			});
		}
		#region BeginUpdate

		/// <summary>
		/// Increments the <see cref="IWorkbookView">workbook view</see> update lock.
		/// </summary>
		///<seealso cref="EndUpdate"/>
		public void BeginUpdate()
		{
			CheckDisposedAndUIThread();
			// CheckActiveWorkbookSet(true) returns with one UI lock taken. The update count is
			// raised, and the UI lock is then lowered by one to balance it, so only the update
			// lock remains.
			var realWorkbookSet = CheckActiveWorkbookSet(true);
			realWorkbookSet.BeginUpdate();
			realWorkbookSet.AdjustUILock(-1);
		}
		#endregion
		#region EndUpdate

		/// <summary>
		/// Decrements the <see cref="IWorkbookView">workbook view</see> update lock.
		/// </summary>
		///<seealso cref="BeginUpdate"/>
		public void EndUpdate()
		{
			CheckDisposedAndUIThread();
			// No lock is requested here, so there is nothing extra to balance before EndUpdate.
			CheckActiveWorkbookSet(false).EndUpdate();
		}
		#endregion
		#region LocationToRange

		/// <summary>
		/// Translate a pixel from X,Y to row and column coordinates.
		/// </summary>
		/// <param name="x">X pixel coordinate to convert.</param>
		/// <param name="y">Y pixel coordinate to convert.</param>
		/// <param name="row">Out parameter containing row coordinate.</param>
		/// <param name="column">Out parameter containing column coordinates.</param>
		public void LocationToRange(double x, double y, out double row, out double column)
		{
			CheckDisposedAndUIThread();
			var location = WithUIJobAndLock(UIJob.WaitMode.Barrier, uiJob =>
			{
				// The flagless overload is used, and the resulting tuple is unpacked with Item1 as
				// the row and Item2 as the column.
				return LocationToRangeAsync(uiJob, x, y, RangeLocationFlags.None).Result;
			});
			row = location.Item1;
			column = location.Item2;
		}
		/// <summary>
		/// Wraps the same flagless lookup so that it is awaited through the given UI job.
		/// </summary>
		private Task<Tuple<double, double>> LocationToRangeAsync(UIJob uiJob, double x, double y)
		{
			return UIJobTask.AwaitAsync(uiJob, LocationToRangeAsync(uiJob, x, y, RangeLocationFlags.None));
		}

		#endregion

		#endregion
	}
}
