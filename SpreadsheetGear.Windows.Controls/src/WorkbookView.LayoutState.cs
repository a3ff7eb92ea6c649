/*
 * Manages the WorkbookView control's layout state and selection. Invalidate methods OR bits into
 * _updateFlags, _eventFlags, _componentFlags and the LayoutDetail states. The Check and Validate
 * methods later read those bits, act on them and reset them. Range, shape, sheet and workbook
 * selection all go through SetActiveInternalAsync, which returns an exception instead of throwing;
 * each caller rethrows it. Changing the workbook set gets a UI job and lock, applies an optional
 * selection, checks the active layout and then releases the job. The explicit IWorkbookView and
 * IExecute members only forward to the class's own members.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using System;
using SpreadsheetGear.Advanced.Cells;
using SpreadsheetGear.Commands;
using SpreadsheetGear.Drawing;
using SpreadsheetGear.Drawing.Printing;
using SpreadsheetGear.Shapes;
using SpreadsheetGear.Windows.Printing;
using System.Threading.Tasks;

namespace SpreadsheetGear.Windows.Controls
{
	public partial class WorkbookView : Control, IWorkbookView, IExecute
	{
        #region Private SelectShapeAsync
        /// <summary>
        /// The workbook comes from the shape range, so a null range passes a null workbook. Any
        /// exception is rethrown before the selection event fires, so the event fires only after a
        /// successful change.
        /// </summary>
        internal async Task SelectShapeAsync(IUIJob uiJob, IShapeRange? shapeRange, SelectState state)
        {
            this.AssertValid(uiJob);

            IWorkbook? workbook = shapeRange == null ? null : shapeRange.Workbook;
            Exception? exception = await this.SetActiveInternalAsync(uiJob, state, workbook, shapeRange);
            if (exception != null)
                throw exception;
            this.IFireSelectionChanged(uiJob);
        }
        #endregion
        #region Internal Methods

        #region DeviceType
        /// <summary>
        /// Read-only, so every change goes through SetDeviceType and gets its invalidation.
        /// </summary>
        internal DeviceType DeviceType
		{
			get { return this._deviceType; }
		}
		internal void SetDeviceType(DeviceType type)
		{
			// Setting the type it already has does nothing: no invalidation, no grid refresh and
			// no cursor reset.
			if (this._deviceType != type)
			{
				this._deviceType = type;
				// Only the tab bar and controls states are marked invalid; the display reference
				// and graphics core states are left as they are.
				this.InvalidateLayout(false, true, true, false);
				this.SheetPanel.RefreshEntireGrid(false);
				this.SheetPanel.Cursor = SpreadsheetGear.Windows.Input.Cursors.DefaultCursor;
			}
		}
		#endregion

		#region WorkbookViewDesign
		/// <summary>
		/// ValidateComponentFlags calls UpdateComponentState on the stored object when component
		/// flags have changed; storing null turns that call off.
		/// </summary>
		internal void SetWorkbookViewDesign(IWorkbookViewDesign? workbookViewDesign)
		{
			this._workbookViewDesign = workbookViewDesign;
		}
		#endregion

		#region Debug Tools
		/// <summary>
		/// Use this method when debug drawing into the middle of a WorkbookSet.GetLock/ReleaseLock on UI
		/// thread.
		/// </summary>
		[Conditional("DEBUG")]
		internal void BeginDebugDontCalculate()
		{
		}

		/// <summary>
		/// Matching call to BeginDebugDontCalculate.
		/// </summary>
		[Conditional("DEBUG")]
		internal void EndDebugDontCalculate()
		{
		}
		#endregion

        #endregion

        #region Private Methods

        #region CheckCreateDefaultWorkbook
        /// <summary>
        /// Runs at most once per armed flag. The field is cleared and the CreateDefaultWorkbook
        /// layout state is marked valid before the workbook is added. _workbookSet must already be
        /// set.
        /// </summary>
        private void CheckCreateDefaultWorkbook()
		{
			if (this.CreateDefaultWorkbook)
			{
				this._createDefaultWorkbook = false;
				this.LayoutDetail.SetValid(LayoutStateType.CreateDefaultWorkbook);
				IWorkbook workbook = this._workbookSet.Workbooks.Add();
				// When the workbook is not null, InitWorkbook also clears _createDefaultWorkbook.
				this.InitWorkbook(workbook);
			}
		}
		#endregion

		#region CheckDisposedAndUIThread

		/// <summary>
		/// Only the disposal check runs here, so a disposed view throws no matter which thread
		/// calls it.
		/// </summary>
		private void CheckDisposedAndUIThread()
		{
            this.CheckDisposed();
		}

        /// <summary>
        /// Every public path that calls this fails with InvalidOperationException once
        /// IsDisposedView is true.
        /// </summary>
        private void CheckDisposed()
        {
            if (this.IsDisposedView)
                throw new InvalidOperationException("WorkbookView has been disposed.");
        }

        /// <summary>
        /// Calls to this method are removed by the compiler unless the ASYNC symbol is defined, and
        /// the body is empty either way.
        /// </summary>
        [Conditional("ASYNC")]
        private void CheckUIThread()
        {
        }
        #endregion

        #region CheckFireSelectionChanged
        /// <summary>
        /// Selections are compared by reference with the last ones fired, and the event fires if
        /// either one differs. The stored values are updated before firing, so a repeat call with
        /// the same pair does nothing. The job is cast to UIManager, so callers must pass one that
        /// is a UIManager.
        /// </summary>
        private async Task CheckFireSelectionChangedAsync(IUIJob? uiJob, IRange? range, IShapeRange? shapeRange)
        {
            // Because of cross worksheet ref and dependency management, the selection event should
            // only fire when different from last time.
            if ((range != this._lastFiredRangeSelection) || (shapeRange != this._lastFiredShapeSelection))
            {
                this._lastFiredRangeSelection = range;
                this._lastFiredShapeSelection = shapeRange;

                ((UIManager)uiJob).FireSelectionChanged();
            }
        }
        #endregion

        #region CheckInvalidateGUIOnReleaseMustLock
        /// <summary>
        /// Each of the three invalid states is checked on its own, so any combination can repaint.
        /// Only the tab bar gets the caller's flags; the headers use fixed painter flags with
        /// InvalidateFlags.None.
        /// </summary>
        private void CheckInvalidateGUIOnReleaseLock(InvalidateFlags flags)
        {
			if (this.LayoutDetail.IsTabBarInvalid)
				((TabBar)this.TabBar).InvalidateGUI(flags);
			if (this.LayoutDetail.IsColumnHeadersInvalid)
				this.InvalidateGUI(FlagInvalid.Yes, DirtySheetPainterFlags.ColumnHeadersInvalid, InvalidateFlags.None);
			if (this.LayoutDetail.IsRowHeadersInvalid)
				this.InvalidateGUI(FlagInvalid.Yes, DirtySheetPainterFlags.RowHeadersInvalid, InvalidateFlags.None);
		}
		#endregion

		#region CheckFireCachedStateChanges

		/// <summary>
		/// True only with a UI manager, a pending cached-state change and a call on the control's
		/// own thread (InvokeRequired false).
		/// </summary>
		private bool ShouldFireCachedStateChanges
		{
			get
			{
				UIManager? uiManager = this._uiManager;
				return uiManager != null && uiManager.IsCachedStateChanged && !this.InvokeRequired;
			}
		}

        /// <summary>
        /// With no UI manager this returns an already completed task, so callers can always await
        /// the result.
        /// </summary>
        private Task CheckFireCachedStateChangesAsync(IUIJob uiJob)
        {
            UIManager? uiManager = this._uiManager;
            return uiManager == null ? TaskUtil.CompletedTask : uiManager.FireCachedStateChangesAsync(uiJob, this);
        }
        #endregion

        #region CheckLayoutActive

        #region WithLock
        /// <summary>
        /// Blocking wrapper around CheckLayoutActiveAsync. The job is marked as inside the check
        /// lock only when NeedsLockForCheckLayoutActive is true. The finally block clears the mark
        /// even if the check throws.
        /// </summary>
        private void CheckLayoutActiveWithLock(IUIJob uiJob)
		{
			if (this.NeedsLockForCheckLayoutActive)
			{
				((IUpdateCheckLayoutActiveImpl)uiJob).SetInsideCheckLock(true);
				try
				{
		            uiJob.WaitSynchronously(this.CheckLayoutActiveAsync( uiJob ));
                }
                finally
                {
					uiJob.SetInsideCheckLock(false);
				}
			}
			else
				uiJob.WaitSynchronously(this.CheckLayoutActiveAsync( uiJob ));
		}
		#endregion

		#region IsLayoutActiveInvalid
		/// <summary>
		/// Short-circuit order matters: when there is no workbook set, this returns true before
		/// _uiManager is read.
		/// </summary>
		private bool IsLayoutActiveInvalid
		{
			get
			{
				return !this.HasWorkbookSet || this._uiManager.IsCachedStateChanged || this.CreateDefaultWorkbook || 
					this.LayoutDetail.IsActiveInvalid || this.IsUpdateFlagsInvalid || this.SheetPanel.IsLayoutInvalid || this.TabBar.IsLayoutInvalid;
			}
		}
		#endregion

		#region NeedsLockForCheckLayoutActive
		/// <summary>
		/// Narrower than IsLayoutActiveInvalid. It leaves out the sheet panel and tab bar layout
		/// checks, and for the UI manager it also needs the same-thread condition of
		/// ShouldFireCachedStateChanges.
		/// </summary>
		private bool NeedsLockForCheckLayoutActive
		{
			get
			{
				return !this.HasWorkbookSet || this.CreateDefaultWorkbook || this.LayoutDetail.IsAnyInvalid || this.IsUpdateFlagsInvalid || this.ShouldFireCachedStateChanges;
			}
		}
		#endregion

        #region LayoutActive
        /// <summary>
        /// Same as CheckLayoutActiveWithLock, but it awaits the check instead of blocking on it.
        /// </summary>
        private async Task CheckLayoutActiveWithLockAsync(IUIJob uiJob)
        {
            if ( this.NeedsLockForCheckLayoutActive )
            {
                ((UIManager)uiJob).SetInsideCheckLock( true ); 
                try 
                {
                    await this.CheckLayoutActiveAsync( uiJob );
                }
                finally
                {
                    uiJob.SetInsideCheckLock(false);
                }
            }
            else
                await this.CheckLayoutActiveAsync( uiJob );
        }
		#endregion
        #endregion

		#region CheckLayoutDisplay
        /// <summary>
        /// Works only when the display was invalidated and a graphics core exists. The sheet panel
        /// is measured and arranged at a fixed rectangle before the panel and tabs are updated.
        /// </summary>
        private async Task CheckLayoutDisplayAsync(IUIJob uiJob)
        {
            this.AssertValid(uiJob);

            if ( this._displayInvalidated && this._graphicsCoreImpl != null )
            {
                Rect bounds = new Rect(0.0, 0.0, 1000.0, 100.0).Bounds();
                SheetPanel.Measure(bounds.Size);
                SheetPanel.Arrange(bounds);
                this.UpdateSheetPanelAndTabs();
            }
        }
		#endregion

        #region CheckHideLockingMessage
        /// <summary>
        /// Stops the timer and closes the lock warning tooltip, unless the view is already
        /// disposed.
        /// </summary>
        private void CheckHideLockingMessage()
		{
			if (!this.IsDisposedView)
			{
				this.SetLockingMessageTimer(false);
				this.ToolTipManager.Close(ToolTipKind.LockingMessage);
			}
		}
		#endregion

		#region CheckShowLockingMessage
		/// <summary>
		/// The warning can be shown only while a debugger is attached, the job does not report
		/// IsLocked and _showLockingMessage is set. If the first two conditions fail, the timer is
		/// stopped and the tooltip closed. If only _showLockingMessage is false, nothing changes.
		/// </summary>
		private void CheckShowLockingMessage(IUIJob uiJob)
		{
			if (!this.IsDisposedView)
			{
				if (!uiJob.IsLocked && (Debugger.IsAttached))
				{
					if (this._showLockingMessage)
					{
						this.SetLockingMessageTimer(true);
						this.ToolTipManager.Show(ToolTipKind.LockingMessage, Direction.TopFar, "Warning:  WorkbookSet is locked!",
							"Each call to GetLock must be followed by a corresponding call to ReleaseLock.\r\nSee the SpreadsheetGear.IWorkbookSet.GetLock documentation for recommended best practices and examples.",
							64, 32, 1000000, true);
					}
				}
				else
				{
					this.SetLockingMessageTimer(false);
					this.ToolTipManager.Close(ToolTipKind.LockingMessage);
				}
			}
		}
		#endregion

		#region CheckShowTrialMessage
        /// <summary>
        /// Schedules the trial message once, at SystemIdle dispatcher priority, and returns an
        /// already completed task at once. The message itself runs later inside the dispatcher
        /// callback, which blocks on it. _checkShowTrialMessageInvoked stops repeat scheduling
        /// until CheckShowTrialMessageReset clears it.
        /// </summary>
        private Task CheckShowTrialMessageAsync( IUIJob uiJob )
        {
			if (!this._checkShowTrialMessageInvoked)
			{
				this._checkShowTrialMessageInvoked = true;
				Action d = new Action(delegate
				{
					uiJob.WaitSynchronously(this._CheckShowTrialMessageAsync(uiJob));
				});
				this.Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, d);
			}
			return TaskUtil.CompletedTask;
        }
        /// <summary>
        /// Any exception from OnTrialMessage is caught and discarded, so showing the message never
        /// fails the dispatcher callback.
        /// </summary>
        private async Task _CheckShowTrialMessageAsync(IUIJob uiJob)
        {
            try
            {
				this._uiManager.OnTrialMessage(this);
			}
            catch
            {
            }
        }
        /// <summary>
        /// Re-arms the trial message only when neither the message nor the expired dialog is
        /// pending and the UI manager reports trial mode invalid. A null UI manager makes the
        /// comparison false, so nothing is re-armed.
        /// </summary>
        private void CheckShowTrialMessageReset()
        {
            if (!this._checkShowTrialMessage && !this._checkShowTrialExpiredDialog && ((UIManager?)this._uiManager)?.IsTrialModeInvalid == true)
            {
                this._checkShowTrialMessage = true;
                this._checkShowTrialMessageInvoked = false;
            }
        }
		#endregion

		#region CheckUpdateFlags
		/// <summary>
		/// Either color bit leads to one CheckDefaultSystemColors call. Then the whole flag set is
		/// reset, so all bits are used up in this one pass.
		/// </summary>
		private void CheckUpdateFlags()
		{
            if ((this._updateFlags & (UpdateFlags.CheckDefaultSystemColors | UpdateFlags.CheckThemeColors)) != 0)
                this.CheckDefaultSystemColors();
            this._updateFlags = UpdateFlags.None;
		}
		#endregion

		#region CreateWorkbookSet
		/// <summary>
		/// The culture is read at the time of the call, so the new set uses the current thread's
		/// culture.
		/// </summary>
		private IWorkbookSet CreateWorkbookSet()
		{
            return SpreadsheetGear.Factory.GetWorkbookSet(System.Globalization.CultureInfo.CurrentCulture);
		}
		#endregion

		#region EndEditForced
		/// <summary>
		/// Does nothing without a UI manager or when the edit manager reports it cannot edit.
		/// Otherwise EndEdit runs under a UI job and lock, with a null second argument, and its
		/// result is ignored.
		/// </summary>
		private void EndEditForced()
		{
			if (this._uiManager != null)
			{
				IEditManager editManager = this._uiManager.EditManager;
				if (editManager.CanEdit())
				{
                    this.WithUIJobAndLock( ( done ) =>
                    {
                        bool unusedResult = editManager.EndEdit(done, null);
                    });
				}
			}
		}
		#endregion
		
		#region InvalidateFlags

		#region Beginning
		/// <summary>
		/// Bits are only added here. ValidateComponentFlags reads them and clears them.
		/// </summary>
		private void InvalidateComponentFlagChanged()
		{
			this._componentFlags |= ComponentFlags.ComponentFlagsChanged;
		}
		#endregion

		#region Beginning
		/// <summary>
		/// Passing false leaves any Calculate bit already set; it never clears the flag.
		/// </summary>
		private void InvalidateEventFlag(bool calculate)
		{
			if (calculate)
                this._eventFlags |= EventFlags.Calculate;
        }
		#endregion

        #region Beginning
        /// <summary>
        /// OR'd in, so several requests before CheckUpdateFlags add up to one check.
        /// </summary>
        private void InvalidateUpdateFlags(UpdateFlags flags)
        {
			this._updateFlags |= flags;
        }

        /// <summary>
        /// CheckUpdateFlags handles this bit the same way as CheckDefaultSystemColors.
        /// </summary>
        private void InvalidateThemeColors()
        {
			this._updateFlags |= UpdateFlags.CheckThemeColors;
        }
        #endregion

        #endregion

        #region InvalidateSheetPainter
        /// <summary>
        /// Both sheet painter states are marked together, so the painter's state and its core are
        /// rebuilt as a pair.
        /// </summary>
        private void InvalidateSheetPainter()
        {
			this.LayoutDetail.SetInvalid( LayoutStateType.SheetPainterState | LayoutStateType.SheetPainterCore );
		}
		#endregion

		#region InvalidateLayout
        /// <summary>
        /// Applies only when the window info belongs to the active workbook and is the active
        /// workbook window info; otherwise it is ignored.
        /// </summary>
        private void InvalidateLayout(IWorkbookWindowInfo windowInfo, bool display, bool tabBar, bool controls, bool graphicsCore)
        {
            if (this.IsActiveWorkbookWindowInfo(windowInfo))
                this.InvalidateLayout(display, tabBar, controls, graphicsCore);
        }

        /// <summary>
        /// Each flag maps to exactly one LayoutStateType. For example (false, true, true, false)
        /// marks only TabBarState and ControlsState; all false marks nothing.
        /// </summary>
        private void InvalidateLayout(bool display, bool tabBar, bool controls, bool graphicsCore)
        {
            if (display)
                this.LayoutDetail.SetInvalid(LayoutStateType.DisplayReference);
            if (tabBar)
                this.LayoutDetail.SetInvalid(LayoutStateType.TabBarState);
            if (controls)
                this.LayoutDetail.SetInvalid(LayoutStateType.ControlsState);
            if (graphicsCore)
                this.LayoutDetail.SetInvalid(LayoutStateType.GraphicsCore);
        }

        /// <summary>
        /// Returns whether the invalidation was applied. The workbook is compared by reference with
        /// ActiveWorkbookInternal, so a null workbook matches only when there is no active
        /// workbook.
        /// </summary>
        private bool InvalidateLayout(IWorkbook? workbook, bool display, bool tabBar, bool controls, bool graphicsCore)
        {
            if (workbook == this.ActiveWorkbookInternal)
            {
                this.InvalidateLayout(display, tabBar, controls, graphicsCore);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Also marks CreateDefaultWorkbook invalid, so the next layout pass rechecks every state,
        /// including default workbook creation.
        /// </summary>
        private void InvalidateLayoutAll()
        {
			this.InvalidateSheetPainter();
			this.LayoutDetail.SetInvalid( LayoutStateType.TabBarState );
			this.LayoutDetail.SetInvalid( LayoutStateType.CreateDefaultWorkbook | LayoutStateType.DisplayReference | LayoutStateType.ControlsState | LayoutStateType.GraphicsCore );
		}

        /// <summary>
        /// Applies only when a display reference is in use. It marks display, tab bar and graphics
        /// core invalid, but not controls.
        /// </summary>
        private void InvalidateLayoutCustomTabs()
        {
            if (this.HasDisplayReference)
                this.InvalidateLayout(true, true, false, true);
        }

        /// <summary>
        /// Because of short-circuit order, the workbook is not even compared when a display
        /// reference exists, and the method returns false.
        /// </summary>
        private bool InvalidateLayoutStandardTabs(IWorkbook? workbook)
        {
            return !this.HasDisplayReference && this.InvalidateLayout(workbook, true, true, true, true);
        }

		#endregion

		#region IsActive

		/// <summary>
		/// Both the workbook and the window info object must match the active ones.
		/// </summary>
		private bool IsActiveWorkbookWindowInfo(IWorkbookWindowInfo windowInfo)
		{
			return (this.ActiveWorkbookInternal == windowInfo.Workbook) && (this.ActiveWorkbookWindowInfoInternal == windowInfo);
		}

        private bool IsActiveWorksheetWindowInfo(IWorksheetWindowInfo windowInfo)
        {
            return (this.ActiveWorkbookInternal == windowInfo.Worksheet.Workbook) && (this.ActiveWorksheetWindowInfoInternal == windowInfo);
        }

        /// <summary>
        /// Matches on the worksheet's workbook and on the active chart sheet window info's
        /// WindowInfo.
        /// </summary>
        private bool IsActiveChartSheetWindowInfo(IWorksheetWindowInfo windowInfo)
        {
            return 
				(this.ActiveWorkbookInternal == windowInfo.Worksheet.Workbook) && 
				(this.ActiveChartSheetWindowInfoInternal.WindowInfo == windowInfo);
        }
		#endregion
                
        #region ValidateFlags
		/// <summary>
		/// Component flags are handled synchronously first; only the event flags involve awaiting.
		/// </summary>
		private Task ValidateFlagsAsync( IUIJob uiJob )
		{
			this.ValidateComponentFlags();
			return this.ValidateEventFlagsAsync( uiJob );
		}
		#endregion

		#region ValidateComponentFlags
		/// <summary>
		/// The flags are reset even when there is no design object, so a change made while none is
		/// set is dropped.
		/// </summary>
		private void ValidateComponentFlags()
		{
			if ((this._componentFlags & ComponentFlags.ComponentFlagsChanged) != ComponentFlags.None)
			{
				if (this._workbookViewDesign != null)
					this._workbookViewDesign.UpdateComponentState();
			}
			this._componentFlags = ComponentFlags.None;
		}
		#endregion

		#region ValidateEventFlags
        /// <summary>
        /// The reset comes after the await. If FireCalculateAsync throws, the Calculate bit stays
        /// set for the next pass.
        /// </summary>
        private async Task ValidateEventFlagsAsync(IUIJob uiJob)
        {
            if ((this._eventFlags & EventFlags.Calculate) != EventFlags.None)
                await this.FireCalculateAsync( uiJob  );
            this._eventFlags = EventFlags.None;
        }
		#endregion

        #endregion

        #region Private InitWorkbook
        /// <summary>
        /// Assigning null clears the workbook but leaves _createDefaultWorkbook as it was.
        /// </summary>
        private void InitWorkbook( IWorkbook? workbook )
        {
            if ( this._workbook != workbook )
            {
                this._workbook = workbook;
                if ( workbook != null )
                    this._createDefaultWorkbook = false;
            }
        }
		#endregion

        #region Private SetRangeSelection
        /// <summary>
        /// The target worksheet is found by name in the range's own workbook. When GetCurrentUIJob
        /// gives a job for that workbook set, a calculate state is pushed for the length of the
        /// using block, and the caller's job is passed along as well. Otherwise the caller's job is
        /// used directly.
        /// </summary>
        private async Task SetRangeSelectionInternalAsync(IUIJob? uiJob, IRange rangeSelection)
        {
			this.AssertValid(uiJob);
			IWorkbook workbook = rangeSelection.Workbook;
			IUIJob? workbookUIJob = this._uiManager!.GetCurrentUIJob(uiJob, (IWorkbookSetRaw)workbook.WorkbookSet);
            
			Exception? exception;
            if (workbookUIJob == null)
                // This would have been the case if we didn't have the neccasary locks
                exception = await this.SetActiveInternalAsync(uiJob!, SelectState.ActiveRange, workbook, workbook.Worksheets[rangeSelection.Worksheet.Name], rangeSelection);
            else
            {
                using (workbookUIJob.PushCalculateRaw(this._uiManager.QuickstateUIJob))
                    exception = await this.SetActiveInternalAsync(workbookUIJob, SelectState.ActiveRange, workbook, workbook.Worksheets[rangeSelection.Worksheet.Name], rangeSelection, uiJob);
            }

            if (exception != null)
                throw exception;
        }
        #endregion

        #region Private SetShapeSelection
        /// <summary>
        /// Same path as the range setter, but with no sheet. A null shape selection gives a null
        /// workbook and a null workbook set to GetCurrentUIJob.
        /// </summary>
        private async Task SetShapeSelectionInternalAsync(IUIJob? uiJob, IShapeRange? shapeSelection)
        {
			this.AssertValid(uiJob);
            IWorkbook? workbook = shapeSelection == null ? null : shapeSelection.Workbook;
            IUIJob? workbookUIJob = this._uiManager!.GetCurrentUIJob(uiJob, (IWorkbookSetRaw?)((IWorkbookSet?)workbook?.WorkbookSet));
            
			Exception? exception;
            if (workbookUIJob == null)
                // This would have been the case if we didn't have the neccasary locks
                exception = await this.SetActiveInternalAsync(uiJob!, SelectState.ActiveShape, workbook, null, shapeSelection);
            else
            {
                using (workbookUIJob.PushCalculateRaw(this._uiManager.QuickstateUIJob))
                    exception = await this.SetActiveInternalAsync(workbookUIJob, SelectState.ActiveShape, workbook, null, shapeSelection, uiJob);
            }

            if (exception != null)
                throw exception;
        }
        #endregion
        
        #region Private SetSheet
        /// <summary>
        /// A null sheet never reaches SetActiveInternalAsync, so no exception is possible on that
        /// path.
        /// </summary>
        private async Task SetActiveSheetInternalAsync(IUIJob? uiJob, ISheet? sheet)
		{
			this.AssertValid(uiJob);

			// Published behavior states that setting the active sheet to null changes nothing.
			Exception? exception = sheet == null ? null : await this.SetActiveInternalAsync(uiJob, SelectState.ActiveSheet, sheet.Workbook, sheet, null);
			if (exception != null)
				throw exception;
        }
		#endregion

		#region Private SetWorkbook
        /// <summary>
        /// The layout check runs when checkLayoutActive is true, even if the workbook was null and
        /// nothing was selected.
        /// </summary>
        private async Task SetActiveWorkbookInternalAsync(IUIJob? uiJob, IWorkbook? workbook, bool checkLayoutActive)
        {
			this.AssertValid(uiJob);

			// Published behavior states that setting the active workbook to null changes nothing.
			if (workbook != null)
			{
				Exception? exception = await this.SetActiveInternalAsync(uiJob, SelectState.ActiveWorkbook, workbook, null, null);
				if (exception != null)
					throw exception;
			}

            if ( checkLayoutActive )
                await this.CheckLayoutActiveAsync( uiJob );
        }

		#endregion 

        #region Private SetWorkbookSet
        /// <summary>
        /// With no current set, a separate path starts from null. Otherwise a UI job is first
        /// acquired with ViewPortSizeChanged painter flags. When release is true, the job is
        /// released at once and null is returned, so callers get a job only when release is false.
        /// </summary>
        private async Task<IUIJob?> SetActiveWorkbookSetInternalAsync(IWorkbookSet? workbookSet, bool checkLayoutActive, bool release)
		{
            IUIJob? uiJob;

			if (this._workbookSet == null)
				uiJob = await this.SetActiveWorkbookSetFromNullAsync(workbookSet, checkLayoutActive);
			else
			{
				uiJob = await GetUIJobAsync(
                    DirtySheetPainterFlags.ViewPortSizeChanged, true, true, UpdateFlags.None);
				uiJob = await this.SetActiveWorkbookSetFromNonNullAsync(
					uiJob, workbookSet, checkLayoutActive);
			}
			if (release)
			{
				// release and exit locks - no code between here and the release.
				await ReleaseUIJobAndLockAsync(uiJob);
				uiJob = null;
			}
			return uiJob;
		}
        #endregion      
        #region Private SetWorkbookSetPlus
        /// <summary>
        /// The set is changed without a layout check and without releasing the job. Then at most
        /// one selection is applied, in priority order workbook, sheet, range, shape. The layout
        /// check runs once at the end, and the finally block releases the job even if a step
        /// throws.
        /// </summary>
        private async Task SetActiveWorkbookSetPlusInternalAsync(IWorkbookSet workbookSet, IWorkbook? workbook = null, ISheet? sheet = null, IRange? rangeSelection = null, IShapeRange? shapeSelection = null)
        {
            IUIJob? uiJob = await this.SetActiveWorkbookSetInternalAsync(workbookSet, false, false);
            try
            {
                if (workbook != null)
                    await this.SetActiveWorkbookInternalAsync(uiJob, workbook, false);
                else if (sheet != null)
                    await this.SetActiveSheetInternalAsync(uiJob, sheet);
                else if (rangeSelection != null)
                    await this.SetRangeSelectionInternalAsync(uiJob, rangeSelection);
                else if (shapeSelection != null)
                    await this.SetShapeSelectionInternalAsync(uiJob, shapeSelection);
                await this.CheckLayoutActiveAsync(uiJob);
            }
            finally
            {
                await this.ReleaseUIJobAndLockAsync(uiJob);
            }
        }
		#endregion
		#region Assert Members
		/// <summary>
		/// The debug-only assert methods have empty bodies, and calls to them are removed outside
		/// DEBUG builds.
		/// </summary>
		[Conditional("DEBUG")]
		internal void AssertValid(IUIJob uiJob)
		{
		}

		[Conditional("DEBUG")]
		internal void AssertValidActiveInternal()
		{
		}

        [Conditional("DEBUG")]
        internal void AssertValidActiveVerified()
        {
		}
		#endregion

        #region IWorkbookView Members
        /// <inheritdoc />
        FormulaBar IWorkbookView.FormulaBar => this._formulaBar;

        /// <inheritdoc />
        Sheets.SheetTab IWorkbookView.ActiveTab => this.ActiveTabInternal;

        /// <inheritdoc />
        ISheet IWorkbookView.ActiveSheet => this.ActiveSheetVerified;

		/// <inheritdoc />
		IWorkbook IWorkbookView.ActiveWorkbook => this.ActiveWorkbookVerified;

        /// <inheritdoc />
        IWorksheetWindowInfo IWorkbookView.ActiveWorksheetWindowInfo => this.ActiveWorksheetWindowInfoVerified;

		/// <inheritdoc />
		IRange IWorkbookView.ActiveCell => this.ActiveCellVerified;

        /// <inheritdoc />
        IChartSheet IWorkbookView.ActiveChartSheet => this.ActiveChartSheetVerified;

        /// <inheritdoc />
        IChartSheetWindowInfo IWorkbookView.ActiveChartSheetWindowInfo => this.ActiveChartSheetWindowInfoVerified;

		/// <inheritdoc />
		CommandManager IWorkbookView.ActiveKeyHandler => this.ActiveKeyHandlerVerified;

		/// <inheritdoc />
		Input.MouseHandler IWorkbookView.ActiveMouseHandler => this.ActiveMouseHandlerVerified;

		/// <summary>
		/// Forwards to the class's own async mouse handler check.
		/// </summary>
		Task<SpreadsheetGear.Windows.Input.MouseHandler> IWorkbookView.CheckActiveMouseHandlerAsync(IUIJob uiJob) { return this.CheckActiveMouseHandlerAsync(uiJob); }
        
		/// <inheritdoc />
		SpreadsheetGear.Windows.SheetPainter IWorkbookView.CheckActiveSheetPainter => this.CheckActiveSheetPainter;
        
		/// <inheritdoc />
		SpreadsheetGear.Windows.SheetPainter IWorkbookView.ActiveSheetPainter => this.ActiveSheetPainterVerified;

		/// <inheritdoc />
		Sheets.SheetTab IWorkbookView.CheckActiveTab => this.CheckActiveTab;

		/// <inheritdoc />
		IWorkbookWindowInfo IWorkbookView.CheckActiveWorkbookWindowInfo => this.CheckActiveWorkbookWindowInfo;

        /// <inheritdoc />
        IWorksheet IWorkbookView.ActiveWorksheet => this.ActiveWorksheetVerified;

        /// <summary>
        /// Uses null-conditional access. With no tabs or no active tab, the right side is null, so
        /// passing a null sheet returns true.
        /// </summary>
        bool IWorkbookView.IsActiveSheet(ISheet sheet) { return sheet == this._tabs?.ActiveTab?.Sheet; }
        
		/// <inheritdoc />
		WorksheetView IWorkbookView.ActiveChartSheetPainter => this.ActiveChartSheetPainterVerified;

        /// <inheritdoc />
        WorksheetPainter IWorkbookView.ActiveWorksheetPainter => this.ActiveWorksheetPainterVerified;

		/// <inheritdoc />
		WorksheetPainter IWorkbookView.ActiveWorksheetPainterInternal => this.ActiveWorksheetPainterInternal;

        /// <inheritdoc />
        WorksheetPainter IWorkbookView.CheckActiveWorksheetPainter => this.CheckActiveWorksheetPainter;
        
		/// <inheritdoc />
		IRange IWorkbookView.RangeSelection => this.RangeSelectionVerified;

		/// <inheritdoc />
		IShapeRange IWorkbookView.ShapeSelection => this.ShapeSelectionVerified;

		/// <inheritdoc />
		CommandManager IWorkbookView.CommandManagerDelegate => this.CommandManagerDelegate;

		/// <inheritdoc />
		bool IWorkbookView.CreateDefaultWorkbook => this.CreateDefaultWorkbook;

		/// <inheritdoc />
		DeviceType IWorkbookView.DeviceType => this.DeviceType;

        /// <inheritdoc />
        DialogManager IWorkbookView.DialogManagerDelegate => this.DialogManagerDelegate;
        
		/// <inheritdoc />
		bool IWorkbookView.DisplayHorizontalScrollBar => this.DisplayHorizontalScrollBar;

		/// <inheritdoc />
		bool IWorkbookView.DisplayVerticalScrollBar => this.DisplayVerticalScrollBar;

        /// <inheritdoc />
        bool IWorkbookView.DisplayWorkbookTabs => this.DisplayWorkbookTabs;

		/// <inheritdoc />
		string IWorkbookView.DisplayReference => this.DisplayReference;

        /// <summary>
        /// Set-only interface properties, like this one, forward to the matching class property.
        /// </summary>
        string IWorkbookView.DisplayReference_Set { set => this.DisplayReference = value; }

        /// <inheritdoc />
        string IWorkbookView.DisplayReferenceName => this.DisplayReferenceName;

        string IWorkbookView.DisplayReferenceName_Set { set => this.DisplayReferenceName = value; }

        /// <inheritdoc />
        bool IWorkbookView.DisplayReferenceSupported => this.DisplayReferenceSupported;

        bool IWorkbookView.DisplayReferenceSupported_Set { set => this.DisplayReferenceSupported = value; }

        /// <inheritdoc />
        EditManager IWorkbookView.EditManagerDelegate => this.EditManagerDelegate;

        /// <inheritdoc />
        int IWorkbookView.FocusCount => this.FocusCount;

        bool IWorkbookView.HasLock_Get { get => this.HasLock; }

        bool IWorkbookView.HasWorkbookSet_Get { get => this.HasWorkbookSet; }

        /// <summary>
        /// Keeps a count of mouse-move handlers running without the lock. With the lock it returns
        /// true and the count is unchanged; without it the count is incremented and false is
        /// returned. A matching SetMouseMoveHandlerHasLock(false) must follow to undo the
        /// increment.
        /// </summary>
        bool IWorkbookView.IsMouseMoveHandlerNeedsLock()
        {
            if (this.HasLock)
                return true;

            this._mouseMoveHandlerWithoutLockCount++;
            return false;
        }

        /// <summary>
        /// Decrements only for false. This undoes the increment made when
        /// IsMouseMoveHandlerNeedsLock returned false.
        /// </summary>
        void IWorkbookView.SetMouseMoveHandlerHasLock(bool hasLock)
        {
            if (!hasLock)
                this._mouseMoveHandlerWithoutLockCount--;
        }

        /// <inheritdoc />
        bool IWorkbookView.IsMouseMoveHandlerWithoutLock => this._mouseMoveHandlerWithoutLockCount != 0;

        bool IWorkbookView.IsActiveView_Get { get => this.IsActiveView; }

        /// <inheritdoc />
        bool IWorkbookView.IsAsyncAndInvokeRequired => this.IsAsyncAndInvokeRequired;

        bool IWorkbookView.IsDesignMode_Get { get => this.IsDesignMode; }

        bool IWorkbookView.IsDisposing_Get { get => this.IsDisposing; }

		bool IWorkbookView.IsDisposedView_Get { get => this.IsDisposedView; }

		/// <inheritdoc />
		bool IWorkbookView.HollowSelection => this.HollowSelection;

		bool IWorkbookView.HollowSelection_Set { set => this.HollowSelection = value; }

		/// <inheritdoc />
		bool IWorkbookView.InflateSelection => this.InflateSelection;

		bool IWorkbookView.InflateSelection_Set { set => this.InflateSelection = value; }

		/// <inheritdoc />
		bool IWorkbookView.IsSubClassed => this.IsSubClassed;

		/// <inheritdoc />
		CommandManager IWorkbookView.KeyHandler => this.KeyHandler;

		/// <inheritdoc />
		LayoutDetail IWorkbookView.LayoutDetail => this.LayoutDetail;

		/// <inheritdoc />
		Input.MouseHandler IWorkbookView.MouseHandler => this.MouseHandler;

		/// <inheritdoc />
		object IWorkbookView.OwnerWindow => this.OwnerWindow;

        /// <inheritdoc />
        Input.ScrollHandler IWorkbookView.ScrollHandler => this.ScrollHandler;

        /// <inheritdoc />
        Sheets.SheetPanel IWorkbookView.SheetPanel => this.SheetPanel;

		/// <inheritdoc />
		Sheets.TabBar IWorkbookView.TabBar => this.TabBar;

        SpreadsheetGear.Windows.Sheets.TabManager IWorkbookView.TabsInternal_Get => this.TabsInternal;

        /// <inheritdoc />
        ToolTipManager IWorkbookView.ToolTipManager => this.ToolTipManager;

        UIManager IWorkbookView.ActiveUIManagerInternal => this.ActiveUIManagerInternal;

        /// <inheritdoc />
        UIManager IWorkbookView.UIManager => this.ActiveUIManagerInternal;

        string IWorkbookView.WorkbookSetState_Get { get => this.WorkbookSetState; }

        string IWorkbookView.WorkbookSetState_Set { set => this.WorkbookSetState = value; }

        /// <inheritdoc />
        Task IWorkbookView.ActivateAsync(IUIJob? uiJob, bool activateDesignerWindow) { return this.ActivateAsync(uiJob, activateDesignerWindow); }

		void IWorkbookView.GetLock() { this.GetLock(); }
        #endregion

        #region Private UpdateCoreGraphics
        /// <summary>
        /// Defaults are no formulas and zoom 100. A worksheet window takes priority over a chart
        /// sheet window. If no comparer collection is found, a new one is made for the set. State
        /// is rebuilt only when the DPI differs or IsStateValid fails. For example, a chart sheet
        /// at zoom 150 with DPI 96 against a core at 96 calls SetState only if IsStateValid(false,
        /// 150, cfcc) is false. The graphics core state is marked valid either way.
        /// </summary>
        private void UpdateCoreGraphics()
        {
            IWorkbookSetRaw workbookSet = this.ActiveWorkbookSetRaw;
            bool displayFormulas = false;
            int zoom = 100;
            ConditionalFormatComparerCollection? cfcc = null;
            if ( this.ActiveWorksheetWindowInfoInternal is WorksheetWindowInfo wwi )
            {
                cfcc = wwi.CheckActiveWorkbook().ActiveWorksheetInternal.ConditionalFormatComparerCollection;
                displayFormulas = wwi.DisplayFormulas;
                zoom = wwi.Zoom;
            }
            else if ( this.ActiveChartSheetWindowInfoInternal is IChartSheetWindowInfo cswi )
            {
                cfcc = cswi.Worksheet.Workbook.ActiveWorksheetInternal.ConditionalFormatComparerCollection;
                zoom = cswi.Zoom;
            }
            if ( cfcc == null )
                cfcc = new ConditionalFormatComparerCollection( workbookSet );

            int dpi = this.DeviceDpi;
            if ( this._graphicsCoreImpl.Dpi != dpi || !this._graphicsCoreImpl.IsStateValid( displayFormulas, zoom, cfcc ) )
                this._graphicsCoreImpl.SetState( workbookSet, cfcc, displayFormulas, zoom, (double)dpi, (double)dpi );
            this.LayoutDetail.SetValid( LayoutStateType.GraphicsCore );
        }

        /// <summary>
        /// Reads the same values as UpdateCoreGraphics without changing any state.
        /// </summary>
        [Conditional("DEBUG")]
        internal void AssertValidCoreGraphics()
        {
            IWorkbookSetRaw workbookSet = this.ActiveWorkbookSetRaw;
            ConditionalFormatComparerCollection? cfcc = null;
            if ( this.ActiveWorksheetWindowInfoInternal is WorksheetWindowInfo wwi )
            {
                cfcc = wwi.CheckActiveWorkbook().ActiveWorksheetInternal.ConditionalFormatComparerCollection;
                _ = wwi.DisplayFormulas;
                _ = wwi.Zoom;
            }
            else if ( this.ActiveChartSheetWindowInfoInternal is IChartSheetWindowInfo cswi )
            {
                cfcc = cswi.Worksheet.Workbook.ActiveWorksheetInternal.ConditionalFormatComparerCollection;
                _ = cswi.Zoom;
            }
            if ( cfcc == null )
                cfcc = new ConditionalFormatComparerCollection( workbookSet );
        }
		#endregion

        /// <summary>
        /// Rebuilds the graphics core state only when it is marked invalid, then returns the shared
        /// instance.
        /// </summary>
        internal IGraphicsCore GetCoreGraphics()
        {
            if (this.LayoutDetail.IsGraphicsCoreInvalid)
                this.UpdateCoreGraphics();
            return this._graphicsCoreImpl;
        }

        #region IWorkbookView Members

        IGraphicsCore IWorkbookView.GetCoreGraphics() { return this.GetCoreGraphics(); }

        /// <summary>
        /// Lets the sheet panel react when the graphics core changes.
        /// </summary>
        void IWorkbookView.OnGraphicsCoreChanged() { this.SheetPanel.OnGraphicsCoreChanged(); }
#endregion

        #region Public Execute
        /// <inheritdoc />
        bool IExecute.Execute(Command command)
        {
            // Forwards the command to the class's own Execute.
            return this.Execute(command);
        }

        /// <inheritdoc />
        Task<bool> IExecute.ExecuteAsync(IUIJob? uiJob, Command command)
        {
            // Forwards the caller's job, which may be null, to the class's own ExecuteAsync.
            return this.ExecuteAsync(uiJob, command);
        }
		#endregion
    }
}
