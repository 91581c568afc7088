namespace TorvoTec.Capture;

/// <summary>
/// Recognizes DXGI_ERROR_NOT_CURRENTLY_AVAILABLE anywhere in an exception tree,
/// the fault reported when the desktop duplication output is not available.
/// </summary>
internal static class DuplicationSlotContentionClassifier
{
    // DXGI_ERROR_NOT_CURRENTLY_AVAILABLE.
    public const int DxgiNotCurrentlyAvailable = unchecked((int)0x887A0022);

    public static bool IsSlotContention(Exception ex)
    {
        if (ex.HResult == DxgiNotCurrentlyAvailable)
        {
            return true;
        }

        if (ex is AggregateException aggregate)
        {
            return aggregate.InnerExceptions.Any(IsSlotContention);
        }

        return ex.InnerException is not null && IsSlotContention(ex.InnerException);
    }
}
