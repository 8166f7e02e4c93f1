using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace EvvaDor
{
    /// <summary>
    /// Diálogo modal con el estilo de la app (borde redondeado, títulos en azul RENTATEC)
    /// en lugar del MessageBox de Windows, que sale blanco y es más propio de Windows 7.
    /// </summary>
    public class RentatecDialog : Window
    {
        /// <summary>
        /// Returns true only when the primary button or Enter closes the dialog; Escape, the
        /// secondary button and closing by any other means all give false.
        /// </summary>
        public static bool Confirm(Window owner, string title, string message, string yes = "Sí", string no = "Cancelar")
            => new RentatecDialog(owner, title, message, yes, no).ShowDialog() == true;
        /// <summary>
        /// Has no secondary button, so Enter also closes it with a true result that callers ignore.
        /// </summary>
        public static void Info(Window owner, string title, string message)
            => new RentatecDialog(owner, title, message, "Entendido", null).ShowDialog();
        public static void Warn(Window owner, string title, string message)
            => new RentatecDialog(owner, title, message, "Entendido", null, Color.FromRgb(245, 158, 11)).ShowDialog();
        public static void Error(Window owner, string title, string message)
            => new RentatecDialog(owner, title, message, "Entendido", null, Color.FromRgb(239, 68, 68)).ShowDialog();

        /// <summary>
        /// A null secondary leaves one button, which changes what Enter returns. A null titleColor
        /// uses the accent for both the title and the primary button. An input box (InputDialog)
        /// goes under the message.
        /// </summary>
        internal RentatecDialog(Window owner, string title, string message, string primary, string? secondary, Color? titleColor = null, TextBox? input = null)
        {
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            WindowStyle = WindowStyle.None;
            // Transparency needs WindowStyle None. Together they let the rounded card and its
            // shadow show with no system frame around it.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.NoResize;
            // Width stays fixed at 440, and the height grows with the wrapped message.
            SizeToContent = SizeToContent.Height;
            Width = 440;

            // Paleta de la app (recurso StudioTheme); si no está disponible, la marca RENTATEC por defecto.
            Brush Res(string key, Color fallback)
                => (owner?.TryFindResource(key) as Brush) ?? new SolidColorBrush(fallback);
            var panelBg = Res("PanelBackground", Color.FromRgb(39, 46, 49));
            var border = Res("PanelBorder", Color.FromRgb(64, 75, 80));
            var inputBg = Res("InputBackground", Color.FromRgb(20, 24, 26));
            var textMain = Res("PrimaryText", Color.FromRgb(250, 250, 250));
            var accent = Res("SelectionBrush", Color.FromRgb(36, 156, 211)); // azul RENTATEC
            // Warn and Error colour the title and the primary button alike, so severity shows in
            // both places.
            var titleBrush = titleColor.HasValue ? new SolidColorBrush(titleColor.Value) : accent;

            var txtTitle = new TextBlock
            {
                Text = title, FontSize = 14, FontWeight = FontWeights.Black, Foreground = titleBrush,
                Margin = new Thickness(0, 0, 0, 10)
            };
            var txtMessage = new TextBlock
            {
                Text = message, FontSize = 13, Foreground = textMain,
                TextWrapping = TextWrapping.Wrap, LineHeight = 19
            };

            Button MakeBtn(string text, bool isPrimary) => new Button
            {
                Content = text, MinWidth = 110, Padding = new Thickness(16, 8, 16, 8),
                FontWeight = FontWeights.Bold, FontSize = 12, Cursor = Cursors.Hand,
                BorderThickness = new Thickness(isPrimary ? 0 : 1),
                BorderBrush = border,
                Background = isPrimary ? titleBrush : inputBg,
                Foreground = isPrimary ? Brushes.White : textMain,
                Margin = new Thickness(isPrimary ? 8 : 0, 0, 0, 0)
            };

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
            // The secondary button is added first so it sits to the left of the primary one.
            if (secondary != null)
            {
                var btnNo = MakeBtn(secondary, false);
                btnNo.Click += (s, e) => { DialogResult = false; };
                buttons.Children.Add(btnNo);
            }
            var btnOk = MakeBtn(primary, true);
            btnOk.Click += (s, e) => { DialogResult = true; };
            buttons.Children.Add(btnOk);

            var panel = new StackPanel { Margin = new Thickness(22) };
            panel.Children.Add(txtTitle);
            panel.Children.Add(txtMessage);
            if (input != null)
            {
                input.Margin = new Thickness(0, 10, 0, 0);
                input.Background = inputBg; input.Foreground = textMain; input.CaretBrush = textMain; input.BorderBrush = border;
                panel.Children.Add(input);
            }
            panel.Children.Add(buttons);

            var card = new Border
            {
                Background = panelBg, BorderBrush = border, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), Child = panel,
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 24, ShadowDepth = 4, Opacity = 0.45 }
            };

            // The outer padding keeps room for the drop shadow, which would be clipped at the edge
            // of a transparent window.
            Content = new Border { Padding = new Thickness(14), Child = card };

            // DragMove throws when the left button is no longer pressed, so that error is
            // swallowed.
            card.MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };

            KeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    DialogResult = false;
                }
                else if (e.Key == Key.Enter)
                {
                    // With two buttons, Enter cancels and never confirms by mistake. With one
                    // button, or to accept what was typed in the input box, Enter accepts.
                    DialogResult = secondary == null || input != null;
                }
            };

            // Focus goes to the primary button so that Space activates it straight away; with an
            // input box, to the box with its text selected.
            Loaded += (s, e) => { if (input == null) btnOk.Focus(); else { input.Focus(); input.SelectAll(); } };
        }
    }
}
