namespace TorvoTec.RecorderCore.Segments;

internal enum SegmentArtifactKind
{
    Other, UploadState, ManifestTemp, Manifest,
}

public enum SegmentManifestState
{
    /// <summary>
    /// Recording is value 0, so a default manifest state reads as Recording.
    /// </summary>
    Recording, Finalizing, Complete, Suspect, Recovered, Quarantined,
}

internal enum UploadEligibilityKind
{
    Eligible, Wait, Withheld, Quarantine,
}

public enum UploadManifestState
{
    Finalizing, Ready, RequestingUrls, Uploading, Completing, Complete,
}
