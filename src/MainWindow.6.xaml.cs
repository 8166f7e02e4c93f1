using System.Windows;
using System.Windows.Controls;
using NAudio.CoreAudioApi;

namespace EvvaDor;

public partial class MainWindow : Window
{
    private void AudioMode_Changed(object sender, RoutedEventArgs e) => throw new NotImplementedException("issue 4");
    private void BtnRefreshDevices_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("issue 4");
    private void CboAudioDevice_SelectionChanged(object sender, SelectionChangedEventArgs e) => throw new NotImplementedException("issue 4");
    private MMDevice? ResolveDevice(string name, bool input) => throw new NotImplementedException("issue 4");
    private void RefreshOutputDevices() => throw new NotImplementedException("issue 4");
    private void BtnRefreshOutputs_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("issue 4");
    private void CboOutputDevice_SelectionChanged(object sender, SelectionChangedEventArgs e) => throw new NotImplementedException("issue 4");
    private void CboAudioParam_SelectionChanged(object sender, SelectionChangedEventArgs e) => throw new NotImplementedException("issue 4");
    private void CboAudioProcessing_Changed(object sender, SelectionChangedEventArgs e) => throw new NotImplementedException("issue 4");
    private void SldGain_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) => throw new NotImplementedException("issue 4");
    private void BtnGainReset_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("issue 4");
    private void CboProtocolType_SelectionChanged(object sender, SelectionChangedEventArgs e) => throw new NotImplementedException("issue 4");
    private void ServerField_Changed(object sender, RoutedEventArgs e) => throw new NotImplementedException("issue 4");
    private void TxtStreamKeyPlain_TextChanged(object sender, TextChangedEventArgs e) => throw new NotImplementedException("issue 4");
    private void CboSrtOption_Changed(object sender, SelectionChangedEventArgs e) => throw new NotImplementedException("issue 4");
    private void UpdateServerFieldsVisibility() => throw new NotImplementedException("issue 4");
    private void UpdateUrlPreview() => throw new NotImplementedException("issue 4");
    private void BtnTestConnection_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("issue 4");
    private void BtnOpenFirewall_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("issue 4");
    private void UpdateModeUi() => throw new NotImplementedException("issue 4");
    private void BtnModeTx_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("issue 4");
    private void BtnModeRx_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("issue 4");
    private void BtnBrowseMetadata_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("issue 4");
    private void FailoverSetting_Changed(object sender, RoutedEventArgs e) => throw new NotImplementedException("issue 4");
    private void LstRxPlaylist_SelectionChanged(object sender, SelectionChangedEventArgs e) => throw new NotImplementedException("issue 4");
    private void BtnRxAddUrl_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("issue 4");
    private void BtnRxAddFiles_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("issue 4");
    private void BtnRxAddFolder_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("issue 4");
    private void BtnRxUp_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("issue 4");
    private void BtnRxDown_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("issue 4");
    private void BtnRxRemove_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("issue 4");
    private void RefreshRxPlaylist(int select = -1) => throw new NotImplementedException("issue 4");
}
