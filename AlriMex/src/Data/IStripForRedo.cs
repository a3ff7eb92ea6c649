namespace AlriMex.Data
{
    /// <summary>
    /// Interface providing the contract for what will be done to remove information from a result, as well as
    /// the contract for what will be done to refill the data it contains when configuring a result for redo/undo functionality.
    /// </summary>
    public interface IStripForRedo
    {
        /// <summary>
        /// Makes a copy of the object, and processes information to remove from it.
        /// </summary>
        /// <param name="shouldKeepData">If false, information should be stripped out (removed) from the copy.</param>
        /// <returns>A copy of the object that has had certain information removed.</returns>
        object CopyAndStripForRedo(bool shouldKeepData);

        /// <summary>
        /// Refills the data members that were stripped out to save space.
        /// </summary>
        /// <param name="source">The refill source.</param>
        void RefillForRedo(IRefillSource source);
    }
}
