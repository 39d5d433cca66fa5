namespace MigratorAddIn.Model
{
    /// <summary>Lifecycle state of a migration job.</summary>
    public enum JobState
    {
        /// <summary>Job has been submitted but not yet started.</summary>
        Pending,

        /// <summary>Job is currently being processed.</summary>
        Running,

        /// <summary>Job finished successfully.</summary>
        Done,

        /// <summary>Job encountered an unrecoverable error.</summary>
        Failed
    }
}
