using System.Linq;
using System.Windows;
using Microsoft.Win32;

namespace EvvaDor.Services;

/// <summary>
/// Claro (el ya probado) y Oscuro. Ningún color vigente cambia: los dos conjuntos
/// reutilizan las mismas claves, así que las ventanas no se tocan. Seguir al
/// sistema escucha el cambio de modo de Windows y se redibuja solo.
/// </summary>
public static class ThemeService
{
    private const string LightUri = "Themes/Colors.Light.xaml";
    private const string DarkUri = "Themes/Colors.Dark.xaml";

    public static bool IsLight { get; private set; }

    public static string Mode { get; private set; } = "Sistema";
    private static bool _subscribed;

    public static void Apply(string mode)
    {
        // A blank mode counts as "Sistema"; any unknown value also follows Windows through the
        // switch default.
        Mode = string.IsNullOrWhiteSpace(mode) ? "Sistema" : mode;
        bool light = Mode switch
        {
            "Claro" => true,
            "Oscuro" => false,
            _ => WindowsUsesLight()
        };
        IsLight = light;

        var merged = Application.Current.Resources.MergedDictionaries;
        var next = new ResourceDictionary
        {
            Source = new Uri(light ? LightUri : DarkUri, UriKind.Relative)
        };
        // The current colour dictionary is found by its "Themes/Colors." source and replaced at
        // the same index, so other merged dictionaries keep their order; the first time it is
        // inserted at 0.
        var current = merged.FirstOrDefault(d =>
            d.Source != null && d.Source.OriginalString.Contains("Themes/Colors.", StringComparison.OrdinalIgnoreCase));
        if (current != null) merged[merged.IndexOf(current)] = next;
        else merged.Insert(0, next);

        // Apply runs again on every system change, so the flag keeps the handler from being added
        // more than once.
        if (_subscribed) return;
        _subscribed = true;
        // El listener queda para toda la vida de la app: el tema es el único
        // consumidor global y su dueño es Application.
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            // SystemEvents raises this off the UI thread, so resources are changed through the
            // Dispatcher; a fixed Claro/Oscuro choice ignores system changes.
            if (Mode == "Sistema" && e.Category == UserPreferenceCategory.General)
                Application.Current?.Dispatcher.Invoke(() => Apply("Sistema"));
        };
    }

    private static bool WindowsUsesLight()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key, a non-int value or any error means dark.
            return key?.GetValue("AppsUseLightTheme") is int i && i == 1;
        }
        catch
        {
            return false;
        }
    }
}
