using System;
using SpreadsheetGear;
using System.Windows.Forms;

namespace SpreadsheetGear.Windows.Forms
{
	/// <summary>
	/// Event argument type for <see cref="WorkbookView.ShowError"/> events.
	/// </summary>
	public class ShowErrorEventArgs : WorkbookViewEventArgs
	{
		internal ShowErrorEventArgs(global::UIJob uiJob, WorkbookView workbookView) : base(uiJob, workbookView)
		{
		}

		/// <summary>
		/// Gets or sets the message to display.
		/// </summary>
		public string Message
		{
			// Null is stored as given but read back as an empty string, so handlers never see
			// null; setting null and setting "" look the same to a reader.
			get { return _message ?? ""; }
			set { _message = value; }
		}

		/// <summary>
		/// Null until a setter runs, which the getter maps to "".
		/// </summary>
		private string? _message;

		/// <summary>
		/// Gets or sets the caption to display.
		/// </summary>
		public string Caption
		{
			get { return _caption ?? ""; }
			set { _caption = value; }
		}

		private string? _caption;

		/// <summary>
		/// Gets or sets a <see cref="System.Boolean" /> indicating whether or not the event has been
		/// handled.  If this flag is true, then the <see cref="WorkbookView" /> does not take any further
		/// action to process the current frame.  The value of this flag can be overridden with a subsequent
		/// change.  For instance, an event handler could set <see cref="Handled" /> to false to indicate
		/// that the event had not been processed.
		/// </summary>
		public bool Handled
		{
			get { return _handled; }
			set { _handled = value; }
		}

		/// <summary>
		/// Starts false, so the view acts on the error unless a handler sets this.
		/// </summary>
		private bool _handled;
	}
}
