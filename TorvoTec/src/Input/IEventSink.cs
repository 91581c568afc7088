using System.Collections.Concurrent;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using System.Text.Json;
using TorvoTec.RecorderCore.Clock;
using TorvoTec.RecorderCore.Input;

namespace TorvoTec.Input;

public interface IEventSink
{
    void Enqueue(in EventRow row);
    /// <summary>
    /// A free-form payload logged beside the typed rows. The caller supplies the timestamp.
    /// </summary>
    void Log(object payload, long timestampMs);
}
