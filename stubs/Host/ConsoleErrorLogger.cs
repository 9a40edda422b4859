// Stand-in for the host's error log: writes each entry to standard error.
using TELTATRO.Common.Logging;

namespace TELTATRO.Host.StandIns;

public sealed class ConsoleErrorLogger : IErrorLogger
{
	public void AddToErrorLog(Exception error, string message) => Console.Error.WriteLine($"error: {message} {error.Message}");

	public void AddWarningToErrorLog(string message) => Console.Error.WriteLine($"warning: {message}");
}
