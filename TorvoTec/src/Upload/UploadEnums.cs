/*
 * Heal scopes and S3 upload failures; Other is the zero default.
 */
namespace TorvoTec.Upload;

internal enum HealScope
{
    Segment, File,
}

public enum S3UploadFailure
{
    Other, PresignRejected, DigestMismatch, ObjectExists, NoSuchUpload, PayloadTooLarge,
}
