using System.Windows;

namespace EvvaDor;

public partial class MainWindow : Window
{
    private void LoadRecordings() => throw new NotImplementedException("issue 9");
    private void BtnRecordToggle_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("issue 9");
    private void RecordSetting_Changed(object sender, RoutedEventArgs e) => throw new NotImplementedException("issue 9");
    private void BtnBrowseRecordFolder_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("issue 9");
    private void BtnOpenRecFolder_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("issue 9");
    private void BtnRefreshRecordings_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("issue 9");
}
