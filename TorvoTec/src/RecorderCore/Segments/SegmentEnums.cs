/*
 * Lifecycle states for recorded segment manifests and for upload manifests.
 */
namespace TorvoTec.RecorderCore.Segments;

public enum SegmentManifestState
{
    Recording, Finalizing, Complete, Suspect, Recovered, Quarantined, FutureFastReady,
}

public enum UploadManifestState
{
    Finalizing, Ready, RequestingUrls, Uploading, Completing, Complete,
}
