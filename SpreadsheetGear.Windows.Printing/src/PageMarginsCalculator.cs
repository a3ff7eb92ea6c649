/*
 * Holds the current worksheet and its margins, and converts margin values to pixels through
 * per-axis scale factors that Initialize derives from the worksheet's size.
 */
using System;

namespace SpreadsheetGear.Windows.Printing {
	/// <summary>
    /// This class helps in calculating left, right, top, and bottom page margins.
    /// </summary>
	internal class PageMarginsCalculator
	{
        #region Private Data
        private readonly PagePrinter _pagePrinter;

        private PageMargins _pageMargins;
        private PrintWorksheet _sheet;

        /// <summary>
        /// Set only in Initialize, as the worksheet's width or height divided by 1440, so a width
        /// of 2880 gives 2; Reset keeps the last factors.
        /// </summary>
        private Double _scaleFactorWidth;
        private Double _scaleFactorHeight;
        #endregion

        #region PageMarginsCalculator
        internal PageMarginsCalculator(PagePrinter pagePrinter)
        {
            _pagePrinter = pagePrinter;
            _pageMargins = PageMargins.Zero;
        }
        #endregion

        #region Properties
        internal PrintWorksheet Worksheet
        {
            get { return _sheet; }
        }

        internal PageMargins PageMargins
        {
            get { return _pageMargins; }
        }
        #endregion

        #region Methods
        internal void Reset()
        {
            _sheet = null;
            _pageMargins = PageMargins.Zero;
        }

        internal void Initialize(PrintWorksheet worksheet, PageMargins pageMargins)
        {
            _sheet = worksheet;
            _pageMargins = pageMargins;
            // Before Initialize runs, both factors are 0, so every conversion returns 0.
            _scaleFactorWidth = worksheet.GetWidth() / 1440d;
            _scaleFactorHeight = worksheet.GetHeight() / 1440d;
        }

        internal Int32 CalculateMarginInPxX(Int32 points)
        {
            // Math.Round rounds halves to even: with a factor of 1.5, 3 points gives 4.5, which
            // becomes 4.
            return (Int32)Math.Round(points * _scaleFactorWidth);
        }

        internal Int32 CalculateMarginInPxY(Int32 points)
        {
            return (Int32)Math.Round(points * _scaleFactorHeight);
        }
        #endregion
	}
}
