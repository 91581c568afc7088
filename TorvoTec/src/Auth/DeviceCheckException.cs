/*
 * Exception that pairs a device-check error kind with an optional base message.
 */
namespace TorvoTec.Auth;

public class DeviceCheckException : Exception
{
    public DeviceCheckErrorKind Kind { get; }

    public DeviceCheckException(DeviceCheckErrorKind kind, string? message = null)
        : base(message)
    {
        Kind = kind;
    }
}
