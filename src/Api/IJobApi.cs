using MigratorAddIn.Model;

namespace MigratorAddIn.Api
{
    /// <summary>
    /// Contract for querying the state of a migration job.
    /// </summary>
    public interface IJobApi
    {
        /// <summary>
        /// Queries the current state of a migration job.
        /// </summary>
        /// <param name="jobId">The server-assigned job identifier.</param>
        /// <param name="result">Result of the job.</param>
        /// <param name="format">Format of the result.</param>
        /// <returns>Current lifecycle state of the job.</returns>
        JobState GetState(string jobId, out string result, out string format);
    }
}
