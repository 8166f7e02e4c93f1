using System.IO;

namespace EvvaDor;

/// <summary>El registro en disco (<c>log.txt</c> en la carpeta de datos), para revisar lo que pasó.</summary>
public static class FileLog
{
    private static readonly object _lock = new();

    /// <summary>Agrega una línea con fecha y hora. Se puede llamar desde cualquier hilo y nunca lanza.</summary>
    public static void Write(string message)
    {
        try
        {
            lock (_lock)
                File.AppendAllText(Path.Combine(App.AppDataPath, "log.txt"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch { /* el log nunca rompe la app */ }
    }
}
