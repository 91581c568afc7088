using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.Json;
using Vortice.MediaFoundation;

namespace SystemAudio
{
    /// <summary>
    /// What the system-audio engine reports about itself. Produced early, from the artefact on disk
    /// and the recorded counters — never by reaching back into the producer,
    /// because the engine's lifetime is independent of the recording's.
    ///
    /// Every value is optional: an engine that stopped before its first tick has a format but no
    /// sound; one whose runtime directory lost the system encoder never reaches these at all.
    /// </summary>
    public sealed record SystemAudioFacts
    {
        /// <summary>
        /// The only required member, so every instance names a state even when all the other values
        /// are null.
        /// </summary>
        public required string State { get; init; }              // idle | starting | recording | stopping | finalized | error
        public string? Reason { get; init; }                      // the error, when State is error

        public string? File { get; init; }
        public string? Source { get; init; }
        public string? Codec { get; init; }                       // "aac-*", exactly as the encoder produced it
        public string? Encoder { get; init; }                     // the MFT's friendly name

        /// <summary>
        /// Null here means the value was not reported, which is not the same as zero; keep that
        /// distinction when reading or serializing.
        /// </summary>
        public int? SampleRate { get; init; }
        public int? Channels { get; init; }
        public int? Bitrate { get; init; }
        public int? BandwidthHz { get; init; }

        public long? Frames { get; init; }
        /// <summary>
        /// With Frames 96000 at SampleRate 48000 this is 96000 * 1000 / 48000 = 2000 ms; a null or
        /// zero SampleRate leaves nothing to divide by.
        /// </summary>
        public long? SoundMs { get; init; }                       // Frames * 1000 / SampleRate — device time, gaps included as stored
        public int? DelaySamples { get; init; }                   // the stitch window the recording muxer removes from this track's head

        public long? AnchorWallMs { get; init; }                  // first audible sample, system wall clock
        public long? EndWallMs { get; init; }

        /// <summary>
        /// These counters follow the same rule: null means not recorded, while 0 means recorded and
        /// none occurred.
        /// </summary>
        public long? ZerosFilled { get; init; }
        public long? SamplesDropped { get; init; }
        public long? Corrections { get; init; }
        public long? MaxAbsErrorUs { get; init; }
        public long? TimestampErrors { get; init; }
        public long? Discontinuities { get; init; }
        public long? DeviceReopens { get; init; }
        public long? DroppedMs { get; init; }
        public long? StarvedPeriods { get; init; }

        /// <summary>
        /// Members are init-only, so a changed value means building a new record, for example with
        /// a with-expression.
        /// </summary>
        public SystemAudioMixFormat? MixFormat { get; init; }
        public bool? Keepalive { get; init; }                     // the reopened default was silence-only

        public long? SealTailZeros { get; init; }                 // nothing after the last capture, padded out from the wall end
        public long? SealOverrunSamples { get; init; }            // the writer already owned this far past the seal anchor, clipped
        public long? InterruptedAtMs { get; init; }               // the wall clock at the end of the last byte actually written — where the file stops
    }
}
