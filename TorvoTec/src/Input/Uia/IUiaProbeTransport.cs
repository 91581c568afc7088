/*
 * Disposable transport that exchanges one probe request per call within a caller-given timeout.
 */
using System;

namespace TorvoTec.Input.Uia;

internal interface IUiaProbeTransport : IDisposable
{
    int Pid { get; }

    bool TryExchange(in UiaProbeRequest request, int timeoutMs, out UiaProbeResponse response, out string failure);

    int? Terminate();
}
