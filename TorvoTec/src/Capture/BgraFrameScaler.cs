namespace TorvoTec.Capture;

internal static class BgraFrameScaler
{
    public static void DownscaleNearest(
        byte[] source,
        int sourceWidth,
        int sourceHeight,
        int sourceStride,
        byte[] destination,
        int destinationWidth,
        int destinationHeight,
        int destinationStride)
    {
        if (sourceWidth == destinationWidth && sourceHeight == destinationHeight && sourceStride == destinationStride)
        {
            Buffer.BlockCopy(source, 0, destination, 0, Math.Min(source.Length, destination.Length));
            return;
        }

        for (int y = 0; y < destinationHeight; y++)
        {
            int sourceY = Math.Min(
                sourceHeight - 1,
                (int)(((long)y * sourceHeight) / destinationHeight));
            int sourceRow = sourceY * sourceStride;
            int destinationRow = y * destinationStride;

            for (int x = 0; x < destinationWidth; x++)
            {
                int sourceX = Math.Min(
                    sourceWidth - 1,
                    (int)(((long)x * sourceWidth) / destinationWidth));
                int sourceIndex = sourceRow + (sourceX * 4);
                int destinationIndex = destinationRow + (x * 4);

                destination[destinationIndex] = source[sourceIndex];
                destination[destinationIndex + 1] = source[sourceIndex + 1];
                destination[destinationIndex + 2] = source[sourceIndex + 2];
                destination[destinationIndex + 3] = source[sourceIndex + 3];
            }
        }
    }
}
