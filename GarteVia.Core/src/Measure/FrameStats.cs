namespace GarteVia.Core.Measure;

/// <summary>What a window of frame times means: the frame rate (average, and the slowest 1% and 0.1% of frames as frames per second) and how choppy it felt (average frame time, and the stutters).</summary>
public sealed record FrameStats(int Frames, double Seconds, double AverageFps, double Low1Fps, double? Low01Fps, double AverageFrameMs, int Stutters);
