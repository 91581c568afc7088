using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTec.Auth;

/// <summary>
/// The last three states block sign-in, each for a different ban or linking reason.
/// </summary>
public enum AuthState
{
    SignedOut,
    Restoring,
    SigningIn,
    SignedIn,
    DeviceBanned,
    UserBanned,
    DeviceLinkedToOtherUser,
}

public enum DeviceCheckErrorKind
{
    Banned,
    AlreadyLinked,
    UserBanned,
    NoHardwareUuid,
    ProofRejected,
}
