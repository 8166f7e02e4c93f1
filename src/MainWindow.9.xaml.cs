using System.Net.Http;
using System.Windows;

namespace EvvaDor;

public partial class MainWindow : Window
{
    private static HttpClient CrearHttpFront() => throw new NotImplementedException("issue 10");
    /// <summary>Muestra la pantalla simple o la ventana completa según <c>UiMode</c>.</summary>
    private void AplicarModoUi() => throw new NotImplementedException("issue 10");
    /// <summary>Vuelve a pintar la pantalla simple con la estación activa.</summary>
    private void ActualizarFront() => throw new NotImplementedException("issue 10");
    private void Menu_FrontMode_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("issue 10");
    private void BtnFrontStart_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("issue 10");
    private void BtnFrontPlayer_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("issue 10");
    private void BtnFrontCopy_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("issue 10");
    private void BtnFrontAdvanced_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("issue 10");
}
