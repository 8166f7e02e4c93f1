using System.Windows;
using System.Windows.Controls;

namespace EvvaDor;

/// <summary>Pide un texto en un modal con el estilo de <see cref="RentatecDialog"/>.</summary>
public static class InputDialog
{
    /// <summary>El texto escrito, o null si se cancela.</summary>
    public static string? Ask(Window owner, string title, string prompt, string suggestion)
    {
        var txt = new TextBox { Text = suggestion ?? "", FontSize = 13, Padding = new Thickness(6, 5, 6, 5) };
        return new RentatecDialog(owner, title, prompt, "Aceptar", "Cancelar", input: txt).ShowDialog() == true ? txt.Text : null;
    }
}
