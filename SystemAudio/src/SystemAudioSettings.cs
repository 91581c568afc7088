/*
 * Holds the settings values and declares a sequential-layout struct with a buffer count plus
 * pointers to buffer, identifier and size arrays for native interop.
 */
using System.Runtime.InteropServices;

namespace SystemAudio;

public sealed record SystemAudioSettings(
    string LatchDirectory,
    string LatchFileName,
    string AppVersion,
    string OsVersion,
    string EnvironmentOverrideRaw,
    string ThreadNamePrefix);

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct AacencBufDesc
{
    public int NumBufs;
    public void** Bufs;
    public int* BufferIdentifiers;
    public int* BufSizes;
    public int* BufElSizes;
}
