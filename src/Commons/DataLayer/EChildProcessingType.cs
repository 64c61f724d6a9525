namespace Commons.DataLayer
{
    /// <summary>
    /// Whether the repository hooks also process an item's child records.
    /// </summary>
    public enum EChildProcessingType
    {
        None,
        All
    }
}
