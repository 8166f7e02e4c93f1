namespace EvvaDor;

/// <summary>Dónde está ffmpeg.exe y qué sabe hacer.</summary>
public class FFmpegEncoder
{
    public bool FFmpegExists => throw new NotImplementedException("issue 5");
    public bool HasLibfdkAac() => throw new NotImplementedException("issue 5");
}
