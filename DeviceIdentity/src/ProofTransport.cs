namespace DeviceIdentity;

/// <summary>
/// The kinds of signed device calls.
/// </summary>
internal enum ProofCall { Registration, Upload, Remint }

/// <summary>
/// Sends an unsigned body together with its proof context; a null proof sends the body unsigned.
/// </summary>
internal delegate Task<ProofSent> ProofTransport(byte[] unsignedBody, ProofContext? proof, CancellationToken cancellationToken);
