namespace AlriMex.Builtins
{
    using System.Collections.Generic;
    using AlriMex.Templates;

    /// <summary>
    /// Options for use with the ChiSquareGoodnessOfFit template.
    /// </summary>
    public class ChiSquareGoodnessOfFitOptions : IFillable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ChiSquareGoodnessOfFitOptions" /> class.
        /// </summary>
        public ChiSquareGoodnessOfFitOptions()
        {
            // The list properties have no setters, so these are the only instances. A filler gets
            // empty lists, never null, when nothing was added, and callers must add to them rather
            // than assign new ones.
            this.X = new List<string>();
            // Xn and Xe are separate lists. Nothing here ties their lengths to each other, to X,
            // or to Categories.
            this.Xn = new List<double>();
            this.Xe = new List<double>();
        }
        /// <summary>
        /// Gets the array of cells.
        /// </summary>
        /// <value>The array of cells.</value>
        public IList<string> X { get; }

        /// <summary>
        /// Gets or sets the number of cells.
        /// </summary>
        /// <value>The number of cells.</value>
        public int Categories { get; set; }

        /// <summary>
        /// Gets or sets the total number of observations (sum of contingency counts).
        /// </summary>
        /// <value>The total number of observations.</value>
        public int N { get; set; }

        /// <summary>
        /// Gets the array of observed values.
        /// </summary>
        /// <value>The array of observed values.</value>
        public IList<double> Xn { get; }

        /// <summary>
        /// Gets the array of expected values.
        /// </summary>
        /// <value>The array of expected values</value>
        public IList<double> Xe { get; }

        /// <summary>
        /// Gets or sets the Total
        /// </summary>
        /// <value>The Total</value>
        public double Total { get; set; }

        /// <summary>
        /// Gets or sets the degrees of freedom.
        /// </summary>
        public int Df { get; set; }

        /// <summary>
        /// Gets the filler to use.
        /// </summary>
        /// <value>The filler to use.</value>
        public string FillerToUse => "ChiSquareGoodnessOfFit";
    }
}
