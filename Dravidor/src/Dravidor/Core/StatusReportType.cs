namespace Dravidor.Core
{
    /// <summary>
    /// What a status report tells: work in progress, an outcome, or a notice.
    /// </summary>
    public enum StatusReportType
    {
        Undefined,
        InProgress,
        Success,
        Warning,
        Error,
        Info,
        InfoWarning,
        InfoProgress,
        NotSupported,
        Action,
        Normal,
        Unknown = Undefined,
        Information = Info,
    }
}
