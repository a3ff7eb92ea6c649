/*
 * Keeps the workbook view's layout and cached state current and raises change events. The
 * synchronous arrange step blocks on the asynchronous layout and column/row resize checks before
 * computing its bounds. The layout check takes a UI job lock only when
 * NeedsLockForCheckLayoutActive is set. Selection events fire only for a changed range or shape
 * range. The print helpers check layout and then run a print command built for the active sheet.
 */
namespace SpreadsheetGear.Windows.Controls
{
	using System;
	using System.Runtime;
	using System.Runtime.CompilerServices;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Controls.Primitives;
	using System.Windows.Interop;
	using System.Windows.Markup;
	using System.Windows.Shapes;
	using System.Windows.Threading;
	using SpreadsheetGear.Printing;
	using WindowsPoint = System.Windows.Point;
	using WindowsRect = System.Windows.Rect;
	using WindowsSize = System.Windows.Size;
	using WindowsRectangle = System.Windows.Shapes.Rectangle;

	public partial class WorkbookView : Control, IDisposable
	{
		WindowsSize ArrangeOnce(UIJob uiJob, WindowsSize arrangeBounds)
		{
			// IsArrangeOverride stays true only while the checks and ArrangeCore run, and the
			// finally block clears it even if a check throws.
			IsArrangeOverride = true;
			try
			{
				// WaitForCompletion blocks, so layout and resize work finish before ArrangeCore
				// computes the bounds that are returned.
				CheckLayoutActiveAsync(uiJob).WaitForCompletion();
				ActiveUIManagerInternal.CheckResizeColumnsAndRowsAsync(uiJob).WaitForCompletion();
				arrangeBounds = ArrangeCore(arrangeBounds);
			}
			finally
			{
				IsArrangeOverride = false;
			}
			return arrangeBounds;
		}

		async Task CheckNeedsUpdateArrangeBoundsAsync(UIJob uiJob)
		{
			if (!NeedsLockForCheckLayoutActive)
			{
				await CheckLayoutActiveAsync(uiJob);
			}
			else
			{
				await uiJob.Lock(UIJob.LockKind.WorkbookViewLayoutActiveLock);
				try
				{
					await CheckLayoutActiveAsync(uiJob);
				}
				finally
				{
					// The unlock is awaited in finally, so the lock is released even when the
					// layout check fails.
					await uiJob.Resume(uiJob.UnlockAsync());
				}
			}
		}

		async Task CheckFireSelectionChangedAsync(IRange range, UIJob uiJob, SpreadsheetGear.Shapes.IShapeRange shapeRange)
		{
			// The last selection is stored only after the event completes, so if a handler throws,
			// the next call fires the event again.
			if (_lastRangeSelection != range)
			{
				await uiJob.Resume(FireRangeSelectionChangedAsync(uiJob, range));
				_lastRangeSelection = range;
			}
			if (_lastShapeSelection != shapeRange)
			{
				await uiJob.Resume(FireShapeSelectionChangedAsync(uiJob, shapeRange));
				_lastShapeSelection = shapeRange;
			}
		}

		async Task CheckFireCachedStateChangesAndLayoutAsync(UIJob uiJob)
		{
			// Runs at least once and repeats while ShouldFireCachedStateChanges is still set after
			// the layout and state updates.
			do
			{
				await CheckFireCachedStateChangesAsync(uiJob);
				CheckCreateDefaultWorkbook();
				await uiJob.Resume(CheckLayoutDisplayAsync(uiJob));
				CheckUpdateFlags();
				SheetPanel.UpdateCachedState();
				TabBar.UpdateCachedState();
			}
			while (ShouldFireCachedStateChanges);
		}

		async Task Print_CheckShowPrintPreviewAsync(UIJob uiJob, PrintWhat printWhat, bool showPrintDialog)
		{
			await CheckLayoutActiveAsync(uiJob);
			var sheet = ActiveSheetVerified;
			// With no active sheet, an InvalidOperationException is thrown instead of building a
			// command.
			if (sheet == null)
				throw new InvalidOperationException("Nothing to print.");
			SpreadsheetGear.Commands.Command command = ActiveCommandManagerVerified.CreateCommandPrint(sheet, printWhat, false, showPrintDialog);
			await ExecuteAsync(uiJob, command);
		}

		async Task Print_ShowPrintPreviewAsync(UIJob uiJob, PrintWhat printWhat)
		{
			await CheckLayoutActiveAsync(uiJob);
			var sheet = ActiveSheetVerified;
			if (sheet == null)
				throw new InvalidOperationException("Nothing to print.");

			// Differs from the other print helper only in the fixed third and fourth arguments.
			SpreadsheetGear.Commands.Command command = ActiveCommandManagerVerified.CreateCommandPrint(sheet, printWhat, true, false);
			await ExecuteAsync(uiJob, command);
		}
	}
}
