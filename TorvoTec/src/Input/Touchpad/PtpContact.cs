namespace TorvoTec.Input.Touchpad;

/// <summary>Which HID field a HIDP value-byte-range selects (PreparseData.cs).</summary>
internal enum PtpField : byte
{
    /// <summary>
    /// None is the zero value, so a default or uncleared field reads as no field selected.
    /// </summary>
    None, ContactId, X, Y, Width, Height, Pressure, Tip, Confidence, ScanTime,
    ContactCount, Button1, Button2, Button3,
}

/// <summary>A provisional per-contact slot: raw coordinates + the flags the commit gate judges.</summary>
internal struct PtpSlot
{
    /// <summary>
    /// Raw X and Y stay in logical units here. Millimetre conversion happens downstream, so don't
    /// scale them in this struct.
    /// </summary>
    public int Id;
    public int X, Y;      // raw logical units — never millimetres here
    public bool Tip, Conf;
}

/// <summary>
/// Value type for one finger's state. Kept independent of the parser's value class so PtpParser is
/// pure-testable without the Raw Input context. X/Y are in the device's logical units and are kept raw here.
/// </summary>
internal struct PtpContact
{
    public int Id, X, Y;
    public bool Tip, Conf;
    /// <summary>
    /// Palm is not set from any PtpField, so it is judged apart from the Tip and Conf flags.
    /// </summary>
    public bool Palm;
}
