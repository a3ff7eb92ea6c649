namespace AlriMex.Builtins
{
    /// <summary>
    /// Variance stabilisation methods.
    /// </summary>
    internal enum VarianceStabilisationMethod
    {
        /// <summary>
        /// Arcsine square-root.
        /// </summary>
        ArcsineSquareRoot,
        /// <summary>
        /// Double arcsine square-root.
        /// </summary>
        DoubleArcsine
    }
}
