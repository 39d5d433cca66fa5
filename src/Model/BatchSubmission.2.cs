using System.Collections.Generic;

namespace MigratorAddIn.Model
{
    /// <summary>
    /// Batch conversion submission result: the batch id, the accepted count and the job ids
    /// assigned to the accepted blocks.
    /// </summary>
    public sealed class BatchSubmission
    {
        /// <summary>
        /// Always non-empty when produced by the response parser.
        /// </summary>
        public string BatchId;
        /// <summary>Number of blocks accepted in this batch.</summary>
        public int Count;
        /// <summary>The job ids assigned to the accepted blocks, in request order (may be empty).</summary>
        public readonly IList<string> JobIds = new List<string>();
    }
}
