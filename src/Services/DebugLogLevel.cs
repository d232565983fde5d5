namespace BrireVo.Client.Services
{
    public enum DebugLogLevel
    {
        Debug,
        Info,
        Warning,
        Error,
        RequestResponse
    }
}
