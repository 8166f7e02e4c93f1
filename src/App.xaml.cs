using System.Windows;

namespace EvvaDor
{
    public partial class App : Application
    {
        /// <summary>
        /// A static constructor runs before OnStartup and before any window, which is early enough
        /// to catch the install and update hooks.
        /// </summary>
        static App()
        {
            // Velopack tiene que arrancar antes de nada: atiende los eventos de instalar/actualizar
            // (primera vez, update, desinstalar). Si no, esas acciones abren la app sin más.
            Velopack.VelopackApp.Build().Run();
        }

        /// <summary>
        /// Starts at the roaming folder, and PrepareAppData can replace it with the path from
        /// --appdata.
        /// </summary>
        public static string AppDataPath { get; private set; }
            = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "RENTATEC Studio");

        public static bool IsTestInstance { get; private set; }

        private const string MutexName = "EvvaDor_UnaSolaInstancia";
        private const string ShowEventName = "EvvaDor_Mostrar";
        private static System.Threading.Mutex? _mutex;
        public static System.Threading.EventWaitHandle? ShowSignal;

        private static string CrashLogPath => System.IO.Path.Combine(AppDataPath, "crash.log");
        private static string CrashStampPath => System.IO.Path.Combine(AppDataPath, "crash.stamp");

        /// <summary>Lee <c>--appdata &lt;ruta&gt;</c> (carpeta propia para una prueba sin tocar la
        /// instalación normal) y deja lista la config: la nueva si existe, o la traída de la
        /// versión o instalación anterior.</summary>
        private static void PrepareAppData(string[] args)
        {
            // The loop stops one short of the end so that args[i + 1] always exists. A trailing
            // --appdata with no value is ignored, and when the flag appears more than once the
            // last one wins.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], "--appdata", System.StringComparison.OrdinalIgnoreCase))
                {
                    AppDataPath = args[i + 1];
                    IsTestInstance = true;
                }
            }
            System.IO.Directory.CreateDirectory(AppDataPath);
            // A test folder never migrates an old config and never uninstalls anything, so the
            // normal install is left alone.
            if (IsTestInstance) return;

            string destino = System.IO.Path.Combine(AppDataPath, "config.json");
            if (System.IO.File.Exists(destino)) { QuitarInstalacionVieja(); return; }

            var candidatos = new[]
            {
                // La config que haya quedado junto al ejecutable.
                System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "config.json"),
                // La instalación de Inno Setup.
                System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                                       "Programs", "EvvaDor", "config.json"),
            };
            foreach (var orig in candidatos)
            {
                try
                {
                    if (System.IO.File.Exists(orig))
                    {
                        // Copy throws when the target already exists. That cannot happen here
                        // because destino was checked just above. The first candidate found wins.
                        System.IO.File.Copy(orig, destino);
                        FileLog.Write($"Configuración traída de {orig}");
                        break;
                    }
                }
                catch { }
            }
            // Runs even when nothing was migrated, so the old install is removed on every normal
            // start until it is gone.
            QuitarInstalacionVieja();
        }

        /// <summary>Quita en silencio la instalación vieja de Inno Setup (ejecuta su desinstalador)
        /// para que no queden dos copias de la app.</summary>
        private static void QuitarInstalacionVieja()
        {
            try
            {
                string viejo = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                                                     "Programs", "EvvaDor");
                string uninst = System.IO.Path.Combine(viejo, "unins000.exe");
                if (!System.IO.File.Exists(uninst)) return;
                // Si la app corre desde la instalación vieja, no se desinstala a sí misma.
                if (System.AppDomain.CurrentDomain.BaseDirectory.StartsWith(viejo, System.StringComparison.OrdinalIgnoreCase)) return;
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uninst,
                    "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART") { UseShellExecute = false });
                FileLog.Write("Instalación vieja (EvvaDor) desinstalada en silencio");
            }
            catch (System.Exception ex) { FileLog.Write("No se pudo quitar la instalación vieja: " + ex.Message); }
        }

        /// <summary>Hash que no cambia entre procesos, para que dos arranques con la misma
        /// carpeta de prueba compartan el nombre del mutex.</summary>
        private static string StableHash(string text)
        {
            // These are the 32-bit FNV-1a offset basis and prime. string.GetHashCode is randomised
            // per process, so it cannot be used for a name shared across processes.
            uint hash = 2166136261;
            foreach (char ch in text)
                hash = unchecked((hash ^ ch) * 16777619);
            return hash.ToString();
        }

        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            // Must run before the mutex is built, because the name suffix depends on the final
            // AppDataPath.
            PrepareAppData(e.Args);
            string suffix = IsTestInstance
                ? "_" + StableHash(AppDataPath.ToLowerInvariant())
                : "";
            // initiallyOwned true with a named mutex. primeraVez is false when another process
            // with the same name already holds it.
            _mutex = new System.Threading.Mutex(true, MutexName + suffix, out bool primeraVez);
            if (!primeraVez)
            {
                // Ya hay una corriendo: le pedimos que se muestre y nos cerramos en silencio.
                try
                {
                    // Throws if the first instance has not created the event yet. The signal is
                    // then simply lost and this copy still exits.
                    using var ev = System.Threading.EventWaitHandle.OpenExisting(ShowEventName + suffix);
                    ev.Set();
                }
                catch { }
                // WPF loads the StartupUri after OnStartup returns even once Shutdown is asked for;
                // cancelling that first navigation keeps this copy from creating the window.
                Navigating += (_, nav) => nav.Cancel = true;
                System.Windows.Application.Current.Shutdown(0);
                return;
            }
            // AutoReset lets each Set wake exactly one waiter, once.
            ShowSignal = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, ShowEventName + suffix);

            // Called only on the first instance, so a second copy never opens the StartupUri
            // window.
            base.OnStartup(e);

            // Handled = true stops WPF from terminating on its own before HandleCrash has run.
            DispatcherUnhandledException += (s, ev) => { HandleCrash(ev.Exception); ev.Handled = true; };
            // This event cannot stop the process from ending, so HandleCrash only gets a chance to
            // log and relaunch. ExceptionObject can be a non-Exception, which leaves ex null.
            System.AppDomain.CurrentDomain.UnhandledException += (s, ev) => HandleCrash(ev.ExceptionObject as System.Exception);
        }

        private void HandleCrash(System.Exception? ex)
        {
            // En vez de dejar la app cerrada sola: queda registrado, y se arranca una sola vez
            // (si viene de otro crash en los últimos 2 minutos, cierra de una para no hacer bucle).
            try
            {
                System.IO.File.AppendAllText(CrashLogPath, $"[{System.DateTime.Now:yyyy-MM-dd HH:mm:ss}] CRASH: {ex}\r\n\r\n");
            }
            catch { }

            // The stamp is read before it is rewritten. A second crash within 2 minutes finds a
            // fresh stamp and exits without relaunching, which stops a crash loop.
            bool relanzar = true;
            try
            {
                if (System.IO.File.Exists(CrashStampPath) &&
                    (System.DateTime.UtcNow - System.IO.File.GetLastWriteTimeUtc(CrashStampPath)).TotalMinutes < 2)
                    relanzar = false;
                System.IO.File.WriteAllText(CrashStampPath, System.DateTime.UtcNow.ToString("o"));
            }
            catch { }

            if (relanzar)
            {
                try
                {
                    string exe = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? "";
                    // The new copy must not find this one's mutex, or it signals us and quits.
                    _mutex?.Dispose();
                    // Con los mismos argumentos: una prueba con --appdata vuelve a su carpeta.
                    if (exe.Length > 0)
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, System.Environment.GetCommandLineArgs()[1..]) { UseShellExecute = true });
                }
                catch { }
            }

            // Shutdown can throw when called off the UI thread or with no Application, so
            // Environment.Exit is the fallback.
            try { System.Windows.Application.Current.Shutdown(1); }
            catch { System.Environment.Exit(1); }
        }
    }
}
