/*
 * Logging contract with a plain message method and one that takes an optional exception.
 */
namespace ValvoTix
{
    public interface ILoggerService
    {
        void Log(string message);
        void LogException(string message, Exception? ex = null);
    }
}
