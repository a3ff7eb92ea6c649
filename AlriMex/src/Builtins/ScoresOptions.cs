namespace AlriMex.Builtins
{
    using System.Collections.Generic;
    using AlriMex.Templates;

    /// <summary>
    /// Options for use with the Scores template.
    /// </summary>
    public class ScoresOptions : IFillable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ScoresOptions" /> class.
        /// </summary>
        public ScoresOptions()
        {
            // Values1 and Values2 have no setters, so these lists are the only instances. Callers
            // add to them rather than replace them, and they are empty, never null, before
            // filling.
            this.Values1 = new List<double>();
            // Nothing here requires Values2 to match Values1 in length.
            this.Values2 = new List<double>();
        }

        /// <summary>
        /// Gets or sets the Title1.
        /// </summary>
        /// <value>The Title1.</value>
        public string Title1 { get; set; }

        /// <summary>
        /// Gets or sets the Title2.
        /// </summary>
        /// <value>The Title2.</value>
        public string Title2 { get; set; }

        /// <summary>
        /// Gets Values 1.
        /// </summary>
        /// <value>The Values 1.</value>
        public List<double> Values1 { get; }

        /// <summary>
        /// Gets Values 2.
        /// </summary>
        /// <value>The Values 2.</value>
        public List<double> Values2 { get; }

        /// <summary>
        /// Gets the filler to use.
        /// </summary>
        /// <value>The filler to use.</value>
        public string FillerToUse => "Scores";
    }
}
