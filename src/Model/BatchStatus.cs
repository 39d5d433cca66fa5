/*
 * Groups one batch's id, overall state and per-state counters with its job list. InFlight adds the
 * pending and running counts, so 3 pending plus 2 running gives 5.
 */
using System.Collections.Generic;

namespace MigratorAddIn.Model
{
    /// <summary>一批任务的整体状态。</summary>
    public sealed class BatchStatus
    {
        /// <summary>
        /// The list reference cannot be replaced, but jobs can still be added to it.
        /// </summary>
        public readonly IList<BatchJob> Jobs = new List<BatchJob>();
        public string BatchId;
        public JobState State;
        public int Total;
        public int Pending;
        public int Running;
        public int Done;
        public int Failed;
        /// <summary>尚未完成（排队中 + 运行中）的任务数。</summary>
        public int InFlight { get { return Pending + Running; } }
    }
}
