using MigratorAddIn.Model;

namespace MigratorAddIn.Api
{
    /// <summary>
    /// 迁移作业接口：读取作业的状态/结果。
    /// </summary>
    public interface IJobApi
    {
        /// <summary>查询作业状态，并通过 result / format 输出作业结果及其格式。</summary>
        JobState GetState(string jobId, out string result, out string format);
    }
}
