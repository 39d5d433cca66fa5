using System;
using System.Collections.Generic;
using MigratorAddIn.Services;

namespace MigratorAddIn.Model
{
    /// <summary>
    /// 转换任务记录的本机持久化数据结构（由 <see cref="TaskStore"/> 读写）。
    /// 只保存转换任务记录，不保存登入凭据。
    /// </summary>
    public sealed class TaskRecord
    {
        /// <summary>本地任务 ID。</summary>
        public string Id;
        /// <summary>创建时间。</summary>
        public DateTime CreatedAt;
        /// <summary>项目名。</summary>
        public string ProjectName;
        /// <summary>项目路径。</summary>
        public string ProjectPath;
        /// <summary>提交类型，默认 <c>&quot;batch&quot;</c>。</summary>
        public string Kind = "batch";
        /// <summary>任务状态，默认 <c>&quot;submitted&quot;</c>。</summary>
        public string State = "submitted";
        /// <summary>任务中各块的记录。</summary>
        public readonly IList<TaskEntry> Entries = new List<TaskEntry>();
    }

    /// <summary>批次中的单个任务记录。</summary>
    public sealed class TaskEntry
    {
        /// <summary>
        /// The job id assigned by the service for this block.
        /// </summary>
        public string JobId;
        /// <summary>
        /// The block name as stored; this is not the sanitized zip file name.
        /// </summary>
        public string BlockName;
        /// <summary>结果是否已导入。</summary>
        public bool Imported;
        /// <summary>任务是否失败（<see cref="Error"/> 上有消息）。</summary>
        public bool Failed;
        /// <summary>失败原因。</summary>
        public string Error;
        /// <summary>转换结果文件的本机路径。</summary>
        public string ResultPath;
    }
}
