/*
 * Rebuilds the view's sheet tabs when the layout marks them invalid, and sends clipboard, command
 * and coordinate requests to the active sheet. InitWorkbookAsync picks the workbook to show,
 * either from a display reference or from the assigned workbook. It builds or replaces the tabs,
 * marks them valid and then updates them. The clipboard methods first await the layout check, then
 * go to the cell editor while editing, to the shape clipboard when shapes are selected, and
 * otherwise to a command on the range selection. Every awaited inner task is wrapped with the
 * caller's UIJob.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;

using System.Windows.Markup;

using System.Xml.XPath;
using System.Xml.Serialization;
using SpreadsheetGear.Commands;
using SpreadsheetGear.Controls;

// SpreadsheetGear.Events can collide with System.Windows.Events depending
// on who is included first.  This solves this ambiguity.
using Events = SpreadsheetGear.Events;

using System.Runtime.CompilerServices;

namespace SpreadsheetGear.Windows.Controls
{
	#region WorkbookView
    public partial class WorkbookView : Control, IWorkbookView 
	{
		#region InitWorkbookAsync
		/// <summary>
		/// Does nothing unless the layout reports the tabs as invalid, so repeated calls are cheap
		/// once the tabs are valid.
		/// </summary>
		private async Task InitWorkbookAsync(UIJob uiJob)
		{
			if (LayoutDetail.TabsInvalid())
			{
				// The count before the rebuild is kept so the selection can be reset only when the
				// number of tabs changes.
				int oldTabCount = TabsInternal.GetCount();
				InternalWorkbookSet workbookSet = ActiveWorkbookSetInternal;
				InternalWorkbook workbook = null;
				if (HasDisplayReference)
				{
					// The display reference is first looked up as a workbook in the set; if one
					// matches, a tab is built from that workbook through InitTabsAsync.
					workbook = workbookSet.GetWorkbook(_displayReference);
					if (workbook != null)
						await TabsInternal.InitTabsAsync(uiJob, workbook, EditManager);
					else
					{
						// Otherwise the reference is treated as a range expression, using the
						// assigned workbook or, failing that, the first workbook in the set.
						workbook = _workbook;
						if ((workbook == null) && (workbookSet.GetCount()>0))
							workbook = workbookSet.GetWorkbookAt(0);
						IRange[] displayReferences = null;
						if (workbook != null)
							displayReferences = workbook.Sheets[0].EvaluateRanges(_displayReference);
						// The tabs are replaced unless the count and every range match; for
						// example, 3 existing tabs matching 3 evaluated ranges are kept, and the
						// edit is not ended. With no workbook, displayReferences stays null and
						// the flag stays true.
						bool displayReferencesChanged = true;
						if (displayReferences != null && TabsInternal.GetTabs().Count == displayReferences.Length)
						{
							displayReferencesChanged = false;
							for (int i = 0; i < displayReferences.Length; i++)
							{
								ISheetTab tab = TabsInternal.GetTabs()[i];
								if (!TabsInternal.IsSameRange(tab.GetRange(), displayReferences[i]))
								{
									displayReferencesChanged = true;
									break;
								}
							}
						}
						if (displayReferencesChanged)
						{
							// Any cell edit in progress is ended before the tabs it may belong to
							// are replaced.
							await UIJobTask.Wrap(uiJob, EditManager.EndEditAsync(uiJob, this));
							TabsInternal.SetTabs(displayReferences);
						}
					}
					if (HasDisplayReferenceName && TabsInternal.GetCount()>0)
					{
						// Tab names come from evaluating the name expression on the workbook's
						// active sheet, then are applied to the tabs.
						object[] values = workbook.ActiveSheet.EvaluateValues(_displayReferenceName);
						TabsInternal.SetTabNames(workbookSet, values);
					}
				}
				else
				{
					workbook = _workbook;
					// Without a display reference, the fallback to the first workbook in the set
					// only happens when display references are supported.
					if (workbook == null && DisplayReferenceSupported && workbookSet.GetCount()>0)
						workbook = workbookSet.GetWorkbookAt(0); 
					await TabsInternal.InitTabsAsync(uiJob, workbook, EditManager);
				}

				// The chosen workbook, which may still be null, is applied before the tabs are
				// marked valid and updated.
				InitWorkbook(workbook);
                LayoutDetail.SetValid(VALID.TABS);

                await TabsInternal.UpdateAsync(uiJob);

				int newTabCount = TabsInternal.GetCount();
				// For example, going from 2 tabs to 4 selects the first tab, while going from 2 to
				// 0 leaves the selection as it is.
				if (oldTabCount != newTabCount && newTabCount > 0)
					TabBar.GetSelection().SetSelectedIndex(0, CellSelectionType.None); 
				workbookSet = null;
				workbook = null;
			}
		}
		#endregion InitWorkbookAsync
		#region CopyAsync
		/// <include file='CoreDoc.xml' path='//Class[@name="WorkbookView"]/Cut_And_Paste_Functions_Async/Member[@name="CopyAsync(UIJob)"]/*'/>
		public async Task CopyAsync(UIJob uiJob)
		{
			// The branch order gives the cell editor precedence over shapes, and shapes precedence
			// over the cell range.
			await UIJobTask.Wrap(uiJob, CheckLayoutActiveAsync(uiJob));
			if (IsEditingInternal)
				EditManager.Copy();
			else if (ShapeSelectionVerified != null)
				ShapeClipboard.Copy(ShapeSelectionVerified);
			else
				await UIJobTask.Wrap(uiJob, ActiveCommandManagerVerified.ExecuteAsync(uiJob, ActiveCommandManagerVerified.CreateCommandCopy(RangeSelectionVerified)));
		}
		#endregion CopyAsync
		#region CutAsync
		/// <include file='CoreDoc.xml' path='//Class[@name="WorkbookView"]/Cut_And_Paste_Functions_Async/Member[@name="CutAsync(UIJob)"]/*'/>
		public async Task CutAsync(UIJob uiJob)
		{
			// Unlike the other clipboard methods, this one validates the job before doing anything
			// else.
			CheckUIJob(uiJob);
			await UIJobTask.Wrap(uiJob, CheckLayoutActiveAsync(uiJob));
			if (IsEditingInternal)
				EditManager.Cut();
			else if (ShapeSelectionVerified != null)
				ShapeClipboard.Cut(ShapeSelectionVerified);
			else
				await UIJobTask.Wrap(uiJob, ActiveCommandManagerVerified.ExecuteAsync(uiJob, ActiveCommandManagerVerified.CreateCommandCut(RangeSelectionVerified)));
		}
		#endregion CutAsync
		#region ExecuteCommandAsync
		/// <summary>
		/// Returns the command manager's boolean result once the layout check has completed.
		/// </summary>
		internal async Task<bool> ExecuteCommandAsync(UIJob uiJob, Command command)
		{
			await UIJobTask.Wrap(uiJob, CheckLayoutActiveAsync(uiJob));
			return await UIJobTask.Wrap(uiJob, ActiveCommandManagerVerified.ExecuteAsync(uiJob, command));
		}
		#endregion ExecuteCommandAsync
		#region PasteAsync
		/// <include file='CoreDoc.xml' path='//Class[@name="WorkbookView"]/Cut_And_Paste_Functions_Async/Member[@name="PasteAsync(UIJob)"]/*'/>
		public async Task PasteAsync(UIJob uiJob)
		{
			await UIJobTask.Wrap(uiJob, CheckLayoutActiveAsync(uiJob));
			if (IsEditingInternal)
				EditManager.Paste();
			else if (ShapeSelectionVerified != null)
				ShapeClipboard.Paste(ShapeSelectionVerified);
			else
				await UIJobTask.Wrap(uiJob, ActiveCommandManagerVerified.ExecuteAsync(uiJob, ActiveCommandManagerVerified.CreateCommandPaste(RangeSelectionVerified)));
		}
		#endregion PasteAsync
		#region PasteSpecialAsync
		/// <include file='CoreDoc.xml' path='//Class[@name="WorkbookView"]/Cut_And_Paste_Functions_Async/Member[@name="PasteSpecialAsync(UIJob,PasteType,PasteOperation,Boolean,Boolean)"]/*'/>
		public async Task PasteSpecialAsync(UIJob uiJob, PasteType pasteType, PasteOperation pasteOperation, bool skipBlanks, bool transpose)
		{
			await UIJobTask.Wrap(uiJob, CheckLayoutActiveAsync(uiJob));
			// Special paste has no path through the cell editor, so it fails while editing; for
			// shapes, the paste type, operation, skip-blanks and transpose options are not used.
			if (IsEditingInternal)
				throw new InvalidOperationException("Unable to paste.");
			else if (ShapeSelectionVerified != null)
				ShapeClipboard.Paste(ShapeSelectionVerified);
			else
				await UIJobTask.Wrap(uiJob, ActiveCommandManagerVerified.ExecuteAsync(uiJob, ActiveCommandManagerVerified.CreateCommandPasteSpecial(RangeSelectionVerified, pasteType, pasteOperation, skipBlanks, transpose)));
		}
		#endregion PasteSpecialAsync
		#region GetColumnCoordinateAsync
		/// <include file='CoreDoc.xml' path='//Class[@name="WorkbookView"]/Method[@name="GetColumnCoordinateAsync(UIJob,Int32,Int32)"]/*'/>
		public async Task<IRange> GetColumnCoordinateAsync(UIJob uiJob, int x, int y)
		{
			// The layout is brought up to date first so that the active sheet painter maps the
			// point against the current geometry.
			await UIJobTask.Wrap(uiJob, CheckLayoutAsync(uiJob));
			return ActiveSheetPainterVerified.GetColumnCoordinate(x, y);
		}
		#endregion GetColumnCoordinateAsync
		#region GetRangeLocationAsync
		/// <include file='CoreDoc.xml' path='//Class[@name="WorkbookView"]/Method[@name="GetRangeLocationAsync(UIJob,Double,Double,RangeLocationFlags)"]/*'/>
		public async Task<Tuple<double, double>> GetRangeLocationAsync(UIJob uiJob, double x, double y, RangeLocationFlags flags)
		{
			// Row and column start at zero, are filled through ref by the painter, and are
			// returned as (row, column).
			double row = 0, column = 0;
			await UIJobTask.Wrap(uiJob, CheckLayoutAsync(uiJob));
			ActiveSheetPainterVerified.GetRangeLocation(x, y, ref row, ref column, flags);
			return new Tuple<double, double>(row, column);
		}
		#endregion GetRangeLocationAsync
		#region GetCoordinateLocationAsync
		/// <include file='CoreDoc.xml' path='//Class[@name="WorkbookView"]/Method[@name="GetCoordinateLocationAsync(UIJob,Double,Double,RangeLocationFlags)"]/*'/>
		public async Task<Tuple<double, double>> GetCoordinateLocationAsync(UIJob uiJob, double row, double column, RangeLocationFlags flags)
		{
			// The reverse mapping fills x and y through ref and returns them as (x, y).
			double x = 0, y = 0;
			await UIJobTask.Wrap(uiJob, CheckLayoutAsync(uiJob));
			ActiveSheetPainterVerified.GetCoordinateLocation(row, column, ref x, ref y, flags);
			return new Tuple<double, double>(x, y);
		}
		#endregion GetCoordinateLocationAsync
	}
	#endregion WorkbookView
}
