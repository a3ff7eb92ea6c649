/*
 * A WPF header cell for one column of a SpreadsheetGear WorkbookView. It keeps its zero-based
 * column index, raising PropertyChanged when that index changes, and an IsSelected dependency
 * property. Selection, mouse entry and mouse exit drive the template's visual states. Call Init
 * first: it attaches the view, applies the view's ColumnHeaderStyle and sets an empty TextBlock as
 * the header's content. When the template is applied, any cursor set on the header is handed to
 * the view.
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
	/// <summary>
	/// The template can define two independent state groups: CommonStates for the mouse and
	/// SelectionStates for selection, which ChangeStates sets.
	/// </summary>
	[
		TemplateVisualState(Name = "Normal", GroupName = "CommonStates"),
		TemplateVisualState(Name = "MouseOver", GroupName = "CommonStates"),
		TemplateVisualState(Name = "Unselected", GroupName = "SelectionStates"),
		TemplateVisualState(Name = "Selected", GroupName = "SelectionStates")
	]
	public class ColumnHeader : ContentControl, INotifyPropertyChanged
	{
		/// <summary>
		/// Only SetColumnIndex changes this, so every change of ColumnIndex raises PropertyChanged.
		/// </summary>
		private int _index = 0;
		private WorkbookView _workbookView = null;
		public ColumnHeader()
		{
			base.DefaultStyleKey = typeof(ColumnHeader);
		}
		public event PropertyChangedEventHandler PropertyChanged;
		public int ColumnIndex
		{
			get
			{
				return _index;
			}
		}
		public bool IsSelected
		{
			get
			{
				return (bool)GetValue(IsSelectedProperty);
			}
			internal set
			{
				SetValue(IsSelectedProperty, value);
			}
		}
		/// <summary>
		/// IsSelected is a dependency property so that its change callback can refresh the visual
		/// states, whether the value is set through the setter or by styles and bindings.
		/// </summary>
		public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register("IsSelected", typeof(bool), typeof(global::SpreadsheetGear.Windows.Controls.ColumnHeader), new PropertyMetadata(global::SpreadsheetGear.Windows.Controls.ColumnHeader.OnIsSelectedPropertyChanged));
		private static void OnIsSelectedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			global::SpreadsheetGear.Windows.Controls.ColumnHeader columnHeader = d as global::SpreadsheetGear.Windows.Controls.ColumnHeader;
			if (columnHeader != null)
			{
				bool flag = (bool)e.OldValue;
				bool flag2 = (bool)e.NewValue;
				// Visual states are refreshed only when the value really changes.
				if (flag != flag2)
				{
					columnHeader.ChangeStates(true);
				}
			}
		}
		public WorkbookView WorkbookView
		{
			get
			{
				return _workbookView;
			}
		}
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			ChangeStates(useTransitions: false);
			// A cursor set on the header becomes the view's ColumnHeaderCursor and is then cleared
			// on the header itself, so the view's value governs it.
			if (HasWorkbookView && base.Cursor != null)
			{
				WorkbookView.ColumnHeaderCursor = base.Cursor;
				base.Cursor = null;
			}
		}
		protected override void OnMouseEnter(MouseEventArgs e)
		{
			base.OnMouseEnter(e);
			ChangeStates(true);
		}
		protected override void OnMouseLeave(MouseEventArgs e)
		{
			base.OnMouseLeave(e);
			ChangeStates(true);
		}
		internal bool HasWorkbookView
		{
			get
			{
				return WorkbookView != null;
			}
		}
		internal TextBlock TextBlockContent
		{
			get
			{
				return base.Content as TextBlock;
			}
		}
		internal void EnsureStyle(Style previousStyle)
		{
			// A style set by someone else is kept. The style is replaced only when there is none,
			// when it is the view's own ColumnHeaderStyle, or when it equals previousStyle.
			if (base.Style != null && (!HasWorkbookView || base.Style != WorkbookView.ColumnHeaderStyle) && base.Style != previousStyle)
			{
				return;
			}
			Style applicationStyle = null;
			if (HasWorkbookView)
			{
				applicationStyle = WorkbookView.ColumnHeaderStyle;
			}
			Utility.SetStyle(this, applicationStyle);
		}
		/// <summary>
		/// TextBlockContent is null until this runs, because that property casts Content to
		/// TextBlock.
		/// </summary>
		internal void Init(WorkbookView workbookView)
		{
			_workbookView = workbookView;
			EnsureStyle(null);
			base.Content = new TextBlock();
		}
		internal void SetColumnIndex(int index)
		{
			if (_index != index)
			{
				_index = index;
				if (this.PropertyChanged != null)
				{
					this.PropertyChanged(this, new PropertyChangedEventArgs("ColumnIndex"));
				}
			}
		}
		/// <summary>
		/// While the header is selected, CommonStates is left as it was and only the selection
		/// group changes, so MouseOver is not shown over a selected header.
		/// </summary>
		private void ChangeStates(bool useTransitions)
		{
			if (!IsSelected)
			{
				if (base.IsMouseOver)
				{
					Utility.ChangeVisualStates(this, useTransitions, "MouseOver", "Normal");
				}
				else
				{
					Utility.ChangeVisualStates(this, useTransitions, "Normal");
				}
			}
			if (IsSelected)
			{
				Utility.ChangeVisualStates(this, useTransitions, "Selected", "Unselected");
			}
			else
			{
				Utility.ChangeVisualStates(this, useTransitions, "Unselected");
			}
		}
	}
}
