using System.Windows;

namespace EvvaDor;

/// <summary>Pide un texto en un modal con el estilo de <see cref="RentatecDialog"/>.</summary>
public class InputDialog : Window
{
    /// <summary>El texto escrito, o "" si se cancela.</summary>
    public static string Ask(Window owner, string title, string prompt, string suggestion) => throw new NotImplementedException("issue 4");
}
