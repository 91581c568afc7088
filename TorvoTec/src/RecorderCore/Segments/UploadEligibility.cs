using ClientTelemetry;

namespace TorvoTec.RecorderCore.Segments;

/// <summary>
/// Outcome of the per-segment upload eligibility verdict. Pure value type.
/// </summary>
/// <param name="Kind">
/// The verdict. <see cref="UploadEligibilityKind.Quarantine"/> carries
/// <see cref="Reason"/> and <see cref="Detail"/>.
/// </param>
internal readonly record struct UploadEligibility(
    UploadEligibilityKind Kind,
    QuarantineReason? Reason = null,
    string? Detail = null)
{
    /// <summary>Eligible — uploads normally.</summary>
    public static readonly UploadEligibility Eligible =
        new(UploadEligibilityKind.Eligible);

    /// <summary>Wait — held for later re-evaluation.</summary>
    public static readonly UploadEligibility Wait = new(UploadEligibilityKind.Wait);

    /// <summary>Withheld — collected but not uploaded.</summary>
    public static readonly UploadEligibility Withheld =
        new(UploadEligibilityKind.Withheld);

    /// <summary>
    /// Quarantine is the only verdict built with a reason; the shared static instances leave Reason
    /// and Detail null.
    /// </summary>
    public static UploadEligibility Quarantine(QuarantineReason reason, string? detail = null) =>
        new(UploadEligibilityKind.Quarantine, reason, detail);
}

/// <summary>
/// Member order sets the underlying values 0 to 3, so reordering changes any stored or compared
/// number.
/// </summary>
internal enum UploadEligibilityKind
{
    Eligible,
    Wait,
    Withheld,
    Quarantine
}
