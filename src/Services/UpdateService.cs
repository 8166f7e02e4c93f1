using Velopack;
using Velopack.Sources;

namespace EvvaDor.Services;

/// <summary>
/// Actualizaciones por Velopack desde <see cref="FeedUrl"/>.
/// Descarga en segundo plano sin molestar al operador; cuando ya está lista, la
/// actualización queda aplicada al cerrar RENTATEC Studio y en el próximo arranque.
/// </summary>
public sealed class UpdateService
{
    public const string FeedUrl = "https://updates.example/descargas/stable/";

    private readonly UpdateManager? _manager;
    private System.Threading.Timer? _timer;
    private int _busy;

    public UpdateService()
    {
        // En el ejecutable crudo (sin instalar por Velopack) no hay manager ni intentos.
        try
        {
            var manager = new UpdateManager(new SimpleWebSource(FeedUrl));
            // Only an installed copy keeps a manager; otherwise Activo is false and every method
            // returns early.
            if (manager.IsInstalled) _manager = manager;
        }
        catch (Exception ex)
        {
            FileLog.Write("Actualizaciones: no disponibles (" + ex.Message + ")");
        }
    }

    public bool Activo => _manager != null;

    /// <summary>Versión ya descargada y lista para instalar al cerrar; null si no hay.</summary>
    public VelopackAsset? Pending { get; private set; }

    /// <summary>Se dispara cuando una actualización queda lista para aplicar.</summary>
    public event Action? Ready;

    /// <summary>Primera revisión al minuto del arranque y cada seis horas.</summary>
    public void Start()
    {
        if (_manager == null) return;
        _timer = new System.Threading.Timer(
            _ => _ = CheckAsync(),
            null, TimeSpan.FromMinutes(1), TimeSpan.FromHours(6));
    }

    private async Task CheckAsync()
    {
        // _busy keeps a slow check from overlapping the next tick, and once an update is Pending
        // no further checks run.
        if (_manager == null || Pending != null || Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            var info = await _manager.CheckForUpdatesAsync();
            if (info == null) return;
            FileLog.Write($"Actualizaciones: bajando la versión {info.TargetFullRelease.Version}");
            await _manager.DownloadUpdatesAsync(info);
            // Pending is set only after the download finishes, so the apply methods never see a
            // partly downloaded release.
            Pending = info.TargetFullRelease;
            FileLog.Write($"Actualizaciones: la versión {Pending.Version} se instala al cerrar RENTATEC Studio");
            Ready?.Invoke();
        }
        catch (Exception ex)
        {
            FileLog.Write("Actualizaciones: no se pudo buscar (" + ex.Message + ")");
        }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    /// <summary>Instala ahora y reinicia la aplicación.</summary>
    public void ApplyNowAndRestart()
    {
        if (_manager == null || Pending == null) return;
        FileLog.Write($"Actualizaciones: se instala la versión {Pending.Version} ahora y se reinicia RENTATEC Studio");
        // The timer is stopped first so that no check starts while the update is being applied.
        _timer?.Dispose();
        _manager.ApplyUpdatesAndRestart(Pending);
    }

    /// <summary>Al cerrar por completo, deja la actualización aplicada para el próximo arranque.</summary>
    public void ApplyOnExit()
    {
        if (_manager == null || Pending == null) return;
        try
        {
            _timer?.Dispose();
            // Silent, with no restart: the update is installed after the process exits and takes
            // effect on the next manual start.
            _manager.WaitExitThenApplyUpdates(Pending, silent: true, restart: false);
        }
        catch (Exception ex)
        {
            FileLog.Write("Actualizaciones: no se pudo dejar lista la instalación (" + ex.Message + ")");
        }
    }
}
