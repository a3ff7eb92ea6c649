/*
 * Connects a WPF workbook view to the spreadsheet UI engine. Dependency-property callbacks for
 * brushes, styles and bindings become UI-state changes. Scroll, wheel and edit requests run inside
 * WithUIJobAndLock and go on to mouse handlers or async operations. The IUserInterface and
 * IInvokeControl members give the engine presenter geometry, scroll bar state, coordinates and
 * thread checks. The sheet and scroll bar presenters are attached through setters that detach the
 * old element first, and _settingScrollbarValue is shared by SetScrollBarValues and Scroll so that
 * scroll bar updates made from code are not treated as user scrolls.
 */
namespace SpreadsheetGear.Windows.Controls
{
	using System;
	using System.ComponentModel;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Automation.Peers;
	using System.Windows.Controls;
	using System.Windows.Controls.Primitives;
	using System.Windows.Input;
	using System.Windows.Media;
	using System.Windows.Threading;
	using System.Windows.Interop;
	using SpreadsheetGear;
	using SpreadsheetGear.Charting.Implementation;
	using SpreadsheetGear.Controls.UI;
	using SpreadsheetGear.Drawing;
	using SpreadsheetGear.Drawing.Charting;
	using SpreadsheetGear.Layout;
	using SpreadsheetGear.Operations;
	using SpreadsheetGear.Shapes;
	using SpreadsheetGear.Shapes.Storage.OpenXml;
	using SpreadsheetGear.UI;
	using SpreadsheetGear.Utility;
	using SpreadsheetGear.Windows.Media;

	public partial class WorkbookView
	{
		#region Private

		/// <summary>
		/// Only the active view that has a sheet presenter writes its window and text brushes into
		/// the shared DefaultSystemColors, so other views leave those colors alone.
		/// </summary>
		private void CheckDefaultSystemColors()
		{
			if (HasSheetPresenter && IsActiveView)
			{
                DefaultSystemColors.Window = WindowBrush.ToColor();
                DefaultSystemColors.WindowText = WindowTextBrush.ToColor();
			}
		}

		#endregion
		#region Internal

		/// <summary>
		/// While this is true, InvalidateGUI ignores every request, whatever its type.
		/// </summary>
		private bool IsArrangeOverride{get;set;}

		/// <summary>
		/// Assigning the instance already held does nothing. Otherwise the old presenter clears its
		/// UI elements before the field changes, and a non-null new one gets its back-reference
		/// before CheckUIElements runs, so it can reach this view. Assigning null only detaches.
		/// </summary>
		internal SheetPresenter SheetPresenterElement
		{
			get { return _sheetPresenter;  }
			set
			{
				if (_sheetPresenter != value)
				{
					if (HasSheetPresenter)
						_sheetPresenter.ClearUIElements();
					_sheetPresenter = value;
					if (HasSheetPresenter)
					{
						_sheetPresenter.WorkbookView = this;
						_sheetPresenter.CheckUIElements();
					}
				}
			}
		}

		/// <summary>
		/// Same swap order as the sheet presenter: clear the old presenter, store the new one, give
		/// it this view, then let it check its elements.
		/// </summary>
		internal HorizontalScrollbarsPresenter HorizontalScrollbarsPresenterElement
		{
			get { return _horizontalScrollbarsPresenter;  }
			set
			{
				if (_horizontalScrollbarsPresenter != value)
				{
					if (HasHorizontalScrollbarsPresenter)
						_horizontalScrollbarsPresenter.ClearUIElements();
					_horizontalScrollbarsPresenter = value;
					if (HasHorizontalScrollbarsPresenter)
					{
						_horizontalScrollbarsPresenter.WorkbookView = this;
						_horizontalScrollbarsPresenter.CheckUIElements();
					}
				}
			}
		}

		/// <summary>
		/// Same swap order as the other two presenters, for the vertical scroll bars.
		/// </summary>
		internal VerticalScrollbarsPresenter VerticalScrollbarsPresenterElement
		{
			get { return _verticalScrollbarsPresenter;  }
			set
			{
				if (_verticalScrollbarsPresenter != value)
				{
					if (HasVerticalScrollbarsPresenter)
						_verticalScrollbarsPresenter.ClearUIElements();
					_verticalScrollbarsPresenter = value;
					if (HasVerticalScrollbarsPresenter)
					{
						_verticalScrollbarsPresenter.WorkbookView = this;
						_verticalScrollbarsPresenter.CheckUIElements();
					}
				}
			}
		}

		internal StyleInfo StyleInfo
		{
			get { return _styleInfo; }
		}

		/// <summary>
		/// True only on the thread whose id is stored in _uiThreadId.
		/// </summary>
		internal bool CheckAccessEx()
		{
			return !InvokeRequired;
		}


		#region InvokeRequired
		// InvokeRequired
		internal bool InvokeRequired
		{
			get 
			{ 
				// Compares managed thread ids, so a call from any other thread reports that it
				// must be marshalled through BeginInvoke.
				return (_uiThreadId != Thread.CurrentThread.ManagedThreadId);
			}
		}
		bool IInvokeControl.InvokeRequired
		{
			get { return InvokeRequired; }
		}

		// CanInvoke
		private bool CanInvoke
		{
			get { return true; }
		}
		bool IInvokeControl.CanInvoke
		{
			get { return CanInvoke; }
		}

		// BeginInvoke
		void IInvokeControl.BeginInvoke(Delegate method, object[] args)
		{
			// Queues the delegate on SafeDispatcher and returns without waiting for it to run.
			SafeDispatcher.BeginInvoke(method, args);
		}
		#endregion


		#region DesignMode
		internal bool IsDesignMode
		{
			get
			{
				// Returns false for a disposed view and for any exception from the designer query,
				// so it can be read during teardown.
				try {return !IsDisposedView && DesignerProperties.GetIsInDesignMode(this);}
				catch {}
				return false;
			}
		}

		// WorkbookDesign
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string WorkbookDesign
		{
			get { return (string)GetValue(WorkbookDesignProperty); }
			set { SetValue(WorkbookDesignProperty, value); }
		}

		/// <summary>
		/// A design-time request/reply channel. The host writes a request string, and the callback
		/// answers by writing a status string back to the same property. That write runs this
		/// callback again, but the status matches no case label and falls to default. For example,
		/// "SG WorkbookSetState" with a changed modification time stores the new time, re-pushes
		/// WorkbookSetState and replies "SG STATE MODIFIED". All failures are swallowed.
		/// </summary>
		private static void OnWorkbookDesignPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			WorkbookView wbv = d as WorkbookView;
			string value = e.NewValue as string;
			// Acts only in design mode, with a UI manager and a non-empty request.
			if (wbv != null && wbv._uiManager != null && wbv.IsDesignMode && !string.IsNullOrEmpty(value))
			{
				try
				{
					UIManager m = wbv.ActiveUIManagerInternal;
					switch (value)
					{
							case "SG Designer Show":
								try 
								{
									// Read before the designer opens, so the reply can tell a
									// manager that was already finished ("ACTIVATED") from a fresh
									// load ("LOADED").
									bool wasFinished = m.IsFinished;
									Workbook wb = m.GetForceCreateActiveWorkbook();
									wbv.ActiveUIManagerInternal.GetForceCreateActiveWorkbook().ShowWorkbookDesigner(null, wbv, wbv, 
										null, /* registerSuppressNStrialAction */ false, /* useInsertFormula */ true, /* onlyShow */ false);
									// Stores the workbook's modification time, so a later state
									// request can tell whether anything changed after the designer
									// was shown.
									wbv.Modified = wb.TimeModified;
									wbv.WorkbookDesign = (wasFinished ? "SG DESIGNER ACTIVATED" : "SG DESIGNER LOADED");
								}
								catch {wbv.WorkbookDesign = "SG DESIGNER FAIL";}
								break;

							case "SG Designer Close":
								// The closed reply is sent only when the manager is finished.
								// Otherwise the request gets no answer.
								if (m.IsFinished)
								{
									m.WorkbookSet.Id();
									wbv.WorkbookDesign = "SG DESIGNER CLOSED";
								}
								break;
					
							case "SG WorkbookSetState":
								// A disposed view and an unfinished manager both answer "SG STATE
								// STOP".
								if (wbv.IsDisposedView)
									wbv.WorkbookDesign = "SG STATE STOP";
								else if (!m.IsFinished)
									wbv.WorkbookDesign = "SG STATE STOP";
								else
								{
									// Compares the set's modification time with the value stored
									// by the last show or state request.
									long modified = m.WorkbookSet.TimeModified;
									if (wbv.Modified == modified)
										wbv.WorkbookDesign = "SG STATE UNMODIFIED";
									else
									{
										wbv.Modified = modified;
										// While this flag is set,
										// OnWorkbookSetStatePropertyChanged skips its copy-back.
										// Pushing the current WorkbookSetState into the property
										// therefore does not feed into the setter again. The flag
										// stays set until an "SG Finish" request clears it.
										wbv.IgnoreWorkbookSetState = true;
										wbv.SetValue(WorkbookSetStateProperty, wbv.WorkbookSetState);
										wbv.WorkbookDesign = "SG STATE MODIFIED";
									}
								}
								break;
					case("SG Finish"):
						wbv.IgnoreWorkbookSetState = false;
						break;

							default:
								break;
					}
				}
				catch
				{}
			}
		}
		#endregion

		/// <summary>
		/// Created lazily. It first tries FindFormulaBar, then falls back to creating one through
		/// Integration for OwnerElementHost. A failed creation is swallowed and leaves the field
		/// null, so the next access tries again.
		/// </summary>
		IFormulaBar IUserInterface.FormulaBar
		{
			get 
			{
				if (_formulaBar == null)
				{
					_formulaBar = this.FindFormulaBar();
					try
					{
						if (_formulaBar == null)
							_formulaBar = Integration.CreateFormulaBar(OwnerElementHost);
					}
					catch{}
				}
				return _formulaBar; 
			}
		}

		// IWindow32
		internal object OwnerWindow
		{
			// Prefers the hosting element host. Otherwise it walks VisualTreeHelper parents up to
			// the topmost visual ancestor, and returns null when the view has no visual parent.
			get
			{
				if (OwnerElementHost != null)
					return OwnerElementHost;
				DependencyObject parent = this;
				DependencyObject owner = null;
				while ((parent = VisualTreeHelper.GetParent(parent)) != null)
				{
					owner = parent;
				}
				return owner;
			}
		}

		UIPlatform IUserInterface.Platform
		{
			get { return UIPlatform.Wpf; }
		}

		void IUserInterface.CaptureMouse()
		{
			CaptureMouseEx();
		}

		bool IUserInterface.IsMouseCaptured
		{
			// Reports the cached _mouseCaptured flag rather than asking WPF for the current
			// capture.
			get { return _mouseCaptured; }
		}

		void IUserInterface.Focus()
		{
			SetKeyboardFocus();
		}

		bool IUserInterface.HasKeyboardFocus
		{
			get { return true; }
		}

		bool IUserInterface.OwnsKeyboardFocus
		{
			// True when keyboard focus is on the view or on any element inside it, such as an
			// in-cell editor.
			get { return IsKeyboardFocusWithin; }
		}

		bool IUserInterface.Visible
		{
			get { return this.IsVisibleEx(); }
			set { this.SetVisibleEx(value); }
		}

		void IUserInterface.InitImageMetrics()
		{
			SpreadsheetGear.Windows.Media.Image.InitImageMetrics();
		}

		internal Cursor RowHeaderCursor {get;set;}
		internal Cursor ResizeRowCursor {get;set;}
		internal Cursor UnhideRowCursor {get;set;}
		internal Cursor ResizeColumnCursor {get;set;}
		internal Cursor UnhideColumnCursor {get;set;}
		internal Cursor SheetTabCursor {get;set;}
		internal Cursor SheetTabScrollButtonCursor {get;set;}

		#region Straight

		/// <summary>
		/// Looked up on the active UI manager on every access, not cached.
		/// </summary>
		internal Integration Integration
		{
			get {return ActiveUIManagerInternal.GetIntegration();}
		}

		// InvalidateGUI
		internal void InvalidateGUI(RectangleF rect, InvalidateType type, InvalidateFlags flags)
		{
			if (!IsArrangeOverride)
			{
				// The invalidation type decides which presenters need work. Missing presenters are
				// skipped.
				switch (type)
				{
					case InvalidateType.Workbook:
						// A workbook-level request reaches layout only when a layout refresh is
						// queued. Then both scroll bar presenters are invalidated with true, and
						// the whole view is measured and arranged again.
						if (HasSheetPresenter && LayoutDetail.IsRefreshLayoutQueueNonEmpty())
						{
							if (HasVerticalScrollbarsPresenter)
								VerticalScrollbarsPresenterElement.InvalidateGUI(true);
							if (HasHorizontalScrollbarsPresenter)
								HorizontalScrollbarsPresenterElement.InvalidateGUI(true);
							InvalidateMeasure();
							InvalidateArrange();
						}
						break;

					// A grid range always repaints the sheet presenter. The scroll bars are
					// refreshed too, with false, only when measuring a range can change layout.
					case InvalidateType.GridRange:
						if (HasSheetPresenter)
						{
							SheetPresenterElement.InvalidateGUI();
							if (LayoutDetail.IsMeasureOfRangeUpdatesLayout)
							{
								if (HasVerticalScrollbarsPresenter)
									VerticalScrollbarsPresenterElement.InvalidateGUI(false);
								if (HasHorizontalScrollbarsPresenter)
									HorizontalScrollbarsPresenterElement.InvalidateGUI(false);
							}
						}
						break;

					// Sheet changes only touch the horizontal presenter, which also holds the tab
					// bar.
					case InvalidateType.Sheets:
						if (HasHorizontalScrollbarsPresenter)
							HorizontalScrollbarsPresenterElement.InvalidateGUI(false);
						break;
				}
			}
		}

		// CheckLayoutControls - checks for WorkbookTab visibility changes due to scrolling
		internal void CheckLayoutControls()
		{
			// Runs only when a refresh is queued. The current display flags and the presenters'
			// arranged sizes go into ScrollHandler, then a full layout refresh is forced. Sizes
			// are truncated to int and are 0 when a presenter is missing, so a FinalSize.Height of
			// 17.6 is passed as 17.
			if (LayoutDetail.IsRefreshLayoutQueueNonEmpty())
			{
				bool tabs = DisplayWorkbookTabs;
				bool h = DisplayHorizontalScrollBar;
				bool v = DisplayVerticalScrollBar;

				double tabsHeight = 0;	if (HasHorizontalScrollbarsPresenter) tabsHeight = HorizontalScrollbarsPresenterElement.FinalSize.Height;
				double scrollWidth = 0;	if (HasVerticalScrollbarsPresenter) scrollWidth = VerticalScrollbarsPresenterElement.FinalSize.Width;

				ScrollHandler.SetDefaults(TabRatio, (int)scrollWidth, (int)tabsHeight, tabs, h, v);
				LayoutDetail.SetRefreshLayout(RefreshLayoutFlags.ForceRefreshLayout);
			}
		}

		internal void FireShapeAction(IShape shape, ShapeActionType shapeActionType, UIElement uiElement)
		{
			// Args are built only when a subclass or a ShapeAction subscriber exists, and disposed
			// shapes are skipped. The args are disposed after the handler runs. Exceptions from
			// handlers are swallowed and never reach the caller.
			if (IsSubClassed || ShapeAction != null)
			{
				if (!shape.IsDisposed)
				{
					using (ShapeActionEventArgs args = new ShapeActionEventArgs(UIJob, this, shape, shapeActionType, uiElement))
					{
						try
						{
							OnShapeAction(args);
						}
						catch (Exception)
						{
						}
					}
				}
			}
		}
		#endregion

		#endregion

		#region Private Event Handling Code
		private static void OnColumnHeaderStylePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {SheetStyleChanged(d, e);}
		private static void OnGridlineBrushPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) { BrushChanged(d, e); }
		private static void OnRangeSelectionBorderBrushPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) { BrushChanged(d, e); }
		private static void OnRangeSelectionBrushPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) { BrushChanged(d, e); }
		private static void OnRowColumnResizerBrushPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) { BrushChanged(d, e); }
		private static void OnRowHeaderStylePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {SheetStyleChanged(d, e);}
		private static void OnSheetExtraBrushPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) { BrushChanged(d, e); }
		private static void OnSheetTabStylePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {SheetTabStyleChanged(d, e);}
		private static void OnSheetTabScrollButtonStylePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {SheetTabStyleChanged(d, e);}
        private static void OnWindowBrushPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) { BrushChanged(d, e); }
        private static void OnWindowTextBrushPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) { BrushChanged(d, e); }

		private static void OnActiveWorkbookSetPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			WorkbookView wbv = d as WorkbookView;
			if (wbv != null)
			{
				// The binding value is resolved first. The set switch is then started without
				// awaiting, so this callback returns before the new set is active.
				IWorkbookSet workbookSet = GetActiveWorkbookSetFromBinding(e.NewValue as IWorkbookSet, "ActiveWorkbookSet");
				((Task<UIJob>)wbv.SetActiveWorkbookSetInternalAsync(workbookSet, true, true)).Forget(wbv.UIJob);
			}
		}

		// WorkbookSetState
		private static void OnWorkbookSetStatePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			WorkbookView wbv = d as WorkbookView;
			// Skipped while the design-time channel has IgnoreWorkbookSetState set.
			if (wbv != null && !wbv.IgnoreWorkbookSetState)
			{
				wbv.WorkbookSetState = e.NewValue as string;
			}
		}

		/// <summary>
		/// main is true for the primary horizontal bar and false for the secondary one. Both pass
		/// vertical as false.
		/// </summary>
		private void Scroll_Horizontal(object sender, ScrollEventArgs e) {Scroll(sender, e, true, false);}
		private void Scroll_HorizontalSecondary(object sender, ScrollEventArgs e) {Scroll(sender, e, false, false);}

		internal void Scroll(object sender, ScrollEventArgs e, bool main, bool vertical)
		{
			// Events raised while SetScrollBarValues writes values are dropped. Otherwise a
			// handler is chosen in this order: the active drag handler if it can still act, then
			// the normal handler, then the painted handler from the sheet presenter. If none of
			// them can handle the event, it is dropped.
			if (!_settingScrollbarValue)
				WithUIJobAndLock(UIJobSendReceiveOperationType.WorkbookViewScroll, uiJob => 
				{
					// An in-progress mouse handler (a drag) takes the scroll while it can handle it.
					MouseHandler mouseHandler = _activeMouseHandler;

					// Find the mouse handler that we want to dispatch the scroll to
					if (mouseHandler == null)
					{
						mouseHandler = _normalMouseHandler;
						if (!mouseHandler.CanHandleMouseEvent(uiJob))
						{
							mouseHandler = SheetPresenterElement.GetPaintedMouseHandler(uiJob);
							if (!mouseHandler.CanHandleMouseEvent(uiJob))
								mouseHandler = null;
						}
					}
					else if (!mouseHandler.CanHandleMouseEvent(uiJob))
					{
						// One that can't ends its drag here: cleared, and disposed exactly once.
						if (Interlocked.CompareExchange(ref _activeMouseHandler, null, mouseHandler) == mouseHandler)
							mouseHandler.Dispose();
						mouseHandler = _normalMouseHandler;
						if (!mouseHandler.CanHandleMouseEvent(uiJob))
						{
							mouseHandler = SheetPresenterElement.GetPaintedMouseHandler(uiJob);
							if (!mouseHandler.CanHandleMouseEvent(uiJob))
								mouseHandler = null;
						}
					}
					if (mouseHandler != null)
					{
						// The state has to be stored before HandleEvent, because the same
						// ScrollHandler instance is used for both calls.
						ScrollHandler sh = ScrollHandler;
						sh.SetState(sender, e, main, vertical);
						sh.HandleEvent(uiJob, mouseHandler);
					}
				});
		}
		private void WorkbookView_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			ChangeStates(true);
		}

		/// <summary>
		/// An enabled view goes to "Normal". A disabled view passes "Disabled" first and "Normal"
		/// as the second candidate state.
		/// </summary>
		private void ChangeStates(bool useTransitions)
		{
			if (IsEnabled)
			{
				VisualStates.GoToState(this, useTransitions, "Normal");
				return;
			}
			VisualStates.GoToState(this, useTransitions, "Disabled", "Normal");
		}

		private static void BrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) 
		{
			WorkbookView wbv = d as WorkbookView;
			if (wbv != null)
			{
				Brush oldBrush = e.OldValue as Brush;
				Brush newBrush = e.NewValue as Brush;
				// A state change is raised only when the new brush is a different reference and
				// AreEqual also reports a difference.
				if (oldBrush != newBrush && !oldBrush.AreEqual(newBrush))
					wbv.InvokeUIStateChangeSafe(UIState.Brushes);
			}
		}

		private static void SheetStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) 
		{
			WorkbookView wbv = d as WorkbookView;
			if (wbv != null)
			{
				Style oldStyle = e.OldValue as Style;
				Style newStyle = e.NewValue as Style;
				// Styles are compared by reference. The cached StyleInfo is cleared before the
				// state change so the new header style is read fresh, but only when a sheet
				// presenter exists.
				if (oldStyle != newStyle)
				{
					if (wbv.HasSheetPresenter)
					{
						wbv.StyleInfo.Clear();
						wbv.InvokeUIStateChangeSafe(UIState.HeaderStyles);
					}
				}
			}
		}

		private static void SheetTabStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) 
		{
			WorkbookView wbv = d as WorkbookView;
			if (wbv != null)
			{
				Style oldStyle = e.OldValue as Style;
				Style newStyle = e.NewValue as Style;
				if (oldStyle != newStyle)
				{
					// Same as header styles, but gated on the horizontal presenter, which draws
					// the tabs and their scroll buttons.
					if (wbv.HasHorizontalScrollbarsPresenter)
					{
						wbv.StyleInfo.Clear();
						wbv.InvokeUIStateChangeSafe(UIState.TabStyles);
					}
				}
			}
		}
		#endregion

		#region Private Methods
		internal void HandleMouseWheel(MouseWheelEventArgs e)
		{
			// Create MouseWheelEventArgsProxy before we get to the UIJob because the
			// underlying MouseWheelEventArgs may not be active by the time we get there.
			MouseWheelEventArgsProxy args = MouseWheelEventArgsProxy.Create(e, this);
			WithUIJobAndLock(UIJobSendReceiveOperationType.WorkbookViewMouseWheel, uiJob => 
			{
				// CheckActiveMouseHandler picks the handler that gets the wheel change. Then the
				// original event and the proxy are both passed to Handle.
				CheckActiveMouseHandler(uiJob).WheelChange(uiJob, args);
				MouseWheelEventArgsProxy.Handle(e, args);
			});
		}

		/// <summary>
		/// Starts the active-layout check without awaiting and returns a completed task, so
		/// awaiting callers do not wait for the layout.
		/// </summary>
		internal Task CheckLayoutAsync(UIJob uiJob)
		{
			CheckLayoutActiveAsync(uiJob).Forget(uiJob);
			return TaskFunctions.CompletedTask;
		}

		private void SetKeyboardFocus()
		{
			this.Focus();
		}

		private void SetLockingMessageTimer(bool start)
		{
		}
		private bool UseEvent(RoutedEventArgs e)
		{
			// Used when the event came from the view itself or when no edit is in progress. While
			// editing, events that EditorPainter.OriginalSource claims for the editor are
			// rejected.
			return e.OriginalSource == this ? true : !IsEditingInternal ? true : !EditorPainter.OriginalSource(e);
		}
		#endregion

		#region Override
		#region IDisposable Members
		/// <summary>
		/// A second call does nothing because of the IsDisposedView guard. Shared disposal is
		/// started without awaiting, and the presenter fields are set to null directly rather than
		/// through their setters.
		/// </summary>
		public void Dispose()
        {
            if (!IsDisposedView)
            {
            	(DisposeShared()).Forget(UIJob);
                _editorPainter.Dispose();
                _editorPainter = null;
				_sheetPresenter = null;
				_horizontalScrollbarsPresenter = null;
				_verticalScrollbarsPresenter = null;
            }
        }
		#endregion
		#endregion

		// Focused
		bool IUserInterface.Focused
		{
			get { return IsKeyboardFocusWithin; }
		}

        SizeF IUserInterface.Size
        {
            get { return new SizeF((float)ActualWidth, (float)ActualHeight); }
            // A NaN in either dimension becomes Double.NaN, which WPF treats as automatic sizing.
            set
            {
                if (float.IsNaN(value.Width))
                    Width = Double.NaN;
                else
                    Width = value.Width;
                if (float.IsNaN(value.Height))
                    Height = Double.NaN;
                else
                    Height = value.Height;
            }
        }
		RectangleF IUserInterface.ScreenToClient(RectangleF screen)
		{
			// Both corners are converted separately, and the rectangle is rebuilt from them with
			// FromLTRB.
			PointF l = PointFromScreen(new Point(screen.Left, screen.Top)).ToPointF();
			PointF r = PointFromScreen(new Point(screen.Right, screen.Bottom)).ToPointF();
			return RectangleF.FromLTRB(l.X, l.Y, r.X, r.Y);
		}
		RectangleF IUserInterface.ClientToScreen(RectangleF client)
		{
			PointF l = this.PointToScreen(new Point(client.Left, client.Top)).ToPointF();
			PointF r = this.PointToScreen(new Point(client.Right, client.Bottom)).ToPointF();
			return RectangleF.FromLTRB(l.X, l.Y, r.X, r.Y);
		}
		RectangleF IUserInterface.ClientScreenRect
		{
			get 
			{ 
				PointF l = PointToScreen(new Point(0, 0)).ToPointF();
				PointF r = PointToScreen(new Point(ActualWidth, ActualHeight)).ToPointF();
				return RectangleF.FromLTRB(l.X, l.Y, r.X, r.Y); 
			}
		}
		/// <summary>
		/// Pushes a nested dispatcher frame that ExitFrame ends from a Render-priority callback.
		/// Dispatcher work queued at that priority or higher runs before Wait returns, and
		/// ExitFrame also runs UpdateLayout when the layout refresh is invalid.
		/// </summary>
		Task IUserInterface.Wait()
		{
			DispatcherFrame frame = new DispatcherFrame();
			DispatcherPriority priority = DispatcherPriority.Render;
			DispatcherOperationCallback callback = new DispatcherOperationCallback(ExitFrame);
			Dispatcher.BeginInvoke(priority, callback, frame);
			Dispatcher.PushFrame(frame);
			return TaskFunctions.CompletedTask;
		}
		protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
		{
			base.OnDpiChanged(oldDpi, newDpi);
			// A DPI change forcibly ends any edit in progress.
			EndEditForced();
		}
		Task IUserInterface.ChangeDpi()
		{
			// Uses SheetPresenterElement without a Has check, so a sheet presenter must be
			// attached.
			InvalidateSheetPainter();
			InvalidateLayout(false, true, false, false);
			SheetPresenterElement.InvalidateArrange();
			return TaskFunctions.CompletedTask;
		}

		internal object ExitFrame(object f)
		{
			DispatcherFrame frame = f as DispatcherFrame;
			if (frame != null)
			{
				// Setting Continue to false makes PushFrame in Wait return once this callback
				// finishes.
				frame.Continue = false;
				try{CheckUpdateLayout();}
				catch(Exception)
				{
					throw;
				}
			}
			return null;
		}

		void CheckUpdateLayout()
		{
			if (IsRefreshLayoutInvalid)
				UpdateLayout();
		}

		ScrollBarInfo IUserInterface.GetScrollBarInfo(bool main, bool vertical)
		{
			// Chooses the presenter by orientation and returns null when that presenter is
			// missing.
			return HasScrollBarsPresenter(vertical)
				? vertical  
					? VerticalScrollbarsPresenterElement.GetScrollBarInfo(main)
					: HorizontalScrollbarsPresenterElement.GetScrollBarInfo(main)
				: null;
		}

		bool IUserInterface.IsScrollBarVisible(bool main, bool vertical)
		{
			// Returns false when no presenter for that orientation is attached.
			return HasScrollBarsPresenter(vertical)
				? vertical 
					? VerticalScrollbarsPresenterElement.IsScrollbarVisible(main)
					: HorizontalScrollbarsPresenterElement.IsScrollbarVisible(main)
				: false;		
		}

		void IUserInterface.SetScrollBarBounds(bool main, bool vertical, bool visible, bool splitBoth, int x1, int x2, int y1, int y2, int width, int height)
		{
			// Forwarded by orientation. The request is ignored when that presenter is absent.
			if (HasScrollBarsPresenter(vertical))
			{
				if (vertical)
					VerticalScrollbarsPresenterElement.SetScrollbarBounds(main, visible, x1, y1, width, height);
				else
					HorizontalScrollbarsPresenterElement.SetScrollbarBounds(main, visible, x1, y1, width, height);
			}
		}

		void IUserInterface.SetScrollBarValues(bool main, bool vertical, int minimum, int maximum, int smallChange, int largeChange, int value)
		{
			// Raised while the scroll bars are moved from code so that Scroll ignores the
			// resulting scroll events instead of feeding them back into the view. The flag is
			// reset even if a presenter call throws, so later user scrolls still count.
			_settingScrollbarValue = true;
			try
			{
				// main chooses between the primary and secondary bar of the chosen presenter.
				if (vertical)
					VerticalScrollbarsPresenterElement.SetScrollbarValues(main, minimum, maximum, smallChange, largeChange, value);
				else
					HorizontalScrollbarsPresenterElement.SetScrollbarValues(main, minimum, maximum, smallChange, largeChange, value);
			}
			finally
			{
				_settingScrollbarValue = false;
			}
		}

		void IUserInterface.SetTabBarBounds(bool visible, int x, int y, int width, int height)
		{
			// The tab bar belongs to the horizontal presenter, so that presenter must be present.
			if (HasScrollBarsPresenter(false))
				HorizontalScrollbarsPresenterElement.SetTabBarBounds(visible, x, y, width, height);
		}

		bool HasScrollBarsPresenter(bool vertical)
		{
			return vertical ? HasVerticalScrollbarsPresenter : HasHorizontalScrollbarsPresenter;
		}

		void IUserInterface.OnOutOfBoundedDrag(ManipulationState manipulationState) {}
		void IUserInterface.OnStopOutOfBoundedDrag(bool first) {}

		void IUserInterface.BeginEdit()
		{
			// Each edit command runs inside WithUIJobAndLock and starts its async operation
			// without awaiting, so the interface call returns before the edit work finishes.
			WithUIJobAndLock(UIJobSendReceiveOperationType.UserInterfaceBeginEdit,
				uiJob => BeginEditAsync(uiJob).Forget(uiJob));
		}
		void IUserInterface.CancelEdit()
		{
			WithUIJobAndLock(UIJobSendReceiveOperationType.UserInterfaceCancelEdit,
				uiJob => CancelEditAsync(uiJob).Forget(uiJob));		}
		void IUserInterface.Edit()
		{
			// Edit's task is handed to Forget with no UIJob argument, unlike the other commands
			// here.
			WithUIJobAndLock(UIJobSendReceiveOperationType.UserInterfaceEdit,
				uiJob => EditManager.Edit(uiJob).Forget());
		}
		void IUserInterface.Cut()
		{
			WithUIJobAndLock(UIJobSendReceiveOperationType.UserInterfaceCut,
				uiJob => CutAsync(uiJob).Forget(uiJob));
		}
		void IUserInterface.Copy()
		{
			WithUIJobAndLock(UIJobSendReceiveOperationType.UserInterfaceCopy,
				uiJob => CopyAsync(uiJob).Forget(uiJob));
		}
		void IUserInterface.Paste()
		{
			WithUIJobAndLock(UIJobSendReceiveOperationType.UserInterfacePaste,
				uiJob => PasteAsync(uiJob).Forget(uiJob));
		}

		Task IUserInterface.Activate()
		{
			// Activation is started without awaiting and with raiseNSTrial false. The edit timer
			// starts right away, possibly before activation completes.
			ActivateAsync(UIJob, raiseNSTrial:false).Forget(UIJob);
			EditManager.StartTimer();
			return TaskFunctions.CompletedTask;
		}
	}
}
