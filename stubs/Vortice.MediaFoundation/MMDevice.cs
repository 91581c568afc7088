// Stand-in for the Vortice.MediaFoundation package's MMDevice API (README): a machine with no audio
// device. The enumerator reports no default endpoint, and registered notification clients are kept but
// never called.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public enum DataFlow { Render, Capture, All }

public enum Role { Console, Multimedia, Communications }

public interface IMMNotificationClient
{
    void OnDeviceStateChanged(string deviceId, int newState);
    void OnDeviceAdded(string deviceId);
    void OnDeviceRemoved(string deviceId);
    void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId);
    void OnPropertyValueChanged(string deviceId, SharpGen.Runtime.Win32.PropertyKey key);
}

public sealed class IMMDeviceEnumerator : IDisposable
{
    /// <summary>E_NOTFOUND, what the audio service answers when no device of the flow exists.</summary>
    private static readonly Result NotFound = new(unchecked((int)0x80070490));
    private readonly List<IMMNotificationClient> _clients = new();

    public Result GetDefaultAudioEndpoint(DataFlow dataFlow, Role role, out IMMDevice? endpoint)
    {
        endpoint = null;
        return NotFound;
    }

    public Result RegisterEndpointNotificationCallback(IMMNotificationClient client)
    {
        _clients.Add(client);
        return Result.Ok;
    }

    public Result UnregisterEndpointNotificationCallback(IMMNotificationClient client) =>
        _clients.Remove(client) ? Result.Ok : NotFound;

    public void Dispose() => _clients.Clear();
}

public sealed class IMMDevice : IDisposable
{
    private IMMDevice(string id) => Id = id;

    public string Id { get; }

    public Result Activate(Guid iid, int clsCtx, nint? activationParams, out nint @interface)
    {
        @interface = 0;
        return new Result(unchecked((int)0x80004002)); // E_NOINTERFACE: no device behind it
    }

    public void Dispose() { }
}
