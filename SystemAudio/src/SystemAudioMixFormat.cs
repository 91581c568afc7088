namespace SystemAudio;

// Host PCM shape: sample rate, channel count and bits per sample.
public sealed record SystemAudioMixFormat(int Rate, int Channels, int Bits);
