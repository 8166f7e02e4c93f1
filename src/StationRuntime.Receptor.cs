namespace EvvaDor;

public sealed partial class StationRuntime
{
    public void StartReceiver() => throw new NotImplementedException("issue 8");
    private void DetenerReceptor() => throw new NotImplementedException("issue 8");
}
