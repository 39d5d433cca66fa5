namespace MigratorAddIn.Model
{
    /// <summary>迁移作业的状态。</summary>
    public enum JobState { Pending, Running, Done, Failed }
}
