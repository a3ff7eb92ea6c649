namespace AlriMex.Builtins
{
    using AlriMex.Templates;

    /// <summary>
    ///     Options for use with the ToggleFilters template.
    /// </summary>
    public class ToggleFiltersOptions : IFillable
    {
        /// <summary>
        ///     Gets the filler to use.
        /// </summary>
        /// <value>The filler to use.</value>
        public string FillerToUse => "ToggleFilters";
    }
}
