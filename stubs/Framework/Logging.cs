// Stand-in for the host framework's Common.Logging namespace: the error log the driver writes to.
namespace TELTATRO.Common.Logging;

public interface IErrorLogger
{
	void AddToErrorLog(Exception error, string message);

	void AddWarningToErrorLog(string message);
}
