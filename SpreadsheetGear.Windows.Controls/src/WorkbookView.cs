using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SpreadsheetGear.Printing;
using winmm = SpreadsheetGear.Windows.Media;
using Sys = System;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using SysTask = System.Threading.Tasks.Task;

#nullable enable

namespace SpreadsheetGear.Windows.Controls
{
	/// <summary>
	/// Represents a control that can be used to view and interact with a SpreadsheetGear workbook.
	/// </summary>
	[TemplatePart(Name = "VerticalScrollbarsPresenter", Type = typeof(VerticalScrollbarsPresenter))]
	[TemplatePart(Name = "HorizontalScrollbarsPresenter", Type = typeof(HorizontalScrollbarsPresenter))]
	[TemplatePart(Name = "SheetPresenter", Type = typeof(SheetPresenter))]

	[TemplateVisualState(GroupName = "CommonStates", Name = "Normal")]
	[TemplateVisualState(GroupName = "CommonStates", Name = "Disabled")]

    [DefaultEvent("RangeSelectionChanged")]
	[StyleTypedProperty(Property = nameof(RowHeaderStyle), StyleTargetType = typeof(RowHeader))]
	[StyleTypedProperty(Property = nameof(ColumnHeaderStyle), StyleTargetType = typeof(ColumnHeader))]
	[StyleTypedProperty(Property = nameof(SheetTabStyle), StyleTargetType = typeof(SheetTab))]
	[StyleTypedProperty(Property = nameof(SheetTabScrollButtonStyle), StyleTargetType = typeof(SheetTabScrollButton))]
	public partial class WorkbookView : Control, IWorkbookViewImpl, IUIJobOwner, IUIJobRunner, IWorkbookViewHost, IDisposable
	{
		#region Private/Internal Implementation
		private WorkbookViewDesign? _workbookViewDesign;
		internal readonly Dispatcher SafeDispatcher;
		private readonly int _uiThreadId;
		private UIManager? _uiManager;
		private CommandManagerDelegate? _commandManagerDelegate;
        private DialogManagerDelegate _dialogManagerDelegate;
        private EditManagerDelegate? _editManagerDelegate;
		private ToolTipManager? _toolTipManager;
		private ContextMenuManager? _contextMenuManager;
		private bool _allowRangeExplorer;
		private bool _allowChartExplorer;
		private bool _allowShapeExplorer;
		private bool _allowWorkbookDesigner;
		private bool _allowWorkbookExplorer;
		private IVisualTabs? _tabs;
		private TabBar? _tabBar;
		private FormulaBarBase? _formulaBar;
		private SheetPanel? _sheetPanel;
		private KeyHandler? _keyHandler;
		private MouseHandler? _mouseHandler;
		private ScrollHandler? _scrollHandler;
		private WorkbookSetImpl? _workbookSet;
		private WorkbookImpl? _workbook;
		private ComponentFlags _componentFlags;
		private EventFlags _eventFlags;
		private UpdateFlags _updateFlags;
		private int _mouseMoveHandlerWithoutLockCount;
		private bool _allowEditCommands;
		private bool _createDefaultWorkbook;
		private bool _disposed;
		private bool _disposing;
		private bool _backgroundCalculation;
		private bool _displayReferenceSupported;
		private bool _hollowSelection;
		private bool _inflateSelection;
		private bool _subClassed;
		private string _displayReference;
		private string _displayReferenceName;
		private int _focusCount;
		private bool _settingScrollbarValue;
        private IRange? _lastRangeSelection;
        private SpreadsheetGear.Shapes.IShapeRange? _lastShapeSelection;
        private bool _scrollPositionChangedInvoked;
		/// <summary>
		/// Static, so shared by every WorkbookView in the process.
		/// </summary>
		private static bool _checkShowTrialExpiredDialog = true;
		private static bool _checkShowTrial30DayMessage = true;
		private bool _checkShowTrialMessageInvoked;
        /// <summary>
        /// Gets the UI job for this WorkbookView.
        /// </summary>
        internal UIJob? UIJob { get { return _uiJob; } }
		private UIJob? _uiJob;
		/// <summary>
		/// Handed back by GetUIJobAsync for every call on a live view.
		/// </summary>
		private Task<UIJob>? _completedUIJobTask;
		private SheetPresenter? _sheetPresenter;
		private HorizontalScrollbarsPresenter? _horizontalScrollbarsPresenter;
		private VerticalScrollbarsPresenter? _verticalScrollbarsPresenter;
		private EditorPainter? _editorPainter;
		private StyleInfo? _styleInfo;
		private KeyEventArgs? _altKeyDownEvent;
		private bool _mouseCaptured;
		private bool IgnoreWorkbookSetState;
		private long Modified;
		private GraphicsCoreImpl? _graphicsCoreImpl;
		/// <summary>
		/// Matches WPF's device-independent unit, where one unit is 1/96 inch.
		/// </summary>
		internal const int DeviceDpi = 96;

		/// <summary>
		/// Runs once per process, before the first instance is created or any static member is
		/// used.
		/// </summary>
		static WorkbookView()
		{
			UIManager.Initialize();
			winmm.Image.InitImageMetrics();
		}

		/// <summary>
		/// Initializes a new instance of the WorkbookView class which displays the specified workbook.
		/// </summary>
		/// <param name="workbook">The workbook to display.</param>
		public WorkbookView(IWorkbook workbook) : this()
		{
			// The parameterless constructor has already run via this(), so the workbook is
			// assigned to a fully constructed view.
			ActiveWorkbook = workbook;
		}

		WorkbookSetImpl IWorkbookViewImpl.ActiveWorkbookSet
		{
			// Throws InvalidCastException if the set is some other IWorkbookSet implementation;
			// null passes through the cast.
			get { return (WorkbookSetImpl)ActiveWorkbookSet; }
			set { ActiveWorkbookSet = value; }
		}

		UIJob IWorkbookViewImpl.UIJob
		{
			get { return _uiJob!; }
			// Assignment goes through the IUIJobOwner setter rather than writing the field
			// directly.
			set { ((IUIJobOwner)this).UIJob = value; }
		}
		#endregion
        #region Properties
		#region AllowChartExplorer
		/// <summary>
		/// Determines whether the Chart Explorer can be launched from the control.
		/// </summary>
		[DefaultValue(true)]
		[Category("Behavior")]
		[Description("Determines whether the Chart Explorer can be launched from the control.")]
		public bool AllowChartExplorer
		{
			get { return _allowChartExplorer; }
			set { _allowChartExplorer = value; }
		}
		#endregion
		#region AllowEditCommands
		/// <devdoc>
		/// Determines whether various workbook edit commands can be executed with the keyboard.
		/// </devdoc>
		[DefaultValue(true)]
		[Category("Behavior")]
		[Description("Determines whether various workbook edit commands can be executed with the keyboard.")]
		public bool AllowEditCommands
		{
			get { return _allowEditCommands; }
			set { _allowEditCommands = value; }
		}
		#endregion
		#region AllowRangeExplorer
		/// <summary>
		/// Determines whether the Range Explorer can be launched from the control.
		/// </summary>
		[DefaultValue(true)]
		[Category("Behavior")]
		[Description("Determines whether the Range Explorer can be launched from the control.")]
		public bool AllowRangeExplorer
		{
			get { return _allowRangeExplorer; }
			set { _allowRangeExplorer = value; }
		}
		#endregion
		#region AllowShapeExplorer
		/// <summary>
		/// Determines whether the Shape Explorer can be launched from the control.
		/// </summary>
		[DefaultValue(true)]
		[Category("Behavior")]
		[Description("Determines whether the Shape Explorer can be launched from the control.")]
		public bool AllowShapeExplorer
		{
			get { return _allowShapeExplorer; }
			set { _allowShapeExplorer = value; }
		}
		#endregion
		#region AllowWorkbookDesigner
		/// <summary>
		/// Determines whether the Workbook Designer can be launched from the control.
		/// </summary>
		[DefaultValue(true)]
		[Category("Behavior")]
		[Description("Determines whether the Workbook Designer can be launched from the control.")]
		public bool AllowWorkbookDesigner
		{
			get { return _allowWorkbookDesigner; }
			set { _allowWorkbookDesigner = value; }
		}
		#endregion
		#region AllowWorkbookExplorer
		/// <summary>
		/// Determines whether the Workbook Explorer can be launched from the control.
		/// </summary>
		[DefaultValue(true)]
		[Category("Behavior")]
		[Description("Determines whether the Workbook Explorer can be launched from the control.")]
		public bool AllowWorkbookExplorer
		{
			get { return _allowWorkbookExplorer; }
			set { _allowWorkbookExplorer = value; }
		}
		#endregion
		#region BackgroundCalculation
		/// <summary>
		/// Specifies whether background calculation is enabled for the workbook set.
		/// </summary>
		[DefaultValue(true)]
		[Category("Behavior")]
		[Description("Specifies whether background calculation is enabled for the workbook set.")]
		public bool BackgroundCalculation
		{
			// Without a workbook set the value lives in _backgroundCalculation. Once a set exists,
			// the set's own flag is read and written, and the field is left unchanged.
			get { var workbookSet = WorkbookSetImplNoLock; return (workbookSet != null) ? workbookSet.BackgroundCalculation : _backgroundCalculation; }
			set
			{
				var workbookSet = WorkbookSetImplNoLock;
				if (workbookSet != null)
				{
					workbookSet.BackgroundCalculation = value;
				}
				else
				{
					_backgroundCalculation = value;
				}
			}
		}
		#endregion
		#region ColumnHeaderStyle
		/// <summary>
		/// This dependency property is the Style used to render all of the column headers.
		/// </summary>
		public static readonly DependencyProperty ColumnHeaderStyleProperty = DependencyProperty.Register(nameof(ColumnHeaderStyle), typeof(Style), typeof(WorkbookView), new PropertyMetadata(OnColumnHeaderStylePropertyChanged));
		#endregion
		#region DisplayReference
		/// <summary>
		/// Determines which workbook or set of custom tabs to display in the control.
		/// </summary>
		[DefaultValue("")]
		[Category("Display")]
		[Description("Determines which workbook or set of custom tabs to display in the control.")]
		public string DisplayReference
		{
			get
			{
				return _displayReference;
			}
			set
			{
				CheckDisposedAndUIThread();
				// null is stored as an empty string, so after any assignment the getter does not
				// return null.
				if (value == null)
					value = "";
				// Tabs are rebuilt only on a real change. string.Equals compares ordinally and
				// case-sensitively, so changing "Sheet1" to "sheet1" still counts as a change.
				if (!string.Equals(_displayReference, value))
				{
					_displayReference = value;
					InvokeUIStateChangeSafe(UIStateChange.Tabs);
				}
			}
		}
		#endregion
		#region DisplayReferenceName
		/// <summary>
		/// Determines which name or names to display on custom tabs created with the DisplayReference property.
		/// </summary>
		[DefaultValue("")]
		[Category("Display")]
		[Description("Determines which name or names to display on custom tabs created with the DisplayReference property.")]
		public string DisplayReferenceName
		{
			get
			{
				return _displayReferenceName;
			}
			set
			{
				CheckDisposedAndUIThread();
				if (value == null)
					value = "";
				// Same rules as DisplayReference: null is normalized, and tabs are rebuilt only
				// when the text differs ordinally.
				if (!string.Equals(_displayReferenceName, value))
				{
					_displayReferenceName = value;
					InvokeUIStateChangeSafe(UIStateChange.Tabs);
				}
			}
		}
		#endregion
		#region FormulaBar
		/// <summary>
		/// Gets or sets the formula bar for the WorkbookView.
		/// </summary>
		/// <value>
		/// The formula bar.
		/// </value>
		public FormulaBar? FormulaBar
		{
			// Returns null when the stored bar is a FormulaBarBase of another type, not only when
			// none is set.
			get { return _formulaBar as FormulaBar; }
			set
			{
				// The comparison runs before the disposed and thread checks. Assigning the current
				// value is therefore a no-op even on a disposed view or from another thread.
				if (_formulaBar != value)
				{
					CheckDisposedAndUIThread();
					WithUIJobAndLock
					(
						IUIJob.JobType.SetState,
                        delegate (IUIJob uiJob)
						{
							// The old bar is detached before the new one is attached, so two bars
							// are never attached to this view at once.
							if (_formulaBar != null)
								_formulaBar.DetachFromWorkbookView(this);
							_formulaBar = value;
							if (_formulaBar != null)
								_formulaBar.AttachToWorkbookView(this);

							// Layout is marked for update before OnStateChange processes the
							// change.
							_updateFlags |= UpdateFlags.Layout;
							OnStateChange(uiJob, 0U);
						}
					);
				}
			}
		}
		#endregion
		#region GridlineBrush
		/// <summary>
		/// This dependency property is the Brush used to render gridlines.
		/// </summary>
		public static readonly DependencyProperty GridlineBrushProperty = DependencyProperty.Register(nameof(GridlineBrush), typeof(Brush), typeof(WorkbookView), new PropertyMetadata(OnGridlineBrushPropertyChanged));
		#endregion
		#region HollowSelection
		/// <summary>
		/// Determines whether selections are painted hollow.
		/// </summary>
		/// <value>
		/// <c>true</c> if [hollow selection]; otherwise, <c>false</c>.
		/// </value>
		[DefaultValue(false)]
		[Category("Appearance")]
		[Description("Determines whether selections are painted hollow.")]
		public bool HollowSelection
		{
			get { return _hollowSelection; }
			set
			{
				CheckDisposedAndUIThread();
				// Repaints the sheet only when the value actually changes.
				if (_hollowSelection != value)
				{
					_hollowSelection = value;
					InvokeUIStateChangeSafe(UIStateChange.Sheet);
				}
			}
		}
		#endregion
		#region RangeSelectionBorderBrush
		/// <summary>
		/// This DependencyProperty is used to render the range border.
		/// </summary>
		public static readonly DependencyProperty RangeSelectionBorderBrushProperty = DependencyProperty.Register(nameof(RangeSelectionBorderBrush), typeof(Brush), typeof(WorkbookView), new PropertyMetadata(OnRangeSelectionBorderBrushPropertyChanged));
		#endregion
		#region RangeSelectionBrush
		/// <summary>
		/// This DependencyProperty is used to render the range selection.
		/// </summary>
		public static readonly DependencyProperty RangeSelectionBrushProperty = DependencyProperty.Register(nameof(RangeSelectionBrush), typeof(Brush), typeof(WorkbookView), new PropertyMetadata(OnRangeSelectionBrushPropertyChanged));
		#endregion
		#region RowColumnResizerBrush
		/// <summary>
		/// This dependency property is the Brush used to render row/column resizers.
		/// </summary>
		public static readonly DependencyProperty RowColumnResizerBrushProperty = DependencyProperty.Register(nameof(RowColumnResizerBrush), typeof(Brush), typeof(WorkbookView), new PropertyMetadata(OnRowColumnResizerBrushPropertyChanged));
		#endregion
		#region RowHeaderStyle
		/// <summary>
		/// This dependency property is the Style used to render all of the row headers.
		/// </summary>
		public static readonly DependencyProperty RowHeaderStyleProperty = DependencyProperty.Register(nameof(RowHeaderStyle), typeof(Style), typeof(WorkbookView), new PropertyMetadata(OnRowHeaderStylePropertyChanged));
		#endregion
		#region SheetExtraBrush
		/// <summary>
		/// This dependency property is the Brush used to render extra space when a sheet cannot fill vertically.
		/// </summary>
		public static readonly DependencyProperty SheetExtraBrushProperty = DependencyProperty.Register(nameof(SheetExtraBrush), typeof(Brush), typeof(WorkbookView), new PropertyMetadata(OnSheetExtraBrushPropertyChanged));
		#endregion
		#region SheetTabStyle
		/// <summary>
		/// This dependency property is the Style used to render all of the sheet tabs.
		/// </summary>
		public static readonly DependencyProperty SheetTabStyleProperty = DependencyProperty.Register(nameof(SheetTabStyle), typeof(Style), typeof(WorkbookView), new PropertyMetadata(OnSheetTabStylePropertyChanged));
		#endregion
		#region SheetTabScrollButtonStyle
		/// <summary>
		/// This dependency property is the Style used to render all of the sheet tab scroll buttons.
		/// </summary>
		public static readonly DependencyProperty SheetTabScrollButtonStyleProperty = DependencyProperty.Register(nameof(SheetTabScrollButtonStyle), typeof(Style), typeof(WorkbookView), new PropertyMetadata(OnSheetTabScrollButtonStylePropertyChanged));
		#endregion
		#region WindowBrush
		/// <summary>
		/// This dependency property is the Brush used to render sheet background.
		/// </summary>
		public static readonly DependencyProperty WindowBrushProperty = DependencyProperty.Register(nameof(WindowBrush), typeof(SolidColorBrush), typeof(WorkbookView), new PropertyMetadata(OnWindowBrushPropertyChanged));
		#endregion
		#region WindowTextBrush
		/// <summary>
		/// This dependency property is the Brush used to render sheet foreground.
		/// </summary>
		public static readonly DependencyProperty WindowTextBrushProperty = DependencyProperty.Register(nameof(WindowTextBrush), typeof(SolidColorBrush), typeof(WorkbookView), new PropertyMetadata(OnWindowTextBrushPropertyChanged));
		#endregion
		#region WorkbookSetState
		/// <summary>
		/// DependencyProperty for WorkbookSetState
		/// </summary>
		/// <exclude/>
		public static readonly DependencyProperty WorkbookSetStateProperty = DependencyProperty.Register(nameof(WorkbookSetState), typeof(string), typeof(WorkbookView), new PropertyMetadata(OnWorkbookSetStatePropertyChanged));

		/// <summary>
		/// DependencyProperty for ActiveWorkbookSet
		/// </summary>
		/// <exclude/>
		public static readonly DependencyProperty ActiveWorkbookSetProperty = DependencyProperty.Register(nameof(ActiveWorkbookSet), typeof(IWorkbookSet), typeof(WorkbookView), new PropertyMetadata(OnActiveWorkbookSetPropertyChanged));

		[BrowsableAttribute(false)]
		[EditorBrowsable(EditorBrowsableState.Always)]
		[DefaultValue(null)]
		public string? WorkbookSetState
		{
			get
			{
				// Reads the field directly. A view without a workbook set returns null without the
				// disposed and UI-thread checks that GetLock makes.
				var workbookSetImpl = _workbookSet;
				if (workbookSetImpl == null)
					return null;

				GetLock();
				try
				{
					return new WorkbookSetState(workbookSetImpl).Get();
				}
				finally
				{
					ReleaseLock();
				}
			}
			set
			{
				CheckDisposedAndUIThread();

				// From here on the view does not ask for a default workbook; the state supplies
				// the content.
				_createDefaultWorkbook = false;
				// Read before the set is replaced, because the getter takes the value from the
				// current set and a fresh set would not carry it. It is written back under the
				// lock below.
				var backgroundCalculation = BackgroundCalculation;

				// An existing set is swapped for a fresh one from CreateWorkbookSet, so the state
				// is loaded into the new set rather than merged into the old one.
				if (HasWorkbookSet)
				{
					ActiveWorkbookSet = CreateWorkbookSet();
				}

				GetLock();
				try
				{
					BackgroundCalculation = backgroundCalculation;
					new WorkbookSetState(ActiveWorkbookSetInternal).Set(value);
				}
				finally
				{
					ReleaseLock();
				}
			}
		}
		#endregion
		#region WorkbookDesign
		/// <summary>
		/// DependencyProperty used to access the WorkbookDesign property.
		/// </summary>
		/// <exclude/>
		[BrowsableAttribute(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public static readonly DependencyProperty WorkbookDesignProperty = DependencyProperty.Register(nameof(WorkbookDesign), typeof(string), typeof(WorkbookView), new PropertyMetadata(null, OnWorkbookDesignPropertyChanged));
		#endregion
		#endregion
		#region Methods
		#region Public Methods
		#region Print
		/// <overloads>
		/// Creates a print job to print sheets that are represented by the control.
		/// </overloads>
		/// <summary>
		/// Prints the sheets that are represented by the control.
		/// </summary>
		/// <param name="showPrintDialog">
		/// <c>true</c> to show the print dialog, when printing;
		/// otherwise, <c>false</c>.
		/// </param>
		/// <seealso cref="PrintPreview()"/>
		[SuppressMessage("Language", "CA1822")]
		public void Print(bool showPrintDialog)
		{
			// Defaults to printing the active sheet only.
			Print(PrintWhat.ActiveSheet, showPrintDialog);
		}

		/// <summary>
		/// Prints what is specified by printWhat on the sheets that are represented by the control.
		/// </summary>
		/// <param name="printWhat">
		/// Determines the sheets to be printed.
		/// </param>
		/// <param name="showPrintDialog">
		/// <c>true</c> to show the print dialog, when printing;
		/// otherwise, <c>false</c>.
		/// </param>
		/// <seealso cref="PrintPreview(PrintWhat)"/>
		[SuppressMessage("Language", "CA1822")]
		public void Print(PrintWhat printWhat, bool showPrintDialog)
		{
			CheckDisposedAndUIThread();
			CompletedTask.Wait(false, WithUIJobAndLockAsync(
				IUIJob.JobType.SetState,
                async delegate (IUIJob uiJob)
				{
					// Layout is checked before the active sheet is read. ConfigureAwait(true)
					// resumes on the captured context, so the rest of the delegate stays on the UI
					// thread that owns the job and lock.
					await CheckLayoutActiveAsync(uiJob).ConfigureAwait(true);

					var sheet = ActiveSheetVerified;
					if (sheet != null)
					{
						// The third argument is false for a real print and true for a preview.
						// showPrintDialog takes effect only here, since PrintPreview always passes
						// false.
						var printCommand = ActiveCommandManagerVerified.CreateCommandPrint(sheet, printWhat, false, showPrintDialog);
						await ExecuteAsync(uiJob, printCommand).ConfigureAwait(true);
					}
					else
						throw new InvalidOperationException("Nothing to print.");
				}
			));
		}
		#endregion
		#region PrintPreview
		/// <overloads>
		/// Creates a worksheet preview.
		/// </overloads>
		/// <summary>
		/// Creates a worksheet preview.
		/// </summary>
		/// <seealso cref="Print(bool)"/>
		[SuppressMessage("Language", "CA1822")]
		public void PrintPreview()
		{
			PrintPreview(PrintWhat.ActiveSheet);
		}

		/// <summary>
		/// Creates a preview of what is specified by printWhat.
		/// </summary>
		/// <seealso cref="Print(PrintWhat,bool)"/>
		[SuppressMessage("Language", "CA1822")]
		public void PrintPreview(PrintWhat printWhat)
		{
			CheckDisposedAndUIThread();
			CompletedTask.Wait(false, WithUIJobAndLockAsync(
				IUIJob.JobType.SetState,
                async delegate (IUIJob uiJob)
				{
					await CheckLayoutActiveAsync(uiJob).ConfigureAwait(true);
					var sheet = ActiveSheetVerified;
					if (sheet != null)
					{
						// Preview never shows the print dialog.
						var printCommand = ActiveCommandManagerVerified.CreateCommandPrint(sheet, printWhat, true, false);
						await ExecuteAsync(uiJob, printCommand).ConfigureAwait(true);
					}
					else
						throw new InvalidOperationException("Nothing to print.");
				}
			));
		}
		#endregion
		#region Lock Methods
		#region GetLock
		/// <summary>
		/// Recursively acquires a lock for the workbook set associated with this WorkbookView instance,
		/// preventing all accesses to this set from other threads.
		/// </summary>
		/// <seealso cref="ReleaseLock"/>
		public void GetLock()
		{
			CheckDisposedAndUIThread();
			// Passing true is what takes the lock, since this method has no other step after the
			// disposed and thread checks. ReleaseLock passes false and releases on the returned
			// set.
			CheckActiveWorkbookSet(true);
		}
		#endregion
		#region ReleaseLock
		/// <summary>
		/// Releases a lock for the workbook set associated with this WorkbookView instance.
		/// </summary>
		/// <remarks>
		/// ReleaseLock must be called once for each GetLock call.
		/// </remarks>
		/// <seealso cref="GetLock"/>
		public void ReleaseLock()
		{
			CheckDisposedAndUIThread();
			CheckActiveWorkbookSet(false).ReleaseLock();
		}
		#endregion
		#region WithLock
		/// <summary>
		/// Takes a lock, calls the specified action, <c>finally</c> releases the lock.
		/// </summary>
		/// <param name="action">The action to invoke with the lock taken.</param>
		/// <seealso cref="GetLock"/>
		/// <seealso cref="ReleaseLock"/>
		public void WithLock(Sys.Action action)
		{
			// GetLock runs outside the try, so if it throws no lock is held and ReleaseLock does
			// not run. Once taken, the lock is released even when action throws.
			GetLock();
			try
			{
				action();
			}
			finally
			{
				ReleaseLock();
			}
		}
		/// <summary>
		/// Takes a lock, calls the specified function, returns the value from the function, <c>finally</c> releases the lock.
		/// </summary>
		/// <typeparam name="TResult">The return type for the function.</typeparam>
		/// <param name="func">The function to invoke with the lock taken.</param>
		/// <returns>The return value from invoking <paramref name="func"/>.</returns>
		/// <seealso cref="GetLock"/>
		/// <seealso cref="ReleaseLock"/>
		public TResult WithLock<TResult>(Sys.Func<TResult> func)
		{
			// Same pattern as the Action overload; the result of func is returned only after the
			// lock is released.
			GetLock();
			try
			{
				return func();
			}
			finally
			{
				ReleaseLock();
			}
		}
		#endregion
		#region RewindLock
		/// <summary>
		/// Rewinds the lock for the workbook set associated with this WorkbookView instance.
		/// </summary>
		/// <param name="rewindCount">The count of the number of GetLock calls to rewind the workbook set by.</param>
		/// <remarks>
		/// Calling RewindLock with a <paramref name="rewindCount"/> of 0 does nothing.
		/// </remarks>
		/// <seealso cref="UnwindLock"/>
		/// <seealso cref="GetLock"/>
		public void RewindLock(int rewindCount)
		{
			CheckDisposedAndUIThread();
			// A count of zero returns before the workbook set is looked at.
			if (rewindCount != 0)
			{
				CheckActiveWorkbookSet(true).RewindLock(rewindCount);
			}
		}
		#endregion
		#region UnwindLock
		/// <summary>
		/// Releases a lock for the workbook set associated with this WorkbookView instance and
		/// unwinds all nested GetLock calls on the current thread.
		/// </summary>
		/// <returns>The count of the number of GetLock calls that were unwound.</returns>
		/// <remarks>
		/// The matching call to restore all these unwound nested GetLock calls
		/// is RewindLock (<c>WorkbookView.RewindLock</c>).
		/// </remarks>
		/// <seealso cref="RewindLock"/>
		/// <seealso cref="ReleaseLock"/>
		public int UnwindLock()
		{
			CheckDisposedAndUIThread();
			// Keep the returned count and pass it to RewindLock later. For example, after three
			// nested GetLock calls this returns 3, and RewindLock(3) restores them.
			return CheckActiveWorkbookSet(false).UnwindLock();
		}
		#endregion
		#endregion
		#region Events
		/// <summary>
		/// Occurs when the active tab changes.
		/// </summary>
		[Category("Action")]
		[Description("Occurs when the active tab changes.")]
		public event ActiveTabChangedEventHandler? ActiveTabChanged;
		/// <summary>
		/// Raises the <see cref="ActiveTabChanged"/> event.
		/// </summary>
		/// <param name="e">A <see cref="ActiveTabChangedEventArgs"/> that contains event data.</param>
		protected virtual void OnActiveTabChanged(ActiveTabChangedEventArgs e)
		{
			if (ActiveTabChanged != null)
				ActiveTabChanged(this, e);
		}

		/// <summary>
		/// Occurs when the active tab is about to change.
		/// </summary>
		[Category("Action")]
		[Description("Occurs when the active tab is about to change.")]
		public event ActiveTabChangingEventHandler? ActiveTabChanging;
		/// <summary>
		/// Raises the <see cref="ActiveTabChanging"/> event.
		/// </summary>
		/// <param name="e">A <see cref="ActiveTabChangingEventArgs"/> that contains event data.</param>
		protected virtual void OnActiveTabChanging(ActiveTabChangingEventArgs e)
		{
			if (ActiveTabChanging != null)
				ActiveTabChanging(this, e);
		}
		/// <summary>
		/// Occurs when calculation has finished.
		/// </summary>
		[Category("Data")]
		[Description("Occurs when calculation has finished.")]
		public event CalculateEventHandler? Calculate;
		/// <summary>
		/// Raises the <see cref="Calculate"/> event.
		/// </summary>
		/// <param name="e">A <see cref="CalculateEventArgs"/> that contains event data.</param>
		protected virtual void OnCalculate(CalculateEventArgs e)
		{
			if (Calculate != null)
				Calculate(this, e);
		}

		/// <summary>
		/// Occurs when edit mode begins.
		/// </summary>
		[Category("Data")]
		[Description("Occurs when edit mode begins.")]
		public event CellBeginEditEventHandler? CellBeginEdit;
		/// <summary>
		/// Raises the <see cref="CellBeginEdit"/> event.
		/// </summary>
		/// <param name="e">A <see cref="CellBeginEditEventArgs"/> that contains event data.</param>
		protected virtual void OnCellBeginEdit(CellBeginEditEventArgs e)
		{
			if (CellBeginEdit != null)
				CellBeginEdit(this, e);
		}
		/// <summary>
		/// Occurs when edit mode is canceled.
		/// </summary>
		[Category("Data")]
		[Description("Occurs when edit mode is canceled.")]
		public event CellCancelEditEventHandler? CellCancelEdit;
		/// <summary>
		/// Raises the <see cref="CellCancelEdit"/> event.
		/// </summary>
		/// <param name="e">A <see cref="CellCancelEditEventArgs"/> that contains event data.</param>
		protected virtual void OnCellCancelEdit(CellCancelEditEventArgs e)
		{
			if (CellCancelEdit != null)
				CellCancelEdit(this, e);
		}
		/// <summary>
		/// Occurs when edit mode ends.
		/// </summary>
		[Category("Data")]
		[Description("Occurs when edit mode ends.")]
		public event CellEndEditEventHandler? CellEndEdit;
		/// <summary>
		/// Raises the <see cref="CellEndEdit"/> event.
		/// </summary>
		/// <param name="e">A <see cref="CellEndEditEventArgs"/> that contains event data.</param>
		protected virtual void OnCellEndEdit(CellEndEditEventArgs e)
		{
			if (CellEndEdit != null)
				CellEndEdit(this, e);
		}
		/// <summary>
		/// Occurs when a range changes.
		/// </summary>
		[Category("Data")]
		[Description("Occurs when a range changes.")]
		public event RangeChangedEventHandler? RangeChanged;
		/// <summary>
		/// Raises the <see cref="RangeChanged"/> event.
		/// </summary>
		/// <param name="e">A <see cref="RangeChangedEventArgs"/> that contains event data.</param>
		protected virtual void OnRangeChanged(RangeChangedEventArgs e)
		{
			if (RangeChanged != null)
				RangeChanged(this, e);
		}
		/// <summary>
		/// Occurs when the range selection changes.
		/// </summary>
		[Category("Action")]
		[Description("Occurs when the range selection changes.")]
		public event RangeSelectionChangedEventHandler? RangeSelectionChanged;
		/// <summary>
		/// Raises the <see cref="RangeSelectionChanged"/> event.
		/// </summary>
		/// <param name="e">A <see cref="RangeSelectionChangedEventArgs"/> that contains event data.</param>
		protected virtual void OnRangeSelectionChanged(RangeSelectionChangedEventArgs e)
		{
			if (RangeSelectionChanged != null)
				RangeSelectionChanged(this, e);
		}
		/// <summary>
		/// Occurs when the range selection is about to change.
		/// </summary>
		[Category("Action")]
		[Description("Occurs when the range selection is about to change.")]
		public event RangeSelectionChangingEventHandler? RangeSelectionChanging;
		/// <summary>
		/// Raises the <see cref="RangeSelectionChanging"/> event.
		/// </summary>
		/// <param name="e">A <see cref="RangeSelectionChangingEventArgs"/> that contains event data.</param>
		protected virtual void OnRangeSelectionChanging(RangeSelectionChangingEventArgs e)
		{
			if (RangeSelectionChanging != null)
				RangeSelectionChanging(this, e);
		}
		/// <summary>
		/// Occurs when the scroll position changes.
		/// </summary>
		[Category("Action")]
		[Description("Occurs when the scroll position changes.")]
		public event ScrollPositionChangedEventHandler? ScrollPositionChanged;
		/// <summary>
		/// Raises the <see cref="ScrollPositionChanged"/> event.
		/// </summary>
		/// <param name="e">A <see cref="ScrollPositionChangedEventArgs"/> that contains event data.</param>
		protected virtual void OnScrollPositionChanged(ScrollPositionChangedEventArgs e)
		{
			if (ScrollPositionChanged != null)
				ScrollPositionChanged(this, e);
		}
		/// <summary>
		/// Occurs when a shape action happens.
		/// </summary>
		[Category("Action")]
		[Description("Occurs when a shape action happens.")]
		public event ShapeActionEventHandler? ShapeAction;
		/// <summary>
		/// Raises the <see cref="ShapeAction"/> event.
		/// </summary>
		/// <param name="e">A <see cref="ShapeActionEventArgs"/> that contains event data.</param>
		protected virtual void OnShapeAction(ShapeActionEventArgs e)
		{
			if (ShapeAction != null)
				ShapeAction(this, e);
		}
		/// <summary>
		/// Occurs when the shape selection changes.
		/// </summary>
		[Category("Action")]
		[Description("Occurs when the shape selection changes.")]
		public event ShapeSelectionChangedEventHandler? ShapeSelectionChanged;
		/// <summary>
		/// Raises the <see cref="ShapeSelectionChanged"/> event.
		/// </summary>
		/// <param name="e">A <see cref="ShapeSelectionChangedEventArgs"/> that contains event data.</param>
		protected virtual void OnShapeSelectionChanged(ShapeSelectionChangedEventArgs e)
		{
			if (ShapeSelectionChanged != null)
				ShapeSelectionChanged(this, e);
		}
		/// <summary>
		/// Occurs when the shape selection is about to change.
		/// </summary>
		[Category("Action")]
		[Description("Occurs when the shape selection is about to change.")]
		public event ShapeSelectionChangingEventHandler? ShapeSelectionChanging;
		/// <summary>
		/// Raises the <see cref="ShapeSelectionChanging"/> event.
		/// </summary>
		/// <param name="e">A <see cref="ShapeSelectionChangingEventArgs"/> that contains event data.</param>
		protected virtual void OnShapeSelectionChanging(ShapeSelectionChangingEventArgs e)
		{
			if (ShapeSelectionChanging != null)
				ShapeSelectionChanging(this, e);
		}
		/// <summary>
		/// Occurs just before an error message is to be displayed to the user.
		/// </summary>
		[Category("Behavior")]
		[Description("Occurs just before an error message is to be displayed to the user.")]
		public event ShowErrorEventHandler? ShowError;
		/// <summary>
		/// Raises the <see cref="ShowError"/> event.
		/// </summary>
		/// <param name="e">A <see cref="ShowErrorEventArgs"/> that contains event data.</param>
		protected virtual void OnShowError(ShowErrorEventArgs e)
		{
			if (ShowError != null)
				ShowError(this, e);
		}
		#endregion
		#region Threading
        private void CheckUIJob(IUIJob uiJob)
		{
		}

		internal UIJob GetUIJob(IUIJob.JobType type, IUIJob.CheckFireStateChangedMode checkFireStateChangedMode = IUIJob.CheckFireStateChangedMode.AllEvents)
		{
			// Every caller gets the same _uiJob object, whatever type is passed.
			var uiJob = _uiJob;
			var uiManager = _uiManager;
			// OnUIJobBegin runs, and its result becomes the job's current drawing task, only when
			// a UI manager exists and all events are requested. The lock helpers pass None here
			// and request events when they enter the lock.
			if (uiManager != null && checkFireStateChangedMode == IUIJob.CheckFireStateChangedMode.AllEvents)
				UIJobExtensions.SetCurrentDrawingTask(uiJob, uiManager.OnUIJobBegin(uiJob));
			return uiJob;
		}

		/// <summary>
		/// Gets the job for type and enters its UI lock when getLock is true.
		/// For a disposed view a completed task without a job is returned.
		/// </summary>
		internal Task<UIJob> GetUIJobAsync(IUIJob.JobType type, bool getLock, bool throwOnDisposedView, IUIJob.CheckFireStateChangedMode checkFireStateChangedMode = IUIJob.CheckFireStateChangedMode.AllEvents)
		{
			// When getLock is true the job is fetched with CheckFireStateChangedMode.None and the
			// caller's mode goes to EnterUILock instead. The drawing-task hookup in GetUIJob is
			// then skipped, and event checking follows the lock. Every live call returns the same
			// cached _completedUIJobTask.
			if (!IsDisposedView)
			{
				GetUIJob(type, getLock ? IUIJob.CheckFireStateChangedMode.None : checkFireStateChangedMode);
				if (getLock)
					_uiJob.EnterUILock(checkFireStateChangedMode);
				return _completedUIJobTask;
			}
			else
			{
				// A disposed view yields a finished task whose result is null. When
				// throwOnDisposedView is set, CheckDisposed runs first.
				if (throwOnDisposedView)
					CheckDisposed();
				return CompletedTask.FromResult((UIJob?)null);
			}
		}
		internal void ReleaseUIJob(IUIJob? uiJob)
		{
			_ = IsDisposedView;
		}
		internal void WithUIJob(IUIJob.JobType type, Action<IUIJob> action)
		{
			if (IsDisposedView)
				return;

			// Unlike the WithUIJobAndLock overloads, this takes no UI lock around the action.
			var uiJob = GetUIJob(type);
			try
			{
				if (IsDisposedView)
					return;
				action(uiJob);
			}
			finally
			{
				ReleaseUIJob(uiJob);
			}
		}
		internal void WithUIJobAndLock(IUIJob.JobType type, Action action)
		{
			// A disposed view makes this a silent no-op: the action never runs and nothing is
			// thrown.
			if (IsDisposedView)
				return;

			var uiJob = GetUIJob(type, IUIJob.CheckFireStateChangedMode.None);
			try
			{
				// Disposal is tested again after each step, so a view disposed while the job was
				// being fetched runs nothing further.
				if (IsDisposedView)
					return;
				uiJob.EnterUILock(action, IUIJob.CheckFireStateChangedMode.AllEvents);
			}
			finally
			{
				ReleaseUIJob(uiJob);
			}
		}
		internal void WithUIJobAndLock(IUIJob.JobType type, Action<IUIJob> action)
		{
			if (IsDisposedView)
				return;

			var uiJob = GetUIJob(type, IUIJob.CheckFireStateChangedMode.None);
			try
			{
				if (IsDisposedView)
					return;
				uiJob.EnterUILock(IUIJob.CheckFireStateChangedMode.AllEvents);
				try
				{
					// Tested once more inside the lock. ExitUILock in the finally still runs when
					// this returns early.
					if (IsDisposedView)
						return;
					action(uiJob);
				}
				finally
				{
					((IUIJob)uiJob).ExitUILock(true);
				}
			}
			finally
			{
				ReleaseUIJob(uiJob);
			}
		}
		internal TResult WithUIJobAndLock<TResult>(IUIJob.JobType type, Sys.Func<IUIJob, TResult> func)
		{
			if (!IsDisposedView)
			{
				var uiJob = GetUIJob(type, IUIJob.CheckFireStateChangedMode.None);
				try
				{
					if (!IsDisposedView)
					{
						uiJob.EnterUILock(IUIJob.CheckFireStateChangedMode.AllEvents);
						try
						{
							if (!IsDisposedView)
								return func(uiJob);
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
			// If the view is disposed at any of the three checks, func is skipped and
			// default(TResult) comes back: null for reference types, 0 or false for value types.
			// Callers cannot tell a skipped call from a real default result.
			return default(TResult)!;
		}

		/// <summary>
		/// Explicit interface members forward to the internal helpers, so the same disposed-view
		/// checks apply on both paths.
		/// </summary>
		void IUIJobRunner.WithUIJob(IUIJob.JobType type, Action<IUIJob> action)
		{
			WithUIJob(type, action);
		}

		void IUIJobRunner.WithUIJobAndLock(IUIJob.JobType type, Action action)
		{
			WithUIJobAndLock(type, action);
		}

		void IUIJobRunner.WithUIJobAndLock(IUIJob.JobType type, Action<IUIJob> action)
		{
			WithUIJobAndLock(type, action);
		}

        /// <summary>
        /// The action has already run when this returns, and the returned task is always completed.
        /// </summary>
        internal SysTask WithUIJobAsync(IUIJob.JobType type, Action<IUIJob> action)
		{
			WithUIJob(type, action);
			return CompletedTask.Do;
		}
		internal SysTask WithUIJobAsync(IUIJob.JobType type, Sys.Func<IUIJob, SysTask> funcAsync)
		{
			if (!IsDisposedView)
			{
				var uiJob = GetUIJob(type);
				try
				{
					if (!IsDisposedView)
                        UIJobExtensions.SetCurrentDrawingTask(uiJob, funcAsync(uiJob));
				}
				finally
				{
					ReleaseUIJob(uiJob);
				}
            }
			// The returned task is always already completed. The task from funcAsync is only
			// stored on the job as its current drawing task, so awaiting this method does not wait
			// for funcAsync to finish.
			return CompletedTask.Do;
		}
		internal Task<TResult> WithUIJobAsync<TResult>(IUIJob.JobType type, Sys.Func<IUIJob, Task<TResult>> funcAsync)
		{
			if (!IsDisposedView)
			{
				var uiJob = GetUIJob(type);
				try
				{
					if (!IsDisposedView)
					{
						var task = funcAsync(uiJob);
						UIJobExtensions.SetCurrentDrawingTask<TResult>(uiJob, task);
						// Unlike the untyped overload, this returns the task from funcAsync
						// itself, so callers await its actual result.
						return task;
					}
				}
				finally
				{
					ReleaseUIJob(uiJob);
				}
			}
			return CompletedTask.FromResult<TResult>(default(TResult)!);
        }
		/// <summary>
		/// Runs action synchronously under the UI lock before returning; the returned task is
		/// always completed.
		/// </summary>
		internal SysTask WithUIJobAndLockAsync(IUIJob.JobType type, Action action)
		{
			if (!IsDisposedView)
			{
				var uiJob = GetUIJob(type, IUIJob.CheckFireStateChangedMode.None);
				try
				{
					if (!IsDisposedView)
					{
						uiJob.EnterUILock(IUIJob.CheckFireStateChangedMode.AllEvents);
						try
						{
							if (!IsDisposedView)
                                action();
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
			return CompletedTask.Do;
		}
		#endregion
		#endregion
		#endregion
	}
}
