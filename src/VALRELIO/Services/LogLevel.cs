/*
 * Six severities, numbered in declaration order from Verbose as 0 to Fatal as 5.
 */
namespace VALRELIO.Services
{
    public enum LogLevel
    {
        Verbose,
        Debug,
        Information,
        Warning,
        Error,
        Fatal
    }
}
