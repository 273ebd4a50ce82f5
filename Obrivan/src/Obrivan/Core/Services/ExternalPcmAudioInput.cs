namespace ObriVan.Core.Services;

/// <summary>外部 raw PCM 音频输入：管道路径、采样格式、采样率与声道数。</summary>
public sealed record ExternalPcmAudioInput(string PipePath, string SampleFormat, int SampleRate, int Channels);
