using System.Buffers;
using System.Collections.Concurrent;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using TorvoTec.RecorderCore.Clock;
using TorvoTec.RecorderCore.Input;

namespace TorvoTec.Input;

public interface IHasTimestamp
{
    long TimestampMs { get; }
}

public struct TouchContact
{
    public int Id;
    public int X;
    public int Y;
    public byte Flags;
}

/// <summary>
/// Fixed storage for up to 8 contacts inside the struct, with no heap array. Touch data beyond
/// Capacity needs another place to go.
/// </summary>
[InlineArray(TouchContacts.Capacity)]
public struct TouchContacts
{
    public const int Capacity = 8;
    private TouchContact _element0;
}
