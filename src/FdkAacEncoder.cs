namespace EvvaDor;

/// <summary>HE-AAC / HE-AACv2 con libfdk-aac-2.dll, cuando ffmpeg no trae libfdk_aac.</summary>
public sealed class FdkAacEncoder
{
    public static bool IsAvailable() => throw new NotImplementedException("issue 5");
}
