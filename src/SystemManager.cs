using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace EvvaDor;

/// <summary>Instalación en la carpeta propia y arranque con Windows.</summary>
public static class SystemManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "EvvaDor";

    /// <summary>
    /// %LocalAppData%\Programs\RENTATEC Studio. Never ...\Programs\EvvaDor: App takes that folder
    /// for the old Inno Setup install and runs its uninstaller, which would delete this copy.
    /// </summary>
    private static readonly string InstallDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "RENTATEC Studio");

    private static string InstalledExe => Path.Combine(InstallDir, Path.GetFileName(Environment.ProcessPath!));

    /// <summary>Si este proceso corre desde la carpeta de instalación.</summary>
    public static bool RunsFromInstallDir() => string.Equals(
        Path.TrimEndingDirectorySeparator(AppDomain.CurrentDomain.BaseDirectory), InstallDir, StringComparison.OrdinalIgnoreCase);

    public static bool IsAutoStartEnabled()
    {
        // Se lee al mostrar la config en el arranque: un registro ilegible cuenta como apagado.
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(RunValue) != null;
        }
        catch
        {
            return false;
        }
    }

    public static void SetAutoStart(bool enabled)
    {
        if (enabled) EscribirArranque(Environment.ProcessPath!);
        else
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            key.DeleteValue(RunValue, throwOnMissingValue: false);
        }
    }

    private static void EscribirArranque(string exe)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        key.SetValue(RunValue, $"\"{exe}\"");
    }

    /// <summary>Copia la carpeta del programa que corre a la de instalación. False y el motivo si no pudo.</summary>
    public static bool InstallApplication(out string msg)
    {
        // Copiarse sobre sí mismo falla con los archivos en uso.
        if (RunsFromInstallDir())
        {
            msg = "El programa ya corre desde su carpeta de instalación (" + InstallDir + ").";
            return false;
        }
        try
        {
            string origen = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var file in Directory.GetFiles(origen, "*", SearchOption.AllDirectories))
            {
                string destino = Path.Combine(InstallDir, Path.GetRelativePath(origen, file));
                Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
                File.Copy(file, destino, overwrite: true);
            }
            // Si arrancaba con Windows, desde ahora arranca la copia instalada.
            if (IsAutoStartEnabled()) EscribirArranque(InstalledExe);
            msg = "";
            return true;
        }
        catch (Exception ex)
        {
            msg = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// The installed copy must not start while this process still holds the single-instance
    /// mutex, or it would only signal this one and quit. PowerShell waits for this process to end
    /// and then starts it, from its own folder.
    /// </summary>
    public static void RelaunchFromInstalled()
    {
        string exe = InstalledExe.Replace("'", "''");
        Process.Start(new ProcessStartInfo("powershell.exe",
            $"-NoProfile -NonInteractive -WindowStyle Hidden -Command \"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; Start-Process -FilePath '{exe}'\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = InstallDir
        });
    }
}
