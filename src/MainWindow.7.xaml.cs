using System.Windows;

namespace EvvaDor;

public partial class MainWindow : Window
{
    private void SetLiveUiState(bool live) => throw new NotImplementedException("issue 5");
    private void UpdateProtocolIndicator() => throw new NotImplementedException("issue 5");
    private void UpdateLiveStats(string time, string bitrate, string speed) => throw new NotImplementedException("issue 5");
    private void VuTimer_Tick(object? sender, EventArgs e) => throw new NotImplementedException("issue 5");
    private void StopVuMeter() => throw new NotImplementedException("issue 5");
    private void CheckFFmpegStatusAndPrompt() => throw new NotImplementedException("issue 5");
    private void OnSongChanged(string title) => throw new NotImplementedException("issue 7");
    private void MarqueeCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => throw new NotImplementedException("issue 7");
}
