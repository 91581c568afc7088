/*
 * Creates the command pipe's server end. The only access rule added grants full control to the
 * current Windows user's account.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace TorvoTec;

internal static class LocalPipes
{
    public static NamedPipeServerStream CreateCurrentUserServer(string pipeName, PipeDirection direction)
    {
        var security = new PipeSecurity();
        using var identity = WindowsIdentity.GetCurrent();
        security.AddAccessRule(new PipeAccessRule(
            identity.User!,
            PipeAccessRights.FullControl,
            AccessControlType.Allow));

        // Several instances are allowed under one name. The asynchronous option lets the caller
        // await connections and reads with cancellation.
        return NamedPipeServerStreamAcl.Create(
            pipeName,
            direction,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 0,
            outBufferSize: 0,
            pipeSecurity: security);
    }
}
