/*
 * Treats an exception as recoverable unless it is out-of-memory, stack overflow, access violation,
 * SEH or execution-engine failure; probe catch filters use it to let those propagate.
 */
namespace VelteLio.Application.Services.Assistant;

internal static class AssistantExceptionPolicy
{
    internal static bool IsRecoverableDiagnosticFailure(Exception exception)
    {
        return exception is not OutOfMemoryException and not StackOverflowException
            and not AccessViolationException and not System.Runtime.InteropServices.SEHException
            && !string.Equals(exception.GetType().FullName, "System.ExecutionEngineException", StringComparison.Ordinal);
    }
}
