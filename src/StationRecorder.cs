namespace EvvaDor;

/// <summary>Graba cada estación que corre en su propia subcarpeta.</summary>
public sealed class StationRecorder
{
    private readonly Action<string> _log;
    public StationRecorder(Action<string> log) { _log = log; }
    public bool IsRecording => throw new NotImplementedException("issue 9");
    public void Stop() => throw new NotImplementedException("issue 9");
}
