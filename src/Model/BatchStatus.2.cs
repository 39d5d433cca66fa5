using System.Collections.Generic;

namespace MigratorAddIn.Model
{
    /// <summary>批量转换任务当前汇总状态（见 <see cref="Api.IJobApi.GetBatchState"/>）。</summary>
    public sealed class BatchStatus
    {
        /// <summary>
        /// The id that was used for the poll, copied from the request and not from the response.
        /// </summary>
        public string BatchId;
        /// <summary>整体状态：pending / running / done / failed。</summary>
        public JobState State;
        /// <summary>
        /// The counts are whatever the server reported; they are not checked against Jobs.Count or
        /// against each other.
        /// </summary>
        public int Total;
        public int Pending;
        public int Running;
        public int Done;
        public int Failed;
        /// <summary>仍未结束（待处理+正在运行）的块数。</summary>
        public int InFlight => Pending + Running;
        /// <summary>本次查询返回的各块状态。</summary>
        public readonly IList<BatchJob> Jobs = new List<BatchJob>();
    }

    /// <summary>批量任务中单个块的状态。</summary>
    public sealed class BatchJob
    {
        public string JobId;
        public string BlockName;
        public JobState State;
        /// <summary>结果格式（可为 null）。</summary>
        public string Format;
        /// <summary>失败块的错误描述（可为 null）。</summary>
        public string Error;
    }
}
