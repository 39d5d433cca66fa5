/*
 * Records one submitted task: its project, creation time, kind and state, plus one entry per block
 * with its job id, import and failure flags, error and result path. A new record starts with kind
 * "batch" and state "submitted".
 */
using System;
using System.Collections.Generic;

namespace MigratorAddIn.Model
{
    /// <summary>一次提交的任务记录。</summary>
    public sealed class TaskRecord
    {
        public string Id;
        public DateTime CreatedAt;
        public string ProjectName;
        public string ProjectPath;
        public string Kind = "batch";
        public string State = "submitted";

        /// <summary>
        /// The list reference is fixed; entries are added to it in place.
        /// </summary>
        public readonly IList<TaskEntry> Entries = new List<TaskEntry>();
        public TaskRecord() { }
    }

    /// <summary>任务中单个程序块的记录。</summary>
    public sealed class TaskEntry
    {
        public string JobId;
        public string BlockName;
        public bool Imported;
        public bool Failed;
        public string Error;
        public string ResultPath;
    }
}
