/*
 * Receipt for one batch submission: the batch id, the created job ids and a Count field that is
 * set separately from the list.
 */
using System.Collections.Generic;

namespace MigratorAddIn.Model
{
    /// <summary>一次批量提交的回执。</summary>
    public sealed class BatchSubmission
    {
        public string BatchId;
        public readonly IList<string> JobIds = new List<string>();
        public int Count;
    }
}
