/*
 * Checks whether a recorded MP4 file looks completely written by walking its top-level boxes. Each
 * header's size is read big-endian and the stream jumps to the next box without descending into
 * children. The file counts as finalized only when an ftyp, a moov and an mdat with payload were
 * all seen. A truncated or malformed header returns false at once, and each false result is logged
 * locally.
 */
using System;
using System.IO;
using TorvoTec;

namespace TorvoTec.RecorderCore.Capture;

internal static class Mp4ContainerInspector
{
    public static bool HasFinalizedContainer(string videoPath)
    {
        var sawFileType = false;
        var sawMovie = false;
        var sawMedia = false;

        using var stream = File.Open(videoPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var reader = new BinaryReader(stream);

        // A box header needs at least 8 bytes, a 32-bit size and a 4-byte type; trailing bytes
        // shorter than that end the walk.
        while (stream.Position + 8 <= stream.Length)
        {
            var boxStart = stream.Position;
            var size32 = ReadUInt32BigEndian(reader);
            var typeBytes = reader.ReadBytes(4);
            if (typeBytes.Length != 4)
            {
                IxvetoLog.LocalOnly("capture", $"mp4 inspect truncated box type file={Path.GetFileName(videoPath)} pos={boxStart} len={stream.Length}");
                return false;
            }

            ulong boxSize = size32;
            // A size of 1 means a 64-bit size follows the type, making the header 16 bytes.
            if (size32 == 1)
            {
                if (stream.Position + 8 > stream.Length)
                {
                    IxvetoLog.LocalOnly("capture", $"mp4 inspect truncated large-size box header file={Path.GetFileName(videoPath)} pos={boxStart} len={stream.Length}");
                    return false;
                }

                boxSize = ReadUInt64BigEndian(reader);
            }
            else if (size32 == 0)
            {
                // A size of 0 means the box runs to the end of the file.
                boxSize = (ulong)(stream.Length - boxStart);
            }

            var headerSize = (ulong)(stream.Position - boxStart);
            // Rejects sizes smaller than the header just read, which would not move the stream
            // forward, and sizes that run past the end. Example: at offset 100 in a 1000-byte
            // file, a plain header accepts sizes 8 to 900.
            if (boxSize < headerSize || boxSize > (ulong)stream.Length - (ulong)boxStart)
            {
                IxvetoLog.LocalOnly("capture", $"mp4 inspect malformed box file={Path.GetFileName(videoPath)} pos={boxStart} size={boxSize} len={stream.Length}");
                return false;
            }

            sawFileType |= IsBoxType(typeBytes, 'f', 't', 'y', 'p');
            sawMovie |= IsBoxType(typeBytes, 'm', 'o', 'o', 'v');
            // An mdat with nothing after its header holds no samples, so it does not count.
            sawMedia |= IsBoxType(typeBytes, 'm', 'd', 'a', 't') && boxSize > headerSize;

            stream.Position = boxStart + (long)boxSize;
        }

        var finalized = sawFileType && sawMovie && sawMedia;
        if (!finalized)
        {
            IxvetoLog.LocalOnly("capture", $"mp4 inspect not finalized file={Path.GetFileName(videoPath)} ftyp={sawFileType} moov={sawMovie} mdat={sawMedia} len={stream.Length}");
        }

        return finalized;
    }

    private static bool IsBoxType(byte[] typeBytes, char a, char b, char c, char d)
    {
        return typeBytes[0] == (byte)a
            && typeBytes[1] == (byte)b
            && typeBytes[2] == (byte)c
            && typeBytes[3] == (byte)d;
    }

    private static uint ReadUInt32BigEndian(BinaryReader reader)
    {
        var bytes = reader.ReadBytes(4);
        if (bytes.Length != 4)
        {
            throw new EndOfStreamException();
        }

        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(bytes);
        }

        return BitConverter.ToUInt32(bytes);
    }

    private static ulong ReadUInt64BigEndian(BinaryReader reader)
    {
        var bytes = reader.ReadBytes(8);
        if (bytes.Length != 8)
        {
            throw new EndOfStreamException();
        }

        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(bytes);
        }

        return BitConverter.ToUInt64(bytes);
    }
}
