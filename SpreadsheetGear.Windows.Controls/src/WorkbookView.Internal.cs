/*
 * Internal plumbing for WorkbookView. It has helpers that run a delegate inside a UIJob while
 * holding the UI lock, accessors that reach the active tab, sheet, window info, painters and
 * handlers, and methods that raise view events and tear the view down. A locked call gets a job
 * with GetUIJob, enters the UI lock, runs the work, exits the lock and releases the job, and
 * checks IsDisposedView before each step. The accessors prefixed "Check" call CheckLayoutActive
 * before reading, while the "Internal" and "Verified" accessors read directly. Init assigns the
 * handler, tab, panel and job fields that the accessors dereference, and DisposeShared clears them
 * and sets _disposed, after which the job helpers do nothing.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace SpreadsheetGear.Windows.Controls
{
	/// <summary>
	/// The WorkbookView typically represents a window viewing a workbook
	/// with ability to view multiple worksheets.
	/// </summary>
	public partial class WorkbookView : System.Windows.Controls.Control, 皐, 팠, IInvokeControl, 쾗, IDisposable
	{
		#region Internal Methods
		#region WithUIJobAndLockAsync
		/// <summary>
		/// Runs action synchronously inside a UIJob with the UI lock held, then returns an already
		/// completed task. IsDisposedView is tested before getting the job, before entering the
		/// lock and again before the call, so a disposal that happens during GetUIJob or
		/// EnterUILock skips the action. The nested finally blocks exit the lock and then release
		/// the job, in that order, even when action throws. The method is not async, so such an
		/// exception reaches the caller directly rather than through the returned task.
		/// </summary>
		internal Task WithUIJobAndLockAsync(IUIJob.JobType type, global::System.Action<IUIJob> action)
		{
			if (!IsDisposedView)
			{
				UIJob uiJob = GetUIJob(type, IUIJob.CheckFireStateChangedMode.None);
				try
				{
					if (!IsDisposedView)
					{
						uiJob.EnterUILock(IUIJob.CheckFireStateChangedMode.AllEvents);
						try
						{
							if (!IsDisposedView)
							{
								action(uiJob);
							}
						}
						finally
						{
							((IUIJob)uiJob).ExitUILock(true);
						}
					}
				}
				finally
				{
					// Runs whenever GetUIJob succeeded, including when a later disposal check
					// skipped the lock and the action.
					ReleaseUIJob(uiJob);
				}
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// Same lock sequence, but the delegate returns a task. Only the synchronous part of
		/// funcAsync runs under the lock: the finally blocks exit the lock and release the job as
		/// soon as funcAsync returns its task, not when that task completes. If any disposal check
		/// fails, control falls through the finally blocks to the completed-task return.
		/// </summary>
		internal Task WithUIJobAndLockAsync(IUIJob.JobType type, global::System.Func<IUIJob, Task> funcAsync)
		{
			if (!IsDisposedView)
			{
				UIJob uiJob = GetUIJob(type, IUIJob.CheckFireStateChangedMode.None);
				try
				{
					if (!IsDisposedView)
					{
						uiJob.EnterUILock(IUIJob.CheckFireStateChangedMode.AllEvents);
						try
						{
							if (!IsDisposedView)
							{
								Task ret = funcAsync(uiJob);
								// Records the returned task on the job as its current drawing task
								// before the lock is exited and the job released.
								UIJobExtensions.SetCurrentDrawingTask(uiJob, ret);
								return ret;
							}
						}
						finally
						{
							((IUIJob)uiJob).ExitUILock(true);
						}
					}
				}
				finally
				{
					ReleaseUIJob(uiJob);
				}
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// Generic form of the overload above. It returns Task.FromResult(default(TResult)) when
		/// the view is disposed at any check, for example null for a reference type or 0 for int,
		/// so callers must handle that value.
		/// </summary>
		private Task<TResult> WithUIJobAndLockAsync<TResult>(IUIJob.JobType type, global::System.Func<IUIJob, Task<TResult>> funcAsync)
		{
			if (!IsDisposedView)
			{
				UIJob uiJob = GetUIJob(type, IUIJob.CheckFireStateChangedMode.None);
				try
				{
					if (!IsDisposedView)
					{
						uiJob.EnterUILock(IUIJob.CheckFireStateChangedMode.AllEvents);
						try
						{
							if (!IsDisposedView)
							{
								Task<TResult> ret = funcAsync(uiJob);
								UIJobExtensions.SetCurrentDrawingTask<TResult>(uiJob, ret);
								return ret;
							}
						}
						finally
						{
							((IUIJob)uiJob).ExitUILock(true);
						}
					}
				}
				finally
				{
					ReleaseUIJob(uiJob);
				}
			}
			return Task.FromResult<TResult>(default(TResult));
		}

		/// <summary>
		/// Synchronous counterpart. It forwards to the WithUIJobAndLock overload with the same job
		/// type and delegate.
		/// </summary>
		private TResult InvokeWithUIJobAndLock<TResult>(IUIJob.JobType type, global::System.Func<IUIJob, TResult> func)
		{
			return WithUIJobAndLock<TResult>(type, func);
		}
		#endregion WithUIJobAndLockAsync

		#region ReleaseUIJobAndLockAsync
		/// <summary>
		/// Awaits the job's 烨 task before ReleaseUIJob, so the job stays held until that task has
		/// finished.
		/// </summary>
		internal async Task ReleaseUIJobAndLockAsync(UIJob uiJob)
		{
			await uiJob.烨();
			ReleaseUIJob(uiJob);
		}
		#endregion ReleaseUIJobAndLockAsync

		#region With/WithAsync using types:  Action, Task, TStruct/TA/TB
		private void ReleaseJob(UIJob uiJob)
		{
			this.ReleaseUIJob(uiJob);
		}

		/// <summary>
		/// The WithLockAsync forms are thin adapters that choose a WithUIJobAndLockAsync overload
		/// by delegate type. The WithJobAsync forms below forward to WithUIJobAsync instead.
		/// </summary>
		private Task WithLockAsync(IUIJob.JobType type, global::System.Action action)
		{
			return WithUIJobAndLockAsync(type, action);
		}

		private Task WithLockAsync(IUIJob.JobType type, global::System.Action<IUIJob> action)
		{
			return WithUIJobAndLockAsync(type, action);
		}

		private Task WithLockAsync(IUIJob.JobType type, global::System.Func<IUIJob, Task> funcAsync)
		{
			return WithUIJobAndLockAsync(type, funcAsync);
		}

		private Task<TResult> WithLockAsync<TResult>(IUIJob.JobType type, global::System.Func<IUIJob, Task<TResult>> funcAsync)
		{
			return WithUIJobAndLockAsync<TResult>(type, funcAsync);
		}

		private Task WithJobAsync(IUIJob.JobType type, global::System.Func<IUIJob, Task> funcAsync)
		{
			return WithUIJobAsync(type, funcAsync);
		}

		private Task WithJobAsync(IUIJob.JobType type, global::System.Action<IUIJob> action)
		{
			return WithUIJobAsync(type, action);
		}

		private Task<TResult> WithJobAsync<TResult>(IUIJob.JobType type, global::System.Func<IUIJob, Task<TResult>> action)
		{
			return WithUIJobAsync<TResult>(type, action);
		}

		#endregion With/WithAsync using types:  Action, Task, TStruct/TA/TB

		#region Init
		/// <summary>
		/// Sets up every helper object and default the other members rely on. The framework check
		/// comes before any field is assigned. Each handler and manager is built with this view as
		/// its owner.
		/// </summary>
		internal void Init()
		{
			WorkbookSetImpl.뽔(typeof(WorkbookView), 쑑.입);

			Factory.CheckFramework();

			WorkbookSetImpl.__n4d2a3d97c90ab08a8b425052 = true;
			// True for any type derived from WorkbookView. The Fire methods then call the On...
			// overrides even when no event handler is attached.
			_subClassed = !GetType().Equals(typeof(WorkbookView));

			_keyHandler = new KeyHandler(this);

			WorkbookSetImpl.__n7d618b7ae7e90befb4976b4e();

			_uiJob = new UIJob(this);
			// A single finished Task wrapping _uiJob, created once right after the job it holds.
			_completedUIJobTask = Task.FromResult(_uiJob);

			_mouseHandler = new MouseHandler(this);
			_scrollHandler = new ScrollHandler(this);
			_commandManagerDelegate = new CommandManagerDelegate();
			_dialogManagerDelegate = new DialogManagerDelegate(this);
			_editManagerDelegate = new EditManagerDelegate(this);
			_toolTipManager = new ToolTipManager(this);
			_contextMenuManager = new ContextMenuManager(this);
			// The chained assignment sets all five Allow flags to true.
			_allowRangeExplorer = _allowChartExplorer = _allowShapeExplorer = _allowWorkbookDesigner = _allowWorkbookExplorer = true;
			_tabs = new VisualTabs(this);
			_tabBar = new TabBarImpl(this);
			_sheetPanel = new SheetPanelImpl(this);
			_componentFlags = (ComponentFlags)0;
			_eventFlags = (EventFlags)0;
			_updateFlags = UpdateFlags.None;

			// Chained assignment: default workbook creation, background calculation and edit
			// commands all start enabled.
			_createDefaultWorkbook = _backgroundCalculation = _allowEditCommands = true;
			_displayReferenceSupported = true;
			// Empty strings make HasDisplayReference and HasDisplayReferenceName false until a
			// non-empty value is assigned.
			_displayReference = _displayReferenceName = "";
		}
		#endregion

		#region ActiveCellVerified

		/// <summary>
		/// Null when there is no active tab or the active tab has no worksheet window info, for
		/// example when a chart sheet is active. The value is reached through
		/// ActiveWorksheetWindowInfoInternal, then ActiveTabInternal, then TabsInternal.ActiveTab.
		/// </summary>
		internal IRange ActiveCellVerified
		{
			get
			{
				var sheetWindowInfo = this.ActiveWorksheetWindowInfoInternal;
				return (sheetWindowInfo != null) ? sheetWindowInfo.ActiveCell : null;
			}
		}
		#endregion ActiveCellVerified

		#region ActiveChartSheetVerified
		internal IChartSheet ActiveChartSheetVerified
		{
			get
			{
				var activeTab = this.ActiveTabInternal;
				return (activeTab != null) ? activeTab.ChartSheet : null;
			}
		}
		#endregion ActiveChartSheetVerified

		#region ActiveChartSheetWindowInfoVerified
		internal IChartSheetWindowInfo ActiveChartSheetWindowInfoVerified
		{
			get
			{
				return ActiveChartSheetWindowInfoInternal;
			}
		}
		#endregion

		#region ActiveCommandManagerVerified
		internal SpreadsheetGear.Commands.CommandManager ActiveCommandManagerVerified
		{
			get
			{
				// Debug.Assert is compiled only into debug builds. In release builds a null
				// _uiManager, as after DisposeShared, surfaces as a NullReferenceException on the
				// next line.
				Debug.Assert(_uiManager != null);
				return _uiManager.CommandManager;
			}
		}
		#endregion ActiveCommandManagerVerified

		#region ActiveKeyHandlerVerified
		internal KeyHandler ActiveKeyHandlerVerified
		{
			get
			{
				return KeyHandler;
			}
		}
		#endregion ActiveKeyHandlerVerified

		#region ActiveSheetVerified

		internal ISheet ActiveSheetVerified
		{
			get
			{
				return ActiveSheetInternal;
			}
		}

		// PERF:  inline
		internal ISheet ActiveSheetInternal
		{
			get
			{
				var activeSheet = this.ActiveTabInternal;
				return (activeSheet != null) ? activeSheet.Sheet : null;
			}
		}
		#endregion ActiveSheetVerified

		#region ActiveSheetPainterVerified
		internal SheetPainter ActiveSheetPainterVerified
		{
			get
			{
				return ActiveSheetPainterInternal;
			}
		}

		internal SheetPainter ActiveSheetPainterInternal
		{
			get
			{
				return SheetPanel.ActiveSheetPainter;
			}
		}
		#endregion ActiveSheetPainterVerified

		#region ActiveTabIndexInternal
		internal int ActiveTabIndexInternal
		{
			get
			{
				return TabsInternal.ActiveTabIndex;
			}
		}
		#endregion

		#region ActiveTabIndexVerified
		internal int ActiveTabIndexVerified
		{
			get
			{
				return this.ActiveTabIndexInternal;
			}
		}
		#endregion ActiveTabIndexVerified

		#region SetActiveTabIndexInternalAsync
		/// <summary>
		/// Does not run the layout check. SetCheckActiveTabIndexAsync is the variant that checks
		/// first under the lock.
		/// </summary>
		internal Task SetActiveTabIndexInternalAsync(IUIJob uiJob, int activeTabIndex)
		{
			return TabsInternal.SetActiveTabIndexAsync(uiJob, activeTabIndex);
		}
		#endregion SetActiveTabIndexInternalAsync

		#region ActiveTabInternal
		internal SheetTab ActiveTabInternal
		{
			get
			{
				return this.TabsInternal.ActiveTab;
			}
		}
		#endregion

		#region ActiveUIManagerInternal
		internal UIManager ActiveUIManagerInternal
		{
			get
			{
				Debug.Assert(_uiManager != null);
				return _uiManager;
			}
		}
		#endregion

		#region ActiveWorkbookVerified
		internal WorkbookImpl ActiveWorkbookVerified
		{
			get
			{
				return ActiveWorkbookInternal;
			}
		}

		internal WorkbookImpl ActiveWorkbookInternal
		{
			get
			{
				return _workbook;
			}
		}
		#endregion ActiveWorkbookVerified

		#region ActiveWorkbookSetRaw
		/// <summary>
		/// ActiveWorkbookSetRaw, GetActiveWorkbookSet, ActiveWorkbookSetInternal and
		/// WorkbookSetImplNoLock all return the same _workbookSet field. It is null before a set is
		/// attached and after DisposeShared.
		/// </summary>
		internal WorkbookSetImpl ActiveWorkbookSetRaw
		{
			get
			{
				return _workbookSet;
			}
		}

		private WorkbookSetImpl GetActiveWorkbookSet()
		{
			return _workbookSet;
		}
		#endregion

		#region ActiveWorkbookSetInternal
		internal WorkbookSetImpl ActiveWorkbookSetInternal //PERF: Inline
		{
			get
			{
				return _workbookSet;
			}
		}
		#endregion

		#region ActiveWorkbookWindowInfoInternal
		internal IWorkbookWindowInfo ActiveWorkbookWindowInfoInternal
		{
			get
			{
				var activeTab = this.ActiveTabInternal;
				// The cast keeps the declared type IWorkbookWindowInfo. The result is null when no
				// tab is active.
				return (IWorkbookWindowInfo)((activeTab != null) ? activeTab.WorkbookWindowInfo : null);
			}
		}
		#endregion

		#region ActiveWorkbookWindowInfoVerified
		internal IWorkbookWindowInfo ActiveWorkbookWindowInfoVerified
		{
			get
			{
				return this.ActiveWorkbookWindowInfoInternal;
			}
		}
		#endregion ActiveWorkbookWindowInfoVerified

		#region ActiveWorksheetVerified

		internal IWorksheet ActiveWorksheetVerified
		{
			get
			{
				return ActiveWorksheetInternal;
			}
		}

		// PERF: inline
		internal IWorksheet ActiveWorksheetInternal
		{
			get
			{
				var activeSheet = this.ActiveTabInternal;
				return (activeSheet != null) ? activeSheet.Worksheet : null;
			}
		}
		#endregion ActiveWorksheetVerified

		#region ActiveChartSheetPainterVerified
		internal ChartSheetPainter ActiveChartSheetPainterVerified
		{
			get
			{
				return this.ActiveChartSheetPainterInternal;
			}
		}

		internal ChartSheetPainter ActiveChartSheetPainterInternal
		{
			get
			{
				return SheetPanel.ActiveChartSheetPainter;
			}
		}
		#endregion ActiveChartSheetPainterVerified

		#region ActiveWorksheetPainterVerified
		internal WorksheetPainter ActiveWorksheetPainterVerified
		{
			get
			{
				return this.ActiveWorksheetPainterInternal;
			}
		}

		internal WorksheetPainter ActiveWorksheetPainterInternal
		{
			get
			{
				return SheetPanel.ActiveWorksheetPainter;
			}
		}
		#endregion ActiveWorksheetPainterVerified

		#region ActiveWorksheetWindowInfoVerified
		internal IWorksheetWindowInfo ActiveWorksheetWindowInfoVerified
		{
			get
			{
				return ActiveWorksheetWindowInfoInternal;
			}
		}
		#endregion

		#region ActiveWorksheetWindowInfoInternal
		internal IWorksheetWindowInfo ActiveWorksheetWindowInfoInternal
		{
			get
			{
				var activeTab = ActiveTabInternal;
				return (activeTab != null) ? activeTab.WorksheetWindowInfo : null;
			}
		}
		#endregion

		#region ActiveChartSheetWindowInfoInternal
		internal IChartSheetWindowInfo ActiveChartSheetWindowInfoInternal
		{
			get
			{
				var activeTab = this.ActiveTabInternal;
				return (activeTab != null) ? activeTab.ChartSheetWindowInfo : null;
			}
		}
		#endregion

		#region CheckActiveCell
		/// <summary>
		/// Each "Check" property follows the same pattern. It runs CheckLayoutActive synchronously,
		/// so the caller must be on the UI thread with the view not disposed, and then reads the
		/// matching unchecked accessor.
		/// </summary>
		internal IRange CheckActiveCell
		{
			get
			{
				CheckLayoutActive();
				return ActiveCellVerified;
			}
		}
		#endregion CheckActiveCell

		#region CheckActiveChartSheet
		internal IChartSheet CheckActiveChartSheet
		{
			get
			{
				CheckLayoutActive();
				return ActiveChartSheetVerified;
			}
		}
		#endregion

		#region CheckActiveCommandManager
		internal SpreadsheetGear.Commands.CommandManager CheckActiveCommandManager
		{
			get
			{
				CheckLayoutActive();
				return ActiveUIManagerInternal.CommandManager;
			}
		}
		#endregion CheckActiveCommandManager

		#region CheckActiveKeyHandler
		internal KeyHandler CheckActiveKeyHandler
		{
			get
			{
				CheckLayoutActive();
				return KeyHandler;
			}
		}
		#endregion CheckActiveKeyHandler

		/// <summary>
		/// Synchronous layout check under a freshly acquired job and lock. CheckDisposedAndUIThread
		/// runs first, before any job is taken. CheckLayoutActiveAsync's task is attached to the
		/// job as its drawing task, not awaited here, and func then runs while the lock is still
		/// held. A null func returns default(T); CheckLayoutActive relies on this by passing null
		/// with T = int. The finally block exits the lock before it releases the job.
		/// </summary>
		private T WithUIJobLockAndCheckLayoutActive<T>(global::System.Func<T> func)
		{
			CheckDisposedAndUIThread();

			UIJob uiJob = this.GetUIJob(IUIJob.JobType.혞, IUIJob.CheckFireStateChangedMode.AllEvents);
			uiJob.EnterUILock(IUIJob.CheckFireStateChangedMode.쉁);
			try
			{
				UIJobExtensions.SetCurrentDrawingTask(uiJob, this.CheckLayoutActiveAsync(uiJob));
				return func == null ? default(T) : func();
			}
			finally
			{
				((IUIJob)uiJob).ExitUILock(true);
				this.ReleaseUIJob(uiJob);
			}
		}

		#region ActiveMouseHandlerVerified
		internal MouseHandler ActiveMouseHandlerVerified
		{
			get
			{
				return MouseHandler;
			}
		}
		#endregion ActiveMouseHandlerVerified

		#region CheckActiveMouseHandler
		/// <summary>
		/// Registers the layout check on the caller's job and returns the handler at once without
		/// waiting for the check. The caller's job must already be in use.
		/// </summary>
		internal MouseHandler CheckActiveMouseHandler(IUIJob uiJob)
		{
			UIJobExtensions.SetCurrentDrawingTask(uiJob, CheckLayoutActiveAsync(uiJob));
			return this.ActiveMouseHandlerVerified;
		}
		#endregion CheckActiveMouseHandler

		#region CheckActiveMouseHandlerWithLock
		internal MouseHandler CheckActiveMouseHandlerWithLock(IUIJob uiJob)
		{
			CheckLayoutActiveWithLock(uiJob);
			return this.MouseHandler;
		}

		private MouseHandler GetMouseHandlerWithLock(IUIJob uiJob)
		{
			return CheckActiveMouseHandlerWithLock(uiJob);
		}
		#endregion CheckActiveMouseHandlerWithLock

		#region CheckActiveMouseHandlerWithLockAsync
		/// <summary>
		/// Unlike CheckActiveMouseHandler, this awaits the locked layout check, so the handler is
		/// returned only after the check has finished.
		/// </summary>
		internal async Task<MouseHandler> CheckActiveMouseHandlerWithLockAsync(IUIJob uiJob)
		{
			await this.CheckLayoutActiveWithLockAsync(uiJob);
			return this.MouseHandler;
		}
		#endregion CheckActiveMouseHandlerWithLockAsync

		#region CheckActiveMouseHandlerAsync
		internal async Task<MouseHandler> CheckActiveMouseHandlerAsync(IUIJob uiJob)
		{
			await this.CheckLayoutActiveAsync(uiJob);
			return this.ActiveMouseHandlerVerified;
		}
		#endregion CheckActiveMouseHandlerAsync

		#region CheckActiveScrollHandler
		internal ScrollHandler CheckActiveScrollHandler
		{
			get
			{
				CheckLayoutActive();
				return ScrollHandler;
			}
		}
		#endregion CheckActiveScrollHandler

		#region ActiveScrollHandlerVerified
		internal ScrollHandler ActiveScrollHandlerVerified
		{
			get
			{
				return this.ScrollHandler;
			}
		}
		#endregion ActiveScrollHandlerVerified

		#region CheckActiveSheetPainter
		internal SheetPainter CheckActiveSheetPainter
		{
			get
			{
				CheckLayoutActive();
				return SheetPanel.ActiveSheetPainter;
			}
		}
		#endregion CheckActiveSheetPainter

		#region CheckActiveTab
		internal SheetTab CheckActiveTab
		{
			get
			{
				CheckLayoutActive();
				return ActiveTabInternal;
			}
		}
		#endregion CheckActiveTab

		#region CheckActiveTabIndex
		internal int CheckActiveTabIndex
		{
			get
			{
				CheckLayoutActive();
				return ActiveTabIndexInternal;
			}
		}
		#endregion

		#region SetCheckActiveTabIndexAsync
		/// <summary>
		/// The order matters: the layout check under the lock is awaited to completion before the
		/// active tab index is changed.
		/// </summary>
		internal async Task SetCheckActiveTabIndexAsync(IUIJob uiJob, int activeTabIndex)
		{
			await CheckLayoutActiveWithLockAsync(uiJob);
			await SetActiveTabIndexInternalAsync(uiJob, activeTabIndex);
		}
		#endregion SetCheckActiveTabIndexAsync

		#region WorkbookSetImplNoLock
		internal WorkbookSetImpl WorkbookSetImplNoLock
		{
			get
			{
				return _workbookSet;
			}
		}
		#endregion

		#region CheckActiveWorkbookWindowInfo
		internal IWorkbookWindowInfo CheckActiveWorkbookWindowInfo
		{
			get
			{
				CheckLayoutActive();
				return ActiveWorkbookWindowInfoInternal;
			}
		}
		#endregion CheckActiveWorkbookWindowInfo

		#region CheckActiveWorksheet
		internal IWorksheet CheckActiveWorksheet
		{
			get
			{
				CheckLayoutActive();
				return ActiveWorksheetVerified;
			}
		}
		#endregion CheckActiveWorksheet

		#region CheckActiveWorksheetPainter
		internal WorksheetPainter CheckActiveWorksheetPainter
		{
			get
			{
				CheckLayoutActive();
				return SheetPanel.ActiveWorksheetPainter;
			}
		}
		#endregion CheckActiveWorksheetPainter

		#region CommandManagerDelegate
		internal CommandManagerDelegate CommandManagerDelegate
		{
			get
			{
				return _commandManagerDelegate;
			}
		}
		#endregion

		#region ContextMenuManager
		internal ContextMenuManager ContextMenuManager
		{
			get
			{
				return this._contextMenuManager;
			}
		}
		#endregion ContextMenuManager

		#region CreateDefaultWorkbook
		internal bool CreateDefaultWorkbook
		{
			get
			{
				return _createDefaultWorkbook;
			}
		}
		#endregion

		#region DialogManagerDelegate
		internal DialogManagerDelegate DialogManagerDelegate
		{
			get
			{
				return _dialogManagerDelegate;
			}
		}
		#endregion DialogManagerDelegate

		#region DisplayReferenceSupported
		internal bool DisplayReferenceSupported
		{
			get
			{
				return _displayReferenceSupported;
			}
			set
			{
				_displayReferenceSupported = value;
			}
		}
		#endregion DisplayReferenceSupport

		#region DisplayHorizontalScrollBar
		internal bool DisplayHorizontalScrollBar
		{
			get
			{
				// False unless ScrollHandler.쓼() is true. Within that branch, ?. with ?? false
				// also gives false when there is no active tab, since ?: binds more loosely than
				// ??.
				return this.ScrollHandler.쓼() ? this.ActiveWorkbookWindowInfoInternal?.DisplayHorizontalScrollBar ?? false : false;
			}
		}
		#endregion

		#region DisplayVerticalScrollBar
		internal bool DisplayVerticalScrollBar
		{
			get
			{
				return this.ScrollHandler.쓼() ? this.ActiveWorkbookWindowInfoInternal?.DisplayVerticalScrollBar ?? false : false;
			}
		}
		#endregion

		#region DisplayWorkbookTabs
		internal bool DisplayWorkbookTabs
		{
			get
			{
				var windowInfo = this.ActiveWorkbookWindowInfoInternal;
				// False when no tab is active.
				return (windowInfo != null) ? windowInfo.DisplayWorkbookTabs : false;
			}
		}
		#endregion DisplayWorkbookTabs

		#region EditManager
		/// <summary>
		/// Gets the edit manager responsible for in-place cell editing.
		/// </summary>
		internal IEditManager EditManager
		{
			get
			{
				return ActiveUIManagerInternal.EditManager; //PERF: very inline
			}
		}
		#endregion

		#region EditManagerDelegate

		internal EditManagerDelegate EditManagerDelegate
		{
			get
			{
				return _editManagerDelegate;
			}
		}
		#endregion EditManagerDelegate

		#region FocusCount

		internal int FocusCount
		{
			get
			{
				return _focusCount;
			}
		}
		#endregion FocusCount

		#region HasDisplayReference
		internal bool HasDisplayReference
		{
			get
			{
				// All three conditions must hold: a non-null, non-empty reference and a view that
				// is not in design mode. After Init the value is "", so the result is false.
				return _displayReference != null && _displayReference.Length > 0 && !IsDesignMode;
			}
		}
		#endregion HasDisplayReference

		#region HasDisplayReferenceName
		internal bool HasDisplayReferenceName
		{
			get
			{
				return _displayReferenceName != null && _displayReferenceName.Length > 0 && !IsDesignMode;
			}
		}
		#endregion HasDisplayReferenceName

		#region HasLock

		internal bool HasLock
		{
			get
			{
				// Copies the field to a local before the null test, so DisposeShared setting
				// _workbookSet to null between the test and the read cannot cause a null
				// dereference.
				WorkbookSetImpl workbookSet = _workbookSet;
				return workbookSet != null && workbookSet.HasLock;
			}
		}
		#endregion HasLock

		#region HasWorkbookSet
		internal bool HasWorkbookSet
		{
			get
			{
				return _workbookSet != null;
			}
		}
		#endregion

		#region InflateSelection
		/// <summary>
		/// Gets or sets a value that controls the extent to which the selection is painted (outlined).
		/// </summary>
		internal bool InflateSelection
		{
			get
			{
				return _inflateSelection;
			}
			// Requires the UI thread and a view that is not disposed. A state change is raised
			// only when the value actually changes. Assigning the current value does nothing.
			set
			{
				CheckDisposedAndUIThread();
				if (_inflateSelection != value)
				{
					_inflateSelection = value;
					// The Safe variant does nothing if _uiManager has already been cleared.
					InvokeUIStateChangeSafe(GraphicsUpdateManagerJobType.챽);
				}
			}
		}
		#endregion

		#region IsActiveView
		/// <summary>
		/// Gets a value indicating if this view is the active view
		/// of the _uiManager.
		/// </summary>
		internal bool IsActiveView
		{
			get
			{
				Debug.Assert(_uiManager != null);
				// Reference comparison: true only when the UI manager's active view is this exact
				// instance.
				return _uiManager.ActiveWorkbookView == this; //PERF: Very inline
			}
		}
		#endregion

		#region IsAsyncAndInvokeRequired

		internal bool IsAsyncAndInvokeRequired
		{
			get
			{
				// Constant false; no path through this property ever requires an invoke.
				return false;
			}
		}
		#endregion

		#region IsDisposedView
		/// <summary>
		/// Gets a value indicating whether this <see cref="T:SpreadsheetGear.Windows.Controls.WorkbookView"/> has been disposed.
		/// </summary>
		internal bool IsDisposedView
		{
			get
			{
				return _disposed;
			}
		}
		#endregion

		#region IsDisposing
		/// <summary>
		/// Gets a value indicating whether this <see cref="T:SpreadsheetGear.Windows.Controls.WorkbookView"/> is disposing.
		/// </summary>
		internal bool IsDisposing
		{
			get
			{
				return _disposing;
			}
		}
		#endregion

		#region IsEditingInternal

		internal bool IsEditingInternal
		{
			get
			{
				return EditManager.IsEditing;
			}
		}
		#endregion

		#region IsEditingVerified
		internal bool IsEditingVerified
		{
			get
			{
				return IsEditingInternal;
			}
		}
		#endregion

		#region IsRefreshLayoutInvalid
		/// <summary>
		/// Returns false once disposed. Otherwise it returns true if layoutDetail.식() is true, or
		/// if TabBar.줺() and layoutDetail.쎒() are both true, or if layoutDetail.쑇() is true.
		/// Failing all of those, it returns ActiveSheetPainter.쥄(). For example, with 식 false, 줺
		/// true, 쎒 false and 쑇 false, the result is whatever the painter's 쥄() returns.
		/// </summary>
		internal bool IsRefreshLayoutInvalid
		{
			get
			{
				if (!IsDisposedView)
				{
					var sheetPanel = this.SheetPanel;
					var layoutDetail = sheetPanel.LayoutDetail;
					if (!layoutDetail.식())
					{
						if (!TabBar.줺() || !layoutDetail.쎒())
						{
							if (!layoutDetail.쑇())
							{
								return sheetPanel.ActiveSheetPainter.쥄();
							}
						}
					}
					return true;
				}
				return false;
			}
		}
		#endregion IsRefreshLayoutInvalid

		#region IsSubClassed
		/// <summary>
		/// Gets a value indicating if this type is subclassed (overrides virtual methods).
		/// </summary>
		internal bool IsSubClassed
		{
			get
			{
				return _subClassed;
			}
		}
		#endregion

		#region IsTabsCustom
		internal bool IsTabsCustom
		{
			get
			{
				return this.TabsInternal.IsCustom;
			}
		}
		#endregion

		#region IsTrial
		/// <summary>
		/// Gets a value indicating if this is a trial version.
		/// </summary>
		internal bool IsTrial
		{
			get
			{
				return _uiManager.쑇();//PERF: Very inline
			}
		}
		#endregion

		#region IsUpdateInvalidated

		/// <summary>
		/// Gets a value indicating whether any visual update is required.
		/// </summary>
		/// <value>
		/// 	<see langword="true"/> if any update if required; otherwise, <see langword="false"/>.
		/// </value>
		internal bool IsUpdateFlagsInvalid
		{
			get
			{
				// Any non-zero combination of flags counts as invalid. Only UpdateFlags.None,
				// which Init assigns, means no update is pending.
				return _updateFlags != UpdateFlags.None;
			}
		}
		#endregion

		#region KeyHandler
		/// <summary>
		/// Returns the KeyHandler instance responsible for this view,
		/// and its sheet.
		/// </summary>
		internal KeyHandler KeyHandler
		{
			get
			{
				Debug.Assert(_keyHandler != null);
				return _keyHandler;
			}
		}
		#endregion

		#region MouseHandler

		internal MouseHandler MouseHandler
		{
			get
			{
				Debug.Assert(_mouseHandler != null);
				return _mouseHandler;
			}
		}
		#endregion

		#region LayoutDetail
		internal LayoutDetail LayoutDetail
		{
			get
			{
				return SheetPanel.LayoutDetail;
			}
		}
		#endregion

		#region OwnerElementHost

		/// <summary>
		/// Plain storage. DisposeShared resets it to null.
		/// </summary>
		internal object OwnerElementHost { get; set; }

		#endregion OwnerElementHost

		#region RangeSelectionInternal
		/// <summary>
		/// PERF: inline
		/// </summary>
		internal IRange RangeSelectionInternal
		{
			get
			{
				IWorksheetWindowInfo wsWindowInfo = this.ActiveWorksheetWindowInfoInternal;
				return (wsWindowInfo != null) ? wsWindowInfo.RangeSelection : null;
			}
		}
		#endregion

		#region RangeSelectionVerified
		internal IRange RangeSelectionVerified
		{
			get
			{
				return RangeSelectionInternal;
			}
		}
		#endregion RangeSelectionVerified

		#region ScrollHandler
		internal ScrollHandler ScrollHandler
		{
			get
			{
				return _scrollHandler;
			}
		}
		#endregion

		#region ShapeSelectionVerified

		internal SpreadsheetGear.Shapes.IShapeRange ShapeSelectionVerified
		{
			get
			{
				return ShapeSelectionInternal;
			}
		}

		// PERF: Inline
		internal SpreadsheetGear.Shapes.IShapeRange ShapeSelectionInternal
		{
			get
			{
				// A worksheet's shape selection takes priority. The chart sheet's selection is
				// used only when no worksheet window info exists, and the result is null when
				// neither exists.
				var wsWindowInfo = ActiveWorksheetWindowInfoInternal;
				if (wsWindowInfo != null)
				{
					return wsWindowInfo.ShapeSelection;
				}

				var csWindowInfo = this.ActiveChartSheetWindowInfoInternal;
				return (csWindowInfo != null) ? csWindowInfo.ShapeSelection : null;
			}
		}
		#endregion ShapeSelectionVerified

		#region SheetPanel
		internal SheetPanel SheetPanel
		{
			get
			{
				return _sheetPanel;
			}
		}
		#endregion SheetPanel

		#region SheetPanelImpl
		/// <summary>
		/// PERF:  Narrow perf for inlined SheetPanel
		/// </summary>
		internal SheetPanelImpl SheetPanelImpl
		{
			get
			{
				// Direct cast, which throws InvalidCastException if SheetPanel is not a
				// SheetPanelImpl. Init assigns a SheetPanelImpl.
				return (SheetPanelImpl)SheetPanel;
			}
		}
		#endregion

		#region TabBar
		internal TabBar TabBar
		{
			get
			{
				return _tabBar;
			}
		}
		#endregion

		#region TabBarImpl
		internal TabBarImpl TabBarImpl //PERF: EXTERNAL USE
		{
			get
			{
				// Direct cast of the TabBarImpl created in Init.
				return (TabBarImpl)TabBar;
			}
		}
		#endregion

		#region TabRatio
		/// <summary>
		/// Gets the ratio of the active workbook
		/// </summary>
		internal double TabRatio
		{
			get
			{
				var activeWorkbookWindowInfo = ActiveWorkbookWindowInfoInternal;
				// Returns 0 when no tab is active.
				return (activeWorkbookWindowInfo != null) ? activeWorkbookWindowInfo.TabRatio : 0d;
			}
		}
		#endregion

		#region TabsInternal
		internal VisualTabs TabsInternal
		{
			get
			{
				return _tabs;
			}
		}
		#endregion

		#region ToolTipManager

		internal ToolTipManager ToolTipManager
		{
			get { return _toolTipManager; }
		}
		#endregion ToolTipManager
		#endregion

		#region Internal Methods
		#region Activate
		internal Task ActivateAsync(IUIJob uiJob, bool activateDesignerWindow)
		{
			// The UI manager's activation task is passed to __n1880e23011f5ac4bc8499c37.삾 together
			// with the job, and the resulting task is returned.
			return __n1880e23011f5ac4bc8499c37.삾(uiJob, ActiveUIManagerInternal.ActivateAsync(uiJob, this, activateDesignerWindow));
		}
		#endregion

		#region CheckLayoutActive

		internal void CheckLayoutActive()
		{
			// The null func means only the locked layout check runs. The int result is discarded.
			WithUIJobLockAndCheckLayoutActive<int>(null);
		}
		#endregion CheckLayoutActive

		#region CheckFireCachedState

		private void FireCachedStateChanges(IUIJob uiJob)
		{
			// Attaches the task to the job as its drawing task without awaiting it here.
			UIJobExtensions.SetCurrentDrawingTask(uiJob, CheckFireCachedStateChangesAsync(uiJob));
		}
		#endregion CheckFireCachedState

		#region DisposeShared 
		/// <summary>
		/// Releases unmanaged and - optionally - managed resources.
		/// </summary>
		internal async Task DisposeShared()
		{
			// _disposing is set before the first await, so a second call made while this one is
			// suspended returns immediately. A job is requested only when a workbook set exists;
			// otherwise uiJob stays null and is passed as null to the UI manager.
			if (!IsDisposedView && !_disposing)
			{
				_disposing = true;
				UIJob uiJob = null;
				if (_workbookSet != null)
				{
					uiJob = await GetUIJobAsync(IUIJob.JobType.콑, true, false, IUIJob.CheckFireStateChangedMode.None);
				}
				// Captured in a local so the finally block can still pass it to uiJob.뽔 after
				// _uiManager has been set to null.
				var uiManager = _uiManager;
				try
				{
					if (uiManager != null)
					{
						// Detaching from the UI manager is awaited before any local helper is
						// disposed. Each helper below is disposed only if present and then set to
						// null.
						await uiManager.뽔(uiJob /*may be null*/, this);
						_uiManager = null;
					}

					if (_tabs != null)
					{
						_tabs.Dispose();
						_tabs = null;
					}

					if (_sheetPanel != null)
					{
						_sheetPanel.Dispose();
						_sheetPanel = null;
					}

					if (_toolTipManager != null)
					{
						_toolTipManager.Dispose();
						_toolTipManager = null;
					}

					if (_keyHandler != null)
					{
						_keyHandler.Dispose();
						_keyHandler = null;
					}

					if (_mouseHandler != null)
					{
						_mouseHandler.Dispose();
						_mouseHandler = null;
					}

					if (_scrollHandler != null)
					{
						_scrollHandler.Dispose();
						_scrollHandler = null;
					}
					if (_contextMenuManager != null)
					{
						_contextMenuManager.Dispose();
						_contextMenuManager = null;
					}
					// The tab bar and the workbook references are only dropped, not disposed.
					_tabBar = null;
					_workbook = null;
					_workbookSet = null;
					_workbookViewDesign = null;
					OwnerElementHost = null;
				}
				finally
				{
					// Runs even if a disposal step throws. The view is then always marked disposed
					// and no longer disposing, so every later WithUIJobAndLockAsync call becomes a
					// no-op, and accessors that go through TabsInternal or SheetPanel then
					// dereference null.
					_uiJob = null;
					_disposing = false;
					_disposed = true;
					// The lock is exited only if a job was actually acquired at the start.
					if (uiJob != null)
					{
						uiJob.뽔(uiManager);
						((IUIJob)uiJob).ExitUILock(true);
					}
				}
			}
		}
		#endregion DisposeShared

		#region Execute
		internal bool Execute(SpreadsheetGear.Commands.Command command)
		{
			// Brings layout up to date through CheckActiveCommandManager before the command runs.
			return CheckActiveCommandManager.Execute(command);
		}
		#endregion Execute

		#region FireActiveTabChanged
		internal async Task FireActiveTabChangedAsync(IUIJob uiJob, ISheet sheet, int activeTabIndex)
		{
			// Skipped while a cell is being edited, when neither an override nor a handler could
			// receive the event, or when the sheet is already disposed.
			if (!IsEditingInternal && (IsSubClassed || ActiveTabChanged != null) && !sheet.IsDisposed)
			{
				using (var e = new ActiveTabChangedEventArgs(uiJob, this, sheet, activeTabIndex))
				{
					try
					{
						try
						{
							// The handler runs synchronously. The finally block then waits for the
							// args' completion even if the handler threw, and only after that is
							// any exception swallowed and the args disposed, so a failing handler
							// never reaches the caller.
							OnActiveTabChanged(e);
						}
						finally
						{
							await e.WaitForCompletionAsync();
						}
					}
					catch (Exception)
					{
					}
				}
			}
		}
		#endregion FireActiveTabChanged

		#region FireCalculate
		internal async Task FireCalculateAsync(IUIJob uiJob)
		{
			// Same raise pattern as FireActiveTabChangedAsync, but not suppressed during editing.
			if (IsSubClassed || Calculate != null)
			{
				using (var e = new CalculateEventArgs(uiJob, this))
				{
					try
					{
						try
						{
							OnCalculate(e);
						}
						finally
						{
							await e.WaitForCompletionAsync();
						}
					}
					catch (Exception)
					{
					}
				}
			}
		}
		#endregion FireCalculate

		#region FireRangeChangedAsync
		internal async Task FireRangeChangedAsync(IUIJob uiJob, IRange range)
		{
			if (IsSubClassed || RangeChanged != null)
			{
				// Not suppressed during editing, and raised only for a range that is not disposed.
				// The try encloses the using block, so an exception from creating the args is
				// swallowed as well.
				if (!range.IsDisposed)
				{
					try
					{
						using (var e = new RangeChangedEventArgs(uiJob, this, range))
						{
							try
							{
								OnRangeChanged(e);
							}
							finally
							{
								await e.WaitForCompletionAsync();
							}
						}
					}
					catch (Exception)
					{
					}
				}
			}
		}
		#endregion FireRangeChangedAsync

		#region FireRangeSelectionChanged
		internal async Task FireRangeSelectionChangedAsync(IUIJob uiJob, IRange range)
		{
			if (!IsEditingInternal && (IsSubClassed || RangeSelectionChanged != null))
			{
				// A null range is allowed through, for example when there is no selection. Only a
				// non-null, disposed range suppresses the event.
				if (range == null || !range.IsDisposed)
				{
					using (var e = new RangeSelectionChangedEventArgs(uiJob, this, range))
					{
						try
						{
							try
							{
								OnRangeSelectionChanged(e);
							}
							finally
							{
								await e.WaitForCompletionAsync();
							}
						}
						catch (Exception)
						{
						}
					}
				}
			}
		}
		#endregion FireRangeSelectionChanged

		#region FireScrollPositionChanged
		internal void FireScrollPositionChanged()
		{
			// Coalesces bursts. The flag is set before BeginInvoke, and any further call made
			// before the posted callback finishes returns without posting another one.
			if (IsSubClassed || ScrollPositionChanged != null)
			{
				if (!_scrollPositionChangedInvoked)
				{
					_scrollPositionChangedInvoked = true;
					if (CanInvoke)
					{
						((IInvokeControl)this).BeginInvoke(new Action(async () =>
						{
							// Runs the handler on the UI thread under a job and lock. If the view
							// has been disposed by then, the handler is skipped.
							await WithUIJobAndLockAsync(IUIJob.JobType.혞, uiJob =>
							{    
								var e = new ScrollPositionChangedEventArgs();
								OnScrollPositionChanged(e);
							});
							// Cleared after the posted work has finished, which allows the next
							// scroll change to post again.
							_scrollPositionChangedInvoked = false;
						}), null);
					}
				}
			}
		}
		#endregion FireScrollPositionChanged

		#region FireShapeSelectionChanged
		internal async Task FireShapeSelectionChangedAsync(IUIJob uiJob, SpreadsheetGear.Shapes.IShapeRange shapeRange)
		{
			if (!IsEditingInternal && (IsSubClassed || ShapeSelectionChanged != null))
			{
				// A null shape range passes through. Only a disposed, non-null range suppresses
				// the event.
				if (shapeRange == null || !shapeRange.IsDisposed)
				{
					using (var e = new ShapeSelectionChangedEventArgs(uiJob, this, shapeRange))
					{
						try
						{
							try
							{
								OnShapeSelectionChanged(e);
							}
							finally
							{
								await e.WaitForCompletionAsync();
							}
						}
						catch (Exception)
						{
						}
					}
				}
			}
		}
		#endregion FireShapeSelectionChanged

		#region FireShowErrorAsync

		/// <summary>
		/// Returns the args after OnShowError so the caller can read what the handler set. The
		/// finally block waits for completion before the return takes effect. The result is null
		/// when nothing is subscribed or when the handler or the wait throws.
		/// </summary>
		internal async Task<ShowErrorEventArgs> FireShowErrorAsync(IUIJob uiJob, string caption, string message)
		{
			if (IsSubClassed || ShowError != null)
			{
				using (var e = new ShowErrorEventArgs(uiJob, this))
				{
					e.Caption = caption;
					e.Message = message;
					try
					{
						try
						{
							OnShowError(e);
							return e;
						}
						finally
						{
							await e.WaitForCompletionAsync();
						}
					}
					catch (Exception)
					{
					}
				}
			}

			return null;
		}
		#endregion FireShowError

		#region FireUIStateChange
		internal void FireUIStateChangeSync(UpdateCause cause)
		{
			// No null guard on the UI manager here, unlike InvokeUIStateChangeSafe. This overload
			// takes an UpdateCause rather than a GraphicsUpdateManagerJobType.
			ActiveUIManagerInternal.FireUIStateChange(this, cause);
		}

		internal Task FireUIStateChangeAsync(IUIJob uiJob, GraphicsUpdateManagerJobType cause)
		{
			// Passes the UI manager's state-change task and the job to
			// __n1880e23011f5ac4bc8499c37.삾, the same way ActivateAsync does.
			return __n1880e23011f5ac4bc8499c37.삾(uiJob, ActiveUIManagerInternal.FireUIStateChangeAsync(uiJob, this, cause));
		}
		#endregion FireUIStateChange

		#region InvokeUIStateChangeSafe
		internal void InvokeUIStateChangeSafe(GraphicsUpdateManagerJobType cause)
		{
			// A local copy is used so DisposeShared clearing _uiManager between the test and the
			// call cannot cause a null dereference. After disposal the call quietly does nothing.
			var uiManager = _uiManager;
			if (uiManager != null)
			{
				uiManager.FireUIStateChange(this, cause);
			}
		}
		#endregion InvokeUIStateChangeSafe

		#endregion
	}
}
