namespace EvvaDor;

/// <summary>Instalación en la carpeta propia y arranque con Windows.</summary>
public static class SystemManager
{
    public static bool IsAutoStartEnabled() => throw new NotImplementedException("issue 3");
    public static void SetAutoStart(bool enabled) => throw new NotImplementedException("issue 3");
    public static bool InstallApplication(out string msg) => throw new NotImplementedException("issue 3");
    public static void RelaunchFromInstalled() => throw new NotImplementedException("issue 3");
}
