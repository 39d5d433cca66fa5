namespace MigratorAddIn.Forms
{
    /// <summary>Execution status of a single API request block.</summary>
    public enum BlockStatus
    {
        /// <summary>
        /// Queued is the default value (0) of an unset BlockStatus.
        /// </summary>
        Queued,
        Running,
        Done,
        Failed
    }
}
