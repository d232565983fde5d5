namespace BrireVo.Client.Services;

public enum LogLevel
{
    DEBUG,
    INFO,
    WARNING,
    ERROR,
    CRITICAL
}
