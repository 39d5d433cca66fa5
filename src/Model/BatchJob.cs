/*
 * Holds one block's job inside a batch: its ids, current state, result format and, on failure, the
 * error text.
 */
namespace MigratorAddIn.Model
{
    /// <summary>单个程序块的状态。</summary>
    public sealed class BatchJob
    {
        public string JobId;
        public string BlockName;
        public JobState State;
        /// <summary>结果格式。</summary>
        public string Format;
        /// <summary>失败时的错误原因。</summary>
        public string Error;
    }
}
