/*
 * Maps request paths to EndpointPath values case-insensitively and appends plain-text entries to
 * one fixed log file. LoggerService builds the path and creates its folder once in the
 * constructor, so Log and LogException only append; each call opens, writes and closes the file.
 */
using System;

namespace ValvoTix
{
    public static class EndpointPathExtensions
    {
        public static EndpointPath ToEndpointPath(this string path)
        {
            // Lowercasing makes "/STATUS" map to Status, but matching is exact, so "/status/" or a
            // path with extra segments yields Unknown.
            return path.ToLower() switch
            {
                "/status" => EndpointPath.Status,
                "/printer" => EndpointPath.Printer,
                "/print" => EndpointPath.Print,
                "/callerid" => EndpointPath.CallerID,
                _ => EndpointPath.Unknown
            };
        }
    }

    public class LoggerService : ILoggerService
    {
        private readonly string _logFilePath;

        public LoggerService()
        {
            // Log dosyasının yolunu belirleyin
            string logDirectory = "C:\\Logs";
            // Combine yields C:\Logs\Logs\ValvoTixLogs.txt, with Logs nested twice.
            _logFilePath = System.IO.Path.Combine(logDirectory, "Logs", "ValvoTixLogs.txt");

            // Eğer dizin yoksa oluşturun
            string directoryPath = System.IO.Path.GetDirectoryName(_logFilePath);
            if (!System.IO.Directory.Exists(directoryPath))
            {
                System.IO.Directory.CreateDirectory(directoryPath);
            }
        }

        public void Log(string message)
        {
            // Log mesajını dosyaya ekleyin
            string logMessage = $"{DateTime.Now}:{Environment.NewLine} {message} {Environment.NewLine}{Environment.NewLine}{Environment.NewLine}";
            // Each entry is the timestamp, a colon, a newline, the message, then three newlines;
            // AppendAllText creates the file on first use.
            System.IO.File.AppendAllText(_logFilePath, logMessage);
        }

        public void LogException(string message, Exception ex = null)
        {
            string logMessage = $"{DateTime.Now} [ERROR]: {message} {Environment.NewLine}";
            // The message and stack trace are appended only when an exception is passed; otherwise
            // only the text line is written.
            if (ex != null)
            {
                logMessage += $"Exception: {ex.Message}{Environment.NewLine}StackTrace: {ex.StackTrace}";
            }

            logMessage = logMessage + Environment.NewLine + Environment.NewLine + Environment.NewLine;
            // Hatayı log dosyasına yazın
            System.IO.File.AppendAllText(_logFilePath, logMessage);
        }
    }
}
