using System.Buffers.Binary;
using System.Text;

namespace TorvoTec.Input.Uia;

/// <summary>One probe request: its sequence number, the window it is about (0 = any) and what to read.</summary>
internal readonly record struct UiaProbeRequest(uint Seq, long TargetWindow, UiaProbeReads Reads);

/// <summary>A probe's answer for the request with the same sequence number.</summary>
internal readonly record struct UiaProbeResponse(uint Seq, UiaProbeStatus Status, bool Secure, string? SelectedText);

/// <summary>
/// The probe pipe's framing, the same on both sides: each frame is a 4-byte little-endian length and
/// its payload, at most <see cref="MaxFrameBytes"/>. A request is kind 1, seq (u32), target window
/// (i64), reads (u8). A response is kind 2, seq, status (u8), secure (u8) and the selected text as a
/// u16 UTF-8 length (0xFFFF for none) and its bytes.
/// </summary>
internal static class UiaProbeProtocol
{
    internal const int MaxFrameBytes = 4096;
    private const byte RequestKind = 1;
    private const byte ResponseKind = 2;
    private const ushort NoText = 0xFFFF;
    private const int MaxTextBytes = 2048;

    public static byte[] EncodeRequest(in UiaProbeRequest request)
    {
        var frame = new byte[14];
        frame[0] = RequestKind;
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(1), request.Seq);
        BinaryPrimitives.WriteInt64LittleEndian(frame.AsSpan(5), request.TargetWindow);
        frame[13] = (byte)request.Reads;
        return frame;
    }

    public static bool TryDecodeRequest(byte[] frame, out UiaProbeRequest request)
    {
        request = default;
        if (frame.Length != 14 || frame[0] != RequestKind) return false;
        request = new UiaProbeRequest(BinaryPrimitives.ReadUInt32LittleEndian(frame.AsSpan(1)),
            BinaryPrimitives.ReadInt64LittleEndian(frame.AsSpan(5)), (UiaProbeReads)frame[13]);
        return true;
    }

    public static byte[] EncodeResponse(in UiaProbeResponse response)
    {
        var text = response.SelectedText is null ? null : Encoding.UTF8.GetBytes(response.SelectedText);
        if (text is { Length: > MaxTextBytes }) text = text[..MaxTextBytes];
        var frame = new byte[9 + (text?.Length ?? 0)];
        frame[0] = ResponseKind;
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(1), response.Seq);
        frame[5] = (byte)response.Status;
        frame[6] = response.Secure ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(7), text is null ? NoText : (ushort)text.Length);
        text?.CopyTo(frame, 9);
        return frame;
    }

    public static bool TryDecodeResponse(byte[] frame, out UiaProbeResponse response)
    {
        response = default;
        if (frame.Length < 9 || frame[0] != ResponseKind || frame[6] > 1 || frame[5] > (byte)UiaProbeStatus.Unavailable) return false;
        var length = BinaryPrimitives.ReadUInt16LittleEndian(frame.AsSpan(7));
        if (length == NoText ? frame.Length != 9 : frame.Length != 9 + length) return false;
        string? text;
        try
        {
            text = length == NoText ? null : new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(frame, 9, length);
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
        response = new UiaProbeResponse(BinaryPrimitives.ReadUInt32LittleEndian(frame.AsSpan(1)), (UiaProbeStatus)frame[5], frame[6] == 1, text);
        return true;
    }

    public static void WriteFrame(Stream pipe, byte[] payload)
    {
        pipe.Write(Header(payload));
        pipe.Write(payload);
        pipe.Flush();
    }

    public static async Task WriteFrameAsync(Stream pipe, byte[] payload, CancellationToken ct)
    {
        await pipe.WriteAsync(Header(payload), ct).ConfigureAwait(false);
        await pipe.WriteAsync(payload, ct).ConfigureAwait(false);
        await pipe.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>The next frame; null when the other side closed the pipe between frames.</summary>
    public static byte[]? ReadFrame(Stream pipe)
    {
        var header = new byte[4];
        var first = pipe.Read(header, 0, 4);
        if (first == 0) return null;
        if (first < 4) pipe.ReadExactly(header, first, 4 - first);
        var frame = new byte[Length(header)];
        pipe.ReadExactly(frame);
        return frame;
    }

    public static async Task<byte[]> ReadFrameAsync(Stream pipe, CancellationToken ct)
    {
        var header = new byte[4];
        await pipe.ReadExactlyAsync(header, ct).ConfigureAwait(false);
        var frame = new byte[Length(header)];
        await pipe.ReadExactlyAsync(frame, ct).ConfigureAwait(false);
        return frame;
    }

    private static byte[] Header(byte[] payload)
    {
        if (payload.Length > MaxFrameBytes) throw new InvalidDataException($"probe frame of {payload.Length} bytes");
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
        return header;
    }

    private static int Length(byte[] header)
    {
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        return length is >= 0 and <= MaxFrameBytes ? length : throw new InvalidDataException($"probe frame length {length}");
    }
}
