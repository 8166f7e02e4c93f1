using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace EvvaDor;

/// <summary>Pide un texto en un modal con el estilo de <see cref="RentatecDialog"/>.</summary>
public class InputDialog : Window
{
    private readonly TextBox _txt;

    /// <summary>El texto escrito, o "" si se cancela.</summary>
    public static string Ask(Window owner, string title, string prompt, string suggestion)
    {
        var dialog = new InputDialog(owner, title, prompt, suggestion);
        return dialog.ShowDialog() == true ? dialog._txt.Text : "";
    }

    private InputDialog(Window owner, string title, string prompt, string suggestion)
    {
        Owner = owner;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.Height;
        Width = 440;
        // Misma paleta que RentatecDialog (recursos del tema, o la marca RENTATEC por defecto).
        Brush Res(string key, Color fallback)
            => (owner?.TryFindResource(key) as Brush) ?? new SolidColorBrush(fallback);
        var panelBg = Res("PanelBackground", Color.FromRgb(39, 46, 49));
        var border = Res("PanelBorder", Color.FromRgb(64, 75, 80));
        var inputBg = Res("InputBackground", Color.FromRgb(20, 24, 26));
        var textMain = Res("PrimaryText", Color.FromRgb(250, 250, 250));
        var accent = Res("SelectionBrush", Color.FromRgb(36, 156, 211));

        var txtTitle = new TextBlock
        {
            Text = title, FontSize = 14, FontWeight = FontWeights.Black, Foreground = accent,
            Margin = new Thickness(0, 0, 0, 10)
        };
        var txtPrompt = new TextBlock
        {
            Text = prompt, FontSize = 13, Foreground = textMain,
            TextWrapping = TextWrapping.Wrap, LineHeight = 19, Margin = new Thickness(0, 0, 0, 8)
        };
        _txt = new TextBox
        {
            Text = suggestion ?? "", FontSize = 13, Padding = new Thickness(6, 5, 6, 5),
            Background = inputBg, Foreground = textMain, CaretBrush = textMain,
            BorderBrush = border, BorderThickness = new Thickness(1)
        };
        Button MakeBtn(string text, bool isPrimary) => new Button
        {
            Content = text, MinWidth = 110, Padding = new Thickness(16, 8, 16, 8),
            FontWeight = FontWeights.Bold, FontSize = 12, Cursor = Cursors.Hand,
            BorderThickness = new Thickness(isPrimary ? 0 : 1),
            BorderBrush = border,
            Background = isPrimary ? accent : inputBg,
            Foreground = isPrimary ? Brushes.White : textMain,
            Margin = new Thickness(isPrimary ? 8 : 0, 0, 0, 0)
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        var btnCancel = MakeBtn("Cancelar", false);
        btnCancel.Click += (s, e) => { DialogResult = false; };
        buttons.Children.Add(btnCancel);
        var btnOk = MakeBtn("Aceptar", true);
        btnOk.Click += (s, e) => { DialogResult = true; };
        buttons.Children.Add(btnOk);

        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(txtTitle);
        panel.Children.Add(txtPrompt);
        panel.Children.Add(_txt);
        panel.Children.Add(buttons);
        var card = new Border
        {
            Background = panelBg, BorderBrush = border, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Child = panel,
            Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 24, ShadowDepth = 4, Opacity = 0.45 }
        };
        Content = new Border { Padding = new Thickness(14), Child = card };
        card.MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
        // Enter acepta lo escrito; Escape cancela.
        KeyDown += (s, e) =>
        {
            if (e.Key == Key.Escape) DialogResult = false;
            else if (e.Key == Key.Enter) DialogResult = true;
        };
        Loaded += (s, e) => { _txt.Focus(); _txt.SelectAll(); };
    }
}
