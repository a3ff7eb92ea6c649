using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace SpreadsheetGear.Windows.Controls
{
	/// <summary>
	/// The WorkbookView typically represents a window viewing a workbook
	/// with ability to view multiple worksheets.
	/// </summary>
	public partial class WorkbookView : System.Windows.Controls.Control, 皐, 팠, 턁, 쾗, IDisposable
	{
		#region Internal Methods
		#region WithUIJobAndLockAsync
		/// <summary>
		/// Runs the action synchronously under a UI job, so the returned task is always already
		/// completed. It is also completed, without running the action, when the view is disposed.
		/// </summary>
		internal Task WithUIJobAndLockAsync(ꠉ.뽔 type, global::System.Action<ꠉ> action)
		{
			// Disposal is checked three times: before getting the job, after getting it and after
			// the state change. Disposal can complete in between, and the action then never runs
			// on a torn-down view.
			if (!IsDisposedView)
			{
				鲾 uiJob = GetUIJob(type, ꠉ.쀉.폕);
				try
				{
					if (!IsDisposedView)
					{
						uiJob.뽔(ꠉ.쀉.콑);
						try
						{
							if (!IsDisposedView)
							{
								action(uiJob);
							}
						}
						finally
						{
							// This finally always pairs with the state change above, and the outer
							// finally always releases the job, even when the action throws.
							uiJob.뽔(true);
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
		/// The delegate's task is handed to the helper together with the job before the job is
		/// finished and released here. The caller gets the same task, which may still be pending.
		/// </summary>
		internal Task WithUIJobAndLockAsync(ꠉ.뽔 type, global::System.Func<ꠉ, Task> funcAsync)
		{
			if (!IsDisposedView)
			{
				鲾 uiJob = GetUIJob(type, ꠉ.쀉.폕);
				try
				{
					if (!IsDisposedView)
					{
						uiJob.뽔(ꠉ.쀉.콑);
						try
						{
							if (!IsDisposedView)
							{
								Task ret = funcAsync(uiJob);
								__n52fdc786a80b93fe172d2435.뽔(uiJob, ret);
								return ret;
							}
						}
						finally
						{
							uiJob.뽔(true);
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
		/// Same steps as the Task overload; a disposed view yields a completed task holding
		/// default(TResult).
		/// </summary>
		private Task<TResult> WithUIJobAndLockAsync<TResult>(ꠉ.뽔 type, global::System.Func<ꠉ, Task<TResult>> funcAsync)
		{
			if (!IsDisposedView)
			{
				鲾 uiJob = GetUIJob(type, ꠉ.쀉.폕);
				try
				{
					if (!IsDisposedView)
					{
						uiJob.뽔(ꠉ.쀉.콑);
						try
						{
							if (!IsDisposedView)
							{
								Task<TResult> ret = funcAsync(uiJob);
								__n52fdc786a80b93fe172d2435.뽔<TResult>(uiJob, ret);
								return ret;
							}
						}
						finally
						{
							uiJob.뽔(true);
						}
					}
				}
				finally
				{
					ReleaseUIJob(uiJob);
				}
			}
			// For reference types this completes with null, so callers must accept a null result
			// after disposal.
			return Task.FromResult<TResult>(default(TResult));
		}

		private TResult InvokeWithUIJobAndLock<TResult>(ꠉ.뽔 type, global::System.Func<ꠉ, TResult> func)
		{
			return WithUIJobAndLock<TResult>(type, func);
		}
		#endregion WithUIJobAndLockAsync

		#region ReleaseUIJobAndLockAsync
		/// <summary>
		/// Waits on the job before releasing it, so the release never happens while work under that
		/// job is still pending.
		/// </summary>
		internal async Task ReleaseUIJobAndLockAsync(鲾 uiJob)
		{
			await uiJob.烨();
			ReleaseUIJob(uiJob);
		}
		#endregion ReleaseUIJobAndLockAsync

		#region With/WithAsync using types:  Action, Task, TStruct/TA/TB
		private void ReleaseJob(鲾 uiJob)
		{
			this.ReleaseUIJob(uiJob);
		}

		private Task WithLockAsync(ꠉ.뽔 type, global::System.Action action)
		{
			return WithUIJobAndLockAsync(type, action);
		}

		private Task WithLockAsync(ꠉ.뽔 type, global::System.Action<ꠉ> action)
		{
			return WithUIJobAndLockAsync(type, action);
		}

		private Task WithLockAsync(ꠉ.뽔 type, global::System.Func<ꠉ, Task> funcAsync)
		{
			return WithUIJobAndLockAsync(type, funcAsync);
		}

		private Task<TResult> WithLockAsync<TResult>(ꠉ.뽔 type, global::System.Func<ꠉ, Task<TResult>> funcAsync)
		{
			return WithUIJobAndLockAsync<TResult>(type, funcAsync);
		}

		private Task WithJobAsync(ꠉ.뽔 type, global::System.Func<ꠉ, Task> funcAsync)
		{
			return WithUIJobAsync(type, funcAsync);
		}

		private Task WithJobAsync(ꠉ.뽔 type, global::System.Action<ꠉ> action)
		{
			return WithUIJobAsync(type, action);
		}

		private Task<TResult> WithJobAsync<TResult>(ꠉ.뽔 type, global::System.Func<ꠉ, Task<TResult>> action)
		{
			return WithUIJobAsync<TResult>(type, action);
		}

		#endregion With/WithAsync using types:  Action, Task, TStruct/TA/TB

		#region Init
		internal void Init()
		{
			꼖.뽔(typeof(WorkbookView), 쑑.입);

			Factory.CheckFramework();

			꼖.__n4d2a3d97c90ab08a8b425052 = true;
			// True for any derived type. The Fire* methods then raise events even with no handlers
			// attached, so overrides of the On* methods still run.
			_subClassed = !GetType().Equals(typeof(WorkbookView));

			_keyHandler = new 簸(this);

			꼖.__n7d618b7ae7e90befb4976b4e();

			_uiJob = new 鲾(this);
			// The completed task is cached once so a task wrapping _uiJob can be reused without
			// allocating a new one each time.
			_completedUIJobTask = Task.FromResult(_uiJob);

			_mouseHandler = new 热(this);
			_scrollHandler = new 鑂(this);
			_commandManagerDelegate = new 堮();
			_dialogManagerDelegate = new 嬂(this);
			_editManagerDelegate = new 彀(this);
			_toolTipManager = new 稞(this);
			_contextMenuManager = new 妘(this);
			// The explorer and designer allow flags start as true; the component, event and update
			// flags start cleared to zero.
			_allowRangeExplorer = _allowChartExplorer = _allowShapeExplorer = _allowWorkbookDesigner = _allowWorkbookExplorer = true;
			_tabs = new ᾏ(this);
			_tabBar = new 碴(this);
			_sheetPanel = new 矿(this);
			_componentFlags = (叫)0;
			_eventFlags = (咠)0;
			_updateFlags = (啕)0;

			_createDefaultWorkbook = _backgroundCalculation = _allowEditCommands = true;
			_displayReferenceSupported = true;
			// Empty strings make HasDisplayReference and HasDisplayReferenceName false until a
			// value is set.
			_displayReference = _displayReferenceName = "";
		}
		#endregion

		#region ActiveCellVerified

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
				// Null when there is no active tab; the tab decides whether it holds a chart
				// sheet.
				var activeTab = this.ActiveTabInternal;
				return (activeTab != null) ? activeTab.픿() : null;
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
				Debug.Assert(_uiManager != null);
				// Assumes the UI manager is set, which is true only between setup and disposal;
				// after disposal this dereferences null.
				return _uiManager.ᵰ();
			}
		}
		#endregion ActiveCommandManagerVerified

		#region ActiveKeyHandlerVerified
		internal 簸 ActiveKeyHandlerVerified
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
				return (activeSheet != null) ? activeSheet.줺() : null;
			}
		}
		#endregion ActiveSheetVerified

		#region ActiveSheetPainterVerified
		internal 霖 ActiveSheetPainterVerified
		{
			get
			{
				return ActiveSheetPainterInternal;
			}
		}

		internal 霖 ActiveSheetPainterInternal
		{
			get
			{
				return SheetPanel.쪤();
			}
		}
		#endregion ActiveSheetPainterVerified

		#region ActiveTabIndexInternal
		internal int ActiveTabIndexInternal
		{
			get
			{
				return TabsInternal.얱();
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
		internal Task SetActiveTabIndexInternalAsync(ꠉ uiJob, int activeTabIndex)
		{
			return TabsInternal.뽔(uiJob, activeTabIndex);
		}
		#endregion SetActiveTabIndexInternalAsync

		#region ActiveTabInternal
		internal Ớ ActiveTabInternal
		{
			get
			{
				return this.TabsInternal.왦();
			}
		}
		#endregion

		#region ActiveUIManagerInternal
		internal 鵳 ActiveUIManagerInternal
		{
			get
			{
				Debug.Assert(_uiManager != null);
				return _uiManager;
			}
		}
		#endregion

		#region ActiveWorkbookVerified
		internal 坪 ActiveWorkbookVerified
		{
			get
			{
				return ActiveWorkbookInternal;
			}
		}

		internal 坪 ActiveWorkbookInternal
		{
			get
			{
				return _workbook;
			}
		}
		#endregion ActiveWorkbookVerified

		#region ActiveWorkbookSetRaw
		internal 꼖 ActiveWorkbookSetRaw
		{
			get
			{
				return _workbookSet;
			}
		}

		private 꼖 GetActiveWorkbookSet()
		{
			return _workbookSet;
		}
		#endregion

		#region ActiveWorkbookSetInternal
		internal 꼖 ActiveWorkbookSetInternal //PERF: Inline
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
				return (IWorkbookWindowInfo)((activeTab != null) ? activeTab.쑇() : null);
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
				return (activeSheet != null) ? activeSheet.윛() : null;
			}
		}
		#endregion ActiveWorksheetVerified

		#region ActiveChartSheetPainterVerified
		internal __naa8d50810671acab10ea52d6 ActiveChartSheetPainterVerified
		{
			get
			{
				return this.ActiveChartSheetPainterInternal;
			}
		}

		internal __naa8d50810671acab10ea52d6 ActiveChartSheetPainterInternal
		{
			get
			{
				return SheetPanel.종();
			}
		}
		#endregion ActiveChartSheetPainterVerified

		#region ActiveWorksheetPainterVerified
		internal 鸨 ActiveWorksheetPainterVerified
		{
			get
			{
				return this.ActiveWorksheetPainterInternal;
			}
		}

		internal 鸨 ActiveWorksheetPainterInternal
		{
			get
			{
				return SheetPanel.쟐();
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
				return (activeTab != null) ? activeTab.얱() : null;
			}
		}
		#endregion

		#region ActiveChartSheetWindowInfoInternal
		internal IChartSheetWindowInfo ActiveChartSheetWindowInfoInternal
		{
			get
			{
				var activeTab = this.ActiveTabInternal;
				return (activeTab != null) ? activeTab.폕() : null;
			}
		}
		#endregion

		#region CheckActiveCell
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
				return ActiveUIManagerInternal.ᵰ();
			}
		}
		#endregion CheckActiveCommandManager

		#region CheckActiveKeyHandler
		internal 簸 CheckActiveKeyHandler
		{
			get
			{
				CheckLayoutActive();
				return KeyHandler;
			}
		}
		#endregion CheckActiveKeyHandler

		/// <summary>
		/// Throws if disposed or off the UI thread, then runs the layout check under a fresh job. A
		/// null func returns default(T), which lets CheckLayoutActive reuse this method with no
		/// result.
		/// </summary>
		private T WithUIJobLockAndCheckLayoutActive<T>(global::System.Func<T> func)
		{
			CheckDisposedAndUIThread();

			鲾 uiJob = this.GetUIJob(ꠉ.뽔.혞, ꠉ.쀉.콑);
			uiJob.뽔(ꠉ.쀉.쉁);
			try
			{
				__n52fdc786a80b93fe172d2435.뽔(uiJob, this.CheckLayoutActiveAsync(uiJob));
				return func == null ? default(T) : func();
			}
			finally
			{
				// The state change and the release both sit in finally, so the job is returned
				// even when the layout check or func throws.
				uiJob.뽔(true);
				this.ReleaseUIJob(uiJob);
			}
		}

		#region ActiveMouseHandlerVerified
		internal 轏 ActiveMouseHandlerVerified
		{
			get
			{
				return MouseHandler;
			}
		}
		#endregion ActiveMouseHandlerVerified

		#region CheckActiveMouseHandler
		internal 轏 CheckActiveMouseHandler(ꠉ uiJob)
		{
			__n52fdc786a80b93fe172d2435.뽔(uiJob, CheckLayoutActiveAsync(uiJob));
			return this.ActiveMouseHandlerVerified;
		}
		#endregion CheckActiveMouseHandler

		#region CheckActiveMouseHandlerWithLock
		internal 轏 CheckActiveMouseHandlerWithLock(ꠉ uiJob)
		{
			CheckLayoutActiveWithLock(uiJob);
			return this.MouseHandler;
		}

		private 轏 GetMouseHandlerWithLock(ꠉ uiJob)
		{
			return CheckActiveMouseHandlerWithLock(uiJob);
		}
		#endregion CheckActiveMouseHandlerWithLock

		#region CheckActiveMouseHandlerWithLockAsync
		/// <summary>
		/// Waits for the layout check under the caller's job before handing out the mouse handler.
		/// </summary>
		internal async Task<轏> CheckActiveMouseHandlerWithLockAsync(ꠉ uiJob)
		{
			await this.CheckLayoutActiveWithLockAsync(uiJob);
			return this.MouseHandler;
		}
		#endregion CheckActiveMouseHandlerWithLockAsync

		#region CheckActiveMouseHandlerAsync
		internal async Task<轏> CheckActiveMouseHandlerAsync(ꠉ uiJob)
		{
			await this.CheckLayoutActiveAsync(uiJob);
			return this.ActiveMouseHandlerVerified;
		}
		#endregion CheckActiveMouseHandlerAsync

		#region CheckActiveScrollHandler
		internal 鑂 CheckActiveScrollHandler
		{
			get
			{
				CheckLayoutActive();
				return ScrollHandler;
			}
		}
		#endregion CheckActiveScrollHandler

		#region ActiveScrollHandlerVerified
		internal 鑂 ActiveScrollHandlerVerified
		{
			get
			{
				return this.ScrollHandler;
			}
		}
		#endregion ActiveScrollHandlerVerified

		#region CheckActiveSheetPainter
		internal 霖 CheckActiveSheetPainter
		{
			get
			{
				CheckLayoutActive();
				return SheetPanel.쪤();
			}
		}
		#endregion CheckActiveSheetPainter

		#region CheckActiveTab
		internal Ớ CheckActiveTab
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
		/// The layout check completes before the tab index changes, both under the same job.
		/// </summary>
		internal async Task SetCheckActiveTabIndexAsync(ꠉ uiJob, int activeTabIndex)
		{
			await CheckLayoutActiveWithLockAsync(uiJob);
			await SetActiveTabIndexInternalAsync(uiJob, activeTabIndex);
		}
		#endregion SetCheckActiveTabIndexAsync

		#region WorkbookSetImplNoLock
		internal 꼖 WorkbookSetImplNoLock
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
		internal 鸨 CheckActiveWorksheetPainter
		{
			get
			{
				CheckLayoutActive();
				return SheetPanel.쟐();
			}
		}
		#endregion CheckActiveWorksheetPainter

		#region CommandManagerDelegate
		internal 檋 CommandManagerDelegate
		{
			get
			{
				return _commandManagerDelegate;
			}
		}
		#endregion

		#region ContextMenuManager
		internal 壞 ContextMenuManager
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
		internal 浟 DialogManagerDelegate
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
				// False when the scroll handler check fails or there is no active workbook window
				// info; the bar is shown only when both agree.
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
				var wii = this.ActiveWorkbookWindowInfoInternal;
				return (wii != null) ? wii.DisplayWorkbookTabs : false;
			}
		}
		#endregion DisplayWorkbookTabs

		#region EditManager
		/// <summary>
		/// Gets the edit manager responsible for in-place cell editing.
		/// </summary>
		internal 巑 EditManager
		{
			get
			{
				return ActiveUIManagerInternal.톶(); //PERF: very inline
			}
		}
		#endregion

		#region EditManagerDelegate

		internal 渔 EditManagerDelegate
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
				// Null or empty counts as no reference, and design mode always reports none.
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
				꼖 workbookSet = _workbookSet;
				// False when there is no workbook set, including after disposal.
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
			set
			{
				CheckDisposedAndUIThread();
				// The UI state change is sent only on a real change, so setting the same value
				// twice raises nothing.
				if (_inflateSelection != value)
				{
					_inflateSelection = value;
					InvokeUIStateChangeSafe(__n5664d0b72c7398f54236f868.챽);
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
				return _uiManager.뽔() == this; //PERF: Very inline
			}
		}
		#endregion

		#region IsAsyncAndInvokeRequired

		internal bool IsAsyncAndInvokeRequired
		{
			get
			{
				// Always false in this view, so callers never need to marshal work to another
				// thread for async calls.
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
				// Reached through the UI manager, so this throws once the view is disposed.
				return ((츭)EditManager).__ne91429402ea43d4e92e6295b();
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
		/// Returns false once disposed. Otherwise any flagged layout condition makes it true, and
		/// only when none is flagged does the active sheet painter decide.
		/// </summary>
		internal bool IsRefreshLayoutInvalid
		{
			get
			{
				if (!IsDisposedView)
				{
					var sheetPainterPresenter = this.SheetPanel;
					var layoutDetail = sheetPainterPresenter.쭙();
					if (!layoutDetail.식())
					{
						if (!TabBar.줺() || !layoutDetail.쎒())
						{
							if (!layoutDetail.쑇())
							{
								return sheetPainterPresenter.쪤().쥄();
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
				return this.TabsInternal.쑇();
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
				// No null check, so reading this after disposal throws.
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
				return _updateFlags != (啕)0;
			}
		}
		#endregion

		#region KeyHandler
		/// <summary>
		/// Returns the KeyHandler instance responsible for this view,
		/// and its sheet.
		/// </summary>
		internal 簸 KeyHandler
		{
			get
			{
				Debug.Assert(_keyHandler != null);
				return _keyHandler;
			}
		}
		#endregion

		#region MouseHandler

		internal 轏 MouseHandler
		{
			get
			{
				Debug.Assert(_mouseHandler != null);
				return _mouseHandler;
			}
		}
		#endregion

		#region LayoutDetail
		internal 흞 LayoutDetail
		{
			get
			{
				return SheetPanel.쭙();
			}
		}
		#endregion

		#region OwnerElementHost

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
		internal 鑂 ScrollHandler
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
				var wsWindowInfo = ActiveWorksheetWindowInfoInternal;
				// A worksheet selection wins; the chart sheet selection is used only when there is
				// no worksheet window info, and null when neither exists.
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
		internal 颀 SheetPanel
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
		internal 矿 SheetPanelImpl
		{
			get
			{
				return (矿)SheetPanel;
			}
		}
		#endregion

		#region TabBar
		internal 魔 TabBar
		{
			get
			{
				return _tabBar;
			}
		}
		#endregion

		#region TabBarImpl
		internal 碴 TabBarImpl //PERF: EXTERNAL USE
		{
			get
			{
				return (碴)TabBar;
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
				// Returns 0 when there is no active workbook window info, not a ratio.
				return (activeWorkbookWindowInfo != null) ? activeWorkbookWindowInfo.TabRatio : 0d;
			}
		}
		#endregion

		#region TabsInternal
		internal ᾏ TabsInternal
		{
			get
			{
				return _tabs;
			}
		}
		#endregion

		#region ToolTipManager

		internal 玼 ToolTipManager
		{
			get { return _toolTipManager; }
		}
		#endregion ToolTipManager
		#endregion

		#region Internal Methods
		#region Activate
		internal Task ActivateAsync(ꠉ uiJob, bool activateDesignerWindow)
		{
			// The manager's activation result is passed through with the job rather than awaited
			// here.
			return __n1880e23011f5ac4bc8499c37.삾(uiJob, ActiveUIManagerInternal.뽔(uiJob, this, activateDesignerWindow));
		}
		#endregion

		#region CheckLayoutActive

		/// <summary>
		/// The int type argument is only a placeholder, because the null func makes the result
		/// default(int) and it is discarded.
		/// </summary>
		internal void CheckLayoutActive()
		{
			WithUIJobLockAndCheckLayoutActive<int>(null);
		}
		#endregion CheckLayoutActive

		#region CheckFireCachedState

		private void FireCachedStateChanges(ꠉ uiJob)
		{
			// The check runs without being awaited; its task is handed to the job helper with the
			// job.
			__n52fdc786a80b93fe172d2435.뽔(uiJob, CheckFireCachedStateChangesAsync(uiJob));
		}
		#endregion CheckFireCachedState

		#region DisposeShared 
		/// <summary>
		/// Releases unmanaged and - optionally - managed resources.
		/// </summary>
		internal async Task DisposeShared()
		{
			// Runs only once: a second call while disposing or after disposal does nothing,
			// because _disposing and _disposed are both checked before any teardown starts.
			if (!IsDisposedView && !_disposing)
			{
				_disposing = true;
				鲾 uiJob = null;
				// A UI job is taken only when a workbook set exists; otherwise uiJob stays null
				// and the UI manager is handed a null job.
				if (_workbookSet != null)
				{
					uiJob = await GetUIJobAsync(ꠉ.뽔.콑, true, false, ꠉ.쀉.폕);
				}
				var uiManager = _uiManager;
				try
				{
					if (uiManager != null)
					{
						await uiManager.뽔(uiJob /*may be null*/, this);
						// Cleared only after the awaited call returns, so an exception leaves the
						// field set while the view is still marked disposed by the finally block.
						_uiManager = null;
					}

					if (_tabs != null)
					{
						_tabs.셳();
						_tabs = null;
					}

					if (_sheetPanel != null)
					{
						_sheetPanel.䃙();
						_sheetPanel = null;
					}

					if (_toolTipManager != null)
					{
						_toolTipManager.쀉();
						_toolTipManager = null;
					}

					if (_keyHandler != null)
					{
						_keyHandler.뽔();
						_keyHandler = null;
					}

					if (_mouseHandler != null)
					{
						_mouseHandler.뽣();
						_mouseHandler = null;
					}

					if (_scrollHandler != null)
					{
						_scrollHandler.뽔();
						_scrollHandler = null;
					}
					if (_contextMenuManager != null)
					{
						_contextMenuManager.ꗯ();
						_contextMenuManager = null;
					}
					_tabBar = null;
					_workbook = null;
					_workbookSet = null;
					_workbookViewDesign = null;
					OwnerElementHost = null;
				}
				finally
				{
					// These flags are set in finally so the view counts as disposed even if a
					// helper throws during teardown; after this, every WithUIJobAndLockAsync
					// overload returns without running its delegate.
					_uiJob = null;
					_disposing = false;
					_disposed = true;
					// The job is handed the UI manager captured before teardown, because
					// _uiManager has already been cleared to null by this point.
					if (uiJob != null)
					{
						uiJob.뽔(uiManager);
						uiJob.뽔(true);
					}
				}
			}
		}
		#endregion DisposeShared

		#region Execute
		internal bool Execute(SpreadsheetGear.Commands.Command command)
		{
			// The layout check runs first, so this throws if the view is disposed or called off
			// the UI thread.
			return CheckActiveCommandManager.Execute(command);
		}
		#endregion Execute

		#region FireActiveTabChanged
		internal async Task FireActiveTabChangedAsync(ꠉ uiJob, ISheet sheet, int activeTabIndex)
		{
			// Not raised while a cell is being edited, or when the sheet is already disposed. A
			// null sheet would throw here, so the caller must pass one.
			if (!IsEditingInternal && (IsSubClassed || ActiveTabChanged != null) && !sheet.IsDisposed)
			{
				using (var e = new ActiveTabChangedEventArgs(uiJob, this, sheet, activeTabIndex))
				{
					try
					{
						try
						{
							OnActiveTabChanged(e);
						}
						finally
						{
							// Waiting in finally makes the handler's deferred work finish before
							// the args are disposed. Exceptions from the handler or the wait are
							// swallowed so a host handler cannot break the caller.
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
		internal async Task FireCalculateAsync(ꠉ uiJob)
		{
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
		internal async Task FireRangeChangedAsync(ꠉ uiJob, IRange range)
		{
			if (IsSubClassed || RangeChanged != null)
			{
				// Unlike the selection events, a null range is not allowed here, since IsDisposed
				// is read on it without a null check.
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
		internal async Task FireRangeSelectionChangedAsync(ꠉ uiJob, IRange range)
		{
			if (!IsEditingInternal && (IsSubClassed || RangeSelectionChanged != null))
			{
				// A null range is still raised, so handlers can see a cleared selection; only a
				// disposed range is skipped.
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
			if (IsSubClassed || ScrollPositionChanged != null)
			{
				// Coalesces bursts: while one posted notification is pending, further calls are
				// dropped. The flag is cleared only after the handler runs.
				if (!_scrollPositionChangedInvoked)
				{
					_scrollPositionChangedInvoked = true;
					// When CanInvoke is false, the flag stays set and later scroll notifications
					// are suppressed.
					if (CanInvoke)
					{
						((턁)this).BeginInvoke(new Action(async () =>
						{
							await WithUIJobAndLockAsync(ꠉ.뽔.혞, uiJob =>
							{    
								var e = new ScrollPositionChangedEventArgs();
								OnScrollPositionChanged(e);
							});
							// This line also runs when the view was disposed and the handler was
							// skipped, so the flag does not stay stuck.
							_scrollPositionChangedInvoked = false;
						}), null);
					}
				}
			}
		}
		#endregion FireScrollPositionChanged

		#region FireShapeSelectionChanged
		internal async Task FireShapeSelectionChangedAsync(ꠉ uiJob, SpreadsheetGear.Shapes.IShapeRange shapeRange)
		{
			if (!IsEditingInternal && (IsSubClassed || ShapeSelectionChanged != null))
			{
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

		internal async Task<ShowErrorEventArgs> FireShowErrorAsync(ꠉ uiJob, string caption, string message)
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
							// The args are returned to the caller only after the finally wait and
							// the using disposal have run, so callers read Caption, Message and
							// any handler results from disposed args.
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

			// Null means no handler ran or the handler threw, so the caller shows nothing.
			return null;
		}
		#endregion FireShowError

		#region FireUIStateChange
		internal void FireUIStateChangeSync(ᰆ cause)
		{
			ActiveUIManagerInternal.뽔(this, cause);
		}

		internal Task FireUIStateChangeAsync(ꠉ uiJob, __n5664d0b72c7398f54236f868 cause)
		{
			return __n1880e23011f5ac4bc8499c37.삾(uiJob, ActiveUIManagerInternal.芕(uiJob, this, cause));
		}
		#endregion FireUIStateChange

		#region InvokeUIStateChangeSafe
		/// <summary>
		/// Does nothing once _uiManager has been cleared by disposal. Reading the field into a
		/// local once makes the null check and the call see the same manager.
		/// </summary>
		internal void InvokeUIStateChangeSafe(__n5664d0b72c7398f54236f868 cause)
		{
			var uiManager = _uiManager;
			if (uiManager != null)
			{
				uiManager.뽔(this, cause);
			}
		}
		#endregion InvokeUIStateChangeSafe

		#endregion
	}
}
