using System.Runtime.InteropServices;

namespace TorvoTec.Capture;

internal sealed class CaptureAccessDeniedException : Exception
{
    public CaptureAccessDeniedException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
        HResult = CaptureAccessDeniedClassifier.ComAccessDenied;
    }
}

internal static class CaptureAccessDeniedClassifier
{
    // E_ACCESSDENIED.
    public const int ComAccessDenied = unchecked((int)0x80070005);

    // DXGI_ERROR_ACCESS_DENIED.
    public const int DxgiAccessDenied = unchecked((int)0x887A002B);

    public static bool IsAccessDenied(Exception ex)
    {
        if (ex is CaptureAccessDeniedException)
        {
            return true;
        }

        if (IsAccessDeniedHResult(ex.HResult))
        {
            return true;
        }

        if (ex is COMException comException && IsAccessDeniedHResult(comException.HResult))
        {
            return true;
        }

        if (ex is AggregateException aggregate)
        {
            return aggregate.InnerExceptions.Any(IsAccessDenied);
        }

        return ex.InnerException is not null && IsAccessDenied(ex.InnerException);
    }

    public static bool IsAccessDeniedHResult(int hresult) =>
        hresult == ComAccessDenied || hresult == DxgiAccessDenied;

    /// <summary>
    /// The first access-denied HResult this exception (tree) carries, for log
    /// text; falls back to the outer HResult when none is found.
    /// </summary>
    public static int LoggableHResult(Exception ex)
    {
        int? firstDenied = FirstDenied(ex);
        return firstDenied ?? ex.HResult;
    }

    /// <summary>
    /// Distinct HResults across the exception tree, for log text. Capped so a
    /// large tree can't make the log line unbounded.
    /// </summary>
    public static string InnerHResultsLogValue(Exception ex)
    {
        const int limit = 4;
        var collected = new List<int>(limit);
        void Collect(Exception current)
        {
            if (collected.Count >= limit)
            {
                return;
            }

            if (!collected.Contains(current.HResult))
            {
                collected.Add(current.HResult);
                if (collected.Count >= limit)
                {
                    return;
                }
            }

            if (current is AggregateException aggregate)
            {
                foreach (Exception inner in aggregate.InnerExceptions)
                {
                    Collect(inner);
                    if (collected.Count >= limit)
                    {
                        return;
                    }
                }
            }
            else if (current.InnerException is not null)
            {
                Collect(current.InnerException);
            }
        }

        Collect(ex);
        return string.Join(",", collected.Select(hr => $"0x{hr:X8}"));
    }

    private static int? FirstDenied(Exception ex)
    {
        if (IsAccessDeniedHResult(ex.HResult))
        {
            return ex.HResult;
        }

        if (ex is AggregateException aggregate)
        {
            foreach (Exception inner in aggregate.InnerExceptions)
            {
                int? hit = FirstDenied(inner);
                if (hit is not null)
                {
                    return hit;
                }
            }
        }

        return ex.InnerException is null ? null : FirstDenied(ex.InnerException);
    }
}
