using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace EvvaDor
{
    /// <summary>
    /// El receptor con playlist: en vez de ser siempre el audiolink, repite
    /// una lista de fuentes en orden. Si una señal cae o queda muda, se salta
    /// y sigue solo; cuando la señal vuelve y se sostiene, la escucha retoma
    /// ahí en vez de seguir con lo demás. Cuando termina la lista, vuelve a empezar.
    /// Una fuente es una señal (el audiolink o una URL de audio o video) o un
    /// archivo del PC; una carpeta cuenta como un archivo a la vez, sorteado.
    /// </summary>
    public sealed class ReceptorPlaylist
    {
        internal const int SampleRate = 48_000;
        internal const int Channels = 2;
        private static readonly TimeSpan Colchon = TimeSpan.FromMilliseconds(500);
        // Tope del colchón: si el buffer se llena más rápido de lo que se vacía,
        // se poda lo más viejo primero para no sumarle segundos al delay.
        private static readonly TimeSpan ColchonMaximo = TimeSpan.FromMilliseconds(3000);
        // No se vuelve a una señal recién aparecida: antes se la tantea
        // exigiéndole estos segundos seguidos de estabilidad.
        private const int SegundosParaVolver = 10;
        private const int EsperaTanteo = 5;
        // Pico mínimo que cuenta como audio y no como silencio.
        private const float UmbralAudible = 0.0015f;

        private readonly Station _st;
        private readonly Action<string> _log;
        private readonly Action<string, string, string> _onStats;
        private readonly Action<bool> _onState;
        private readonly Action<bool> _onEnlace;
        private readonly Action<float, float> _onPeaks;
        private readonly Action<string> _onSonando;
        private readonly string _ffmpeg = FFmpegEncoder.Ruta;

        private CancellationTokenSource? _cts;
        private CancellationTokenSource? _itemCts;
        private Process? _proc;
        private WasapiOut? _out;
        private BufferedWaveProvider? _pcm;
        private bool _sonando;
        private bool? _enlaceOk;
        private readonly object _lock = new();

        private volatile int _actual = -1;
        // Índice de la señal a la que el bucle tiene que volver, puesto por el
        // tanteo; -1 si no hay ninguna.
        private int _volverA = -1;
        private readonly Dictionary<string, DateTime> _caidas = new();
        private readonly Dictionary<string, Queue<string>> _bolsas = new();
        private SenalLista? _enEspera;
        private readonly Random _azar = new();

        public bool IsRunning { get; private set; }
        public int Actual => _actual;
        /// <summary>El PCM de lo que suena (float 48 kHz estéreo), tal como sale del ffmpeg.</summary>
        public event Action<byte[], int>? Pcm;

        public ReceptorPlaylist(Station st, Action<string> log, Action<string, string, string> onStats,
                                Action<bool> onState, Action<bool> onEnlace, Action<float, float> onPeaks,
                                Action<string> onSonando)
        {
            _st = st; _log = log; _onStats = onStats; _onState = onState; _onEnlace = onEnlace; _onPeaks = onPeaks; _onSonando = onSonando;
        }

        public void Start()
        {
            if (IsRunning) return;
            _cts = new CancellationTokenSource();
            IsRunning = true;
            _onState(true);
            var ct = _cts.Token;
            _ = Task.Run(() => Bucle(ct));
            // El tanteo corre aparte y vigila las señales de la lista que
            // están antes de la que suena.
            _ = Task.Run(() => Tanteo(ct));
        }

        public void Stop()
        {
            _cts?.Cancel();
            Matar(_proc);
            // Una señal preparada por el tanteo ya no la va a tomar nadie.
            Descartar(Interlocked.Exchange(ref _enEspera, null));
            CerrarSalida();
            IsRunning = false;
            _onState(false);
        }

        /// <summary>Si la fuente de ese índice está marcada como caída.</summary>
        public bool EstaCaida(int indice)
        {
            var fuentes = Fuentes();
            // An index out of range returns false.
            return indice >= 0 && indice < fuentes.Count && CaidaViva(fuentes[indice]);
        }

        // ---------------- la lista ----------------

        private sealed record Fuente(string Tipo, string Ruta, string Nombre)
        {
            // Todo lo que es audio que viene de alguna parte: el audiolink y las
            // URLs, directas o de un sitio de video. Lo demás son archivos del PC.
            public bool EsSenal => Tipo is "enlace" or "url";
            /// <summary>
            /// Two entries with the same type and path share one down mark.
            /// </summary>
            public string Clave => Tipo + "|" + Ruta;
        }

        private List<Fuente> Fuentes()
        {
            // Index 0 is always the station link. That is why index 0 drives the link
            // notifications and is never probed.
            var l = new List<Fuente> { new("enlace", _st.GetReceiveUrl(), "Enlace de la estación") };
            // Sin la casilla de respaldo, el receptor vive solo de su enlace.
            if (_st.FailoverEnabled)
                foreach (var it in _st.RxPlaylist ?? new())
                    if (!string.IsNullOrWhiteSpace(it.Ruta)) l.Add(new(it.Tipo, it.Ruta.Trim(), it.Nombre));
            return l;
        }

        private bool CaidaViva(Fuente f)
        {
            lock (_lock) return _caidas.ContainsKey(f.Clave);
        }

        private void MarcarCaida(Fuente f)
        {
            lock (_lock) _caidas[f.Clave] = DateTime.UtcNow;
        }

        private void QuitarCaida(Fuente f)
        {
            lock (_lock) _caidas.Remove(f.Clave);
        }

        // ---------------- el bucle ----------------

        private async Task Bucle(CancellationToken ct)
        {
            var i = 0;
            var fallosSeguidos = 0;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var fuentes = Fuentes();
                    // A return requested by the probe overrides the normal order. An index past
                    // the end, including after the list shrank, wraps to 0.
                    var volver = Interlocked.Exchange(ref _volverA, -1);
                    var lista = Interlocked.Exchange(ref _enEspera, null);
                    if (volver >= 0 && volver < fuentes.Count) i = volver;
                    if (i >= fuentes.Count) i = 0;

                    var f = fuentes[i];
                    // A prepared process is used only if it belongs to the source about to play
                    // and that source is still a signal. Otherwise it is killed.
                    if (lista is not null && (lista.Indice != i || !f.EsSenal))
                    {
                        Descartar(lista);
                        lista = null;
                    }

                    // Una señal caída se salta mientras haya otra cosa que pueda
                    // sonar; si no queda nada más, se prueba igual.
                    if (f.EsSenal && CaidaViva(f) && HayOtraCosa(fuentes, i)) { i++; continue; }

                    _actual = i;
                    var (fin, sono) = f.EsSenal
                        ? await TocarSenal(f, i, ct, lista)
                        : await TocarArchivo(f, ct);

                    // Lo que llegó a sonar corta la racha de fallos.
                    if (sono) fallosSeguidos = 0;

                    switch (fin)
                    {
                        case Fin.Detenido: return;
                        case Fin.Termino:
                            i++; break;             // fin natural: a lo siguiente
                        case Fin.Fallo:
                            if (f.EsSenal) MarcarCaida(f);
                            i++;
                            // Una vuelta entera sin que nada responda: se olvidan las
                            // caídas y se vuelve a empezar desde el principio.
                            if (++fallosSeguidos >= fuentes.Count)
                            {
                                _log("Playlist: ninguna fuente respondió en toda la vuelta; reintento en 3 s.");
                                _onSonando("Sin señal · reintentando…");
                                await Task.Delay(3000, ct);
                                lock (_lock) _caidas.Clear();
                                fallosSeguidos = 0;
                                i = 0;
                            }
                            break;
                        // i is left unchanged, so the next pass reads the _volverA set by the
                        // probe.
                        case Fin.Relevo:
                            break;                  // el tanteo ya puso a dónde volver
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    _log($"Playlist: error inesperado ({ex.Message}); sigo con lo próximo.");
                    // An unexpected error skips to the next source after a 1 s pause. Cancellation
                    // during that pause ends the loop.
                    i++;
                    try { await Task.Delay(1000, ct); }
                    catch { break; }
                }
            }
        }

        private bool HayOtraCosa(List<Fuente> fuentes, int salvo)
        {
            for (var k = 0; k < fuentes.Count; k++)
                if (k != salvo && (!fuentes[k].EsSenal || !CaidaViva(fuentes[k]))) return true;
            return false;
        }

        // ---------------- tocar una señal hasta que cae ----------------

        private async Task<(Fin fin, bool sono)> TocarSenal(Fuente f, int indice, CancellationToken ct, SenalLista? lista = null)
        {
            // Linked to the receiver token so Stop also ends the item. The probe can still cancel
            // just this item through _itemCts.
            var itemCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                _itemCts = itemCts;
                // The no-signal wait is at least 3 s. A silence setting of 0 turns silence
                // detection off.
                var espera = Math.Max(3, _st.FailoverSeconds);
                var silencio = Math.Max(0, _st.RxSilencioSegundos);
                var v = new Vigilancia();

                _log($"Playlist ▶ {indice + 1}. {f.Nombre}");
                _onSonando(indice == 0 ? "📡 " + f.Nombre : "🌐 " + f.Nombre);

                // El proceso que dejó listo el tanteo se vuelve a usar en vez de
                // arrancar uno de cero.
                var heredado = lista is null ? null : await Recibir(lista);

                while (!itemCts.IsCancellationRequested)
                {
                    // The inherited process is used only on the first pass. Later restarts launch
                    // a new one.
                    var p = heredado ?? Lanzar(ArgsSenal(f.Ruta));
                    heredado = null;
                    if (p is not null)
                    {
                        _proc = p;
                        // El vigía mata el proceso si pasa demasiado sin señal
                        // o en silencio.
                        var vigia = Task.Run(async () =>
                        {
                            while (!p.HasExited)
                            {
                                try { await Task.Delay(500, itemCts.Token); } catch { break; }
                                var ahora = DateTime.UtcNow;
                                // Both timestamps start when Vigilancia is created and carry over
                                // across restarts within this item. A process that never sends PCM
                                // is killed after espera seconds.
                                if ((ahora - v.UltimoPcm).TotalSeconds > espera) v.Motivo = $"{espera} s sin señal";
                                else if (silencio > 0 && (ahora - v.UltimoAudible).TotalSeconds > silencio) v.Motivo = $"{silencio} s en silencio";
                                if (v.Motivo is not null) break;
                            }
                            Matar(p);
                        });
                        // Solo el enlace propio avisa a la app de que hay sonido.
                        Bombear(p, v, () => { if (indice == 0) AvisarEnlace(true); });
                        // Kills the process in case stdout closed while it is still alive, which
                        // also lets the watchdog leave its loop.
                        Matar(p);
                        await vigia;
                        _proc = null;
                        try { p.Dispose(); } catch { }
                        // El enlace caído se avisa salvo que haya sido un relevo.
                        if (indice == 0 && !itemCts.IsCancellationRequested) AvisarEnlace(false);
                    }

                    if (ct.IsCancellationRequested) return (Fin.Detenido, v.Sono);
                    if (itemCts.IsCancellationRequested) { VaciarColchon(); return (Fin.Relevo, v.Sono); }
                    // If the process ended with no watchdog reason and PCM arrived recently, the
                    // same source is restarted after 1 s instead of counting as a failure.
                    if (v.Motivo is null && (DateTime.UtcNow - v.UltimoPcm).TotalSeconds <= espera)
                    {
                        try { await Task.Delay(1000, itemCts.Token); }
                        catch { }
                        continue;
                    }

                    // Cayó
                    _log($"Playlist: \"{f.Nombre}\" cayó ({v.Motivo ?? $"{espera} s sin señal"}); paso a lo siguiente.");
                    return (Fin.Fallo, v.Sono);
                }

                if (ct.IsCancellationRequested) return (Fin.Detenido, v.Sono);
                VaciarColchon();
                return (Fin.Relevo, v.Sono);
            }
            finally { itemCts.Dispose(); }
        }

        private string ArgsSenal(string url)
        {
            // rw_timeout is in microseconds, so 10000000 is 10 s. It is added only for URLs
            // starting with http, which includes https.
            var reconectar = url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? "-rw_timeout 10000000 " : "";
            // Double quotes become %22 so the URL stays inside its quoted argument.
            var segura = url.Replace("\"", "%22");
            return $"-nostdin -hide_banner -fflags nobuffer {reconectar}-i \"{segura}\" -vn -f f32le -ac {Channels} -ar {SampleRate} pipe:1";
        }

        private void AvisarEnlace(bool ok)
        {
            // Only changes are reported. _enlaceOk starts null, so the first call always goes
            // through.
            if (_enlaceOk == ok) return;
            _enlaceOk = ok;
            _onEnlace(ok);
        }

        // ---------------- tocar un archivo ----------------

        private async Task<(Fin fin, bool sono)> TocarArchivo(Fuente f, CancellationToken ct)
        {
            var archivo = f.Tipo == "carpeta" ? SiguienteDeCarpeta(f.Ruta) : f.Ruta;
            if (archivo is null || !File.Exists(archivo))
            {
                _log($"Playlist: \"{f.Nombre}\" no tiene audio para tocar; sigo.");
                return (Fin.Fallo, false);
            }

            var itemCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                _itemCts = itemCts;
                var v = new Vigilancia();
                var nombre = Path.GetFileNameWithoutExtension(archivo);
                _log($"Playlist ▶ {_actual + 1}. {nombre}");
                _onSonando("🎵 " + nombre);

                // -readrate + burst: arranca ya y después anda a ritmo real.
                var pArch = Lanzar($"-nostdin -hide_banner -readrate 1 -readrate_initial_burst 1 -i \"{archivo}\" -vn -f f32le -ac {Channels} -ar {SampleRate} pipe:1");
                if (pArch is null) return (Fin.Fallo, false);
                _proc = pArch;

                // El vigía descarta el archivo si pasa 10 s sin sacar audio.
                var vigia = Task.Run(async () =>
                {
                    while (!pArch.HasExited)
                    {
                        try { await Task.Delay(500, itemCts.Token); } catch { break; }
                        if ((DateTime.UtcNow - v.UltimoPcm).TotalSeconds > 10) { v.Motivo = "archivo trabado"; break; }
                    }
                    Matar(pArch);
                });
                Bombear(pArch, v, null);
                // Al cerrar la tubería el ffmpeg termina solo; se le da un momento antes de matarlo.
                pArch.WaitForExit(1500);
                Matar(pArch);
                await vigia;
                _proc = null;

                var code = -1;
                // ExitCode is read only after the process has exited. Otherwise code stays -1 and
                // counts as a failure.
                try { pArch.WaitForExit(1500); code = pArch.HasExited ? pArch.ExitCode : -1; } catch { }
                try { pArch.Dispose(); } catch { }

                if (ct.IsCancellationRequested) return (Fin.Detenido, v.Sono);
                // Relevo: no es falla; lo que quedaba en el colchón se tira.
                if (itemCts.IsCancellationRequested) { VaciarColchon(); return (Fin.Relevo, v.Sono); }
                // A file ends naturally only with exit code 0 and at least one chunk of PCM. Files
                // are never marked down; a failure just moves on.
                if (code == 0 && v.Sono) return (Fin.Termino, true);

                _log($"Playlist: no se pudo tocar \"{nombre}\" ({v.Motivo ?? "archivo dañado o formato raro"}); sigo.");
                return (Fin.Fallo, v.Sono);
            }
            finally { itemCts.Dispose(); }
        }

        private string? SiguienteDeCarpeta(string carpeta)
        {
            lock (_lock)
            {
                // Shuffle bag: every file in the folder plays once before the folder is read again
                // and reshuffled. Added or removed files show up only at that refill.
                if (!_bolsas.TryGetValue(carpeta, out var cola) || cola.Count == 0)
                {
                    var todos = AudiosDe(carpeta);
                    // An empty or unreadable folder yields null, which TocarArchivo reports as a
                    // failure.
                    if (todos.Count == 0) return null;
                    cola = new Queue<string>(todos.OrderBy(_ => _azar.Next()));
                    _bolsas[carpeta] = cola;
                }
                return cola.Dequeue();
            }
        }

        public static readonly string[] ExtensionesAudio = { ".mp3", ".m4a", ".aac", ".wav", ".wma", ".flac", ".ogg", ".opus" };

        public static List<string> AudiosDe(string carpeta)
        {
            var l = new List<string>();
            try
            {
                if (!Directory.Exists(carpeta)) return l;
                foreach (var a in Directory.GetFiles(carpeta))
                    if (Array.IndexOf(ExtensionesAudio, Path.GetExtension(a).ToLowerInvariant()) >= 0) l.Add(a);
            }
            catch { /* carpeta ilegible: queda lo que se pudo leer */ }
            return l;
        }

        // ---------------- tantear la señal que se cayó ----------------

        // Vuelve a probar, por debajo de lo que suena, las señales anteriores a
        // la actual. Si una responde estable, deja su proceso listo para la
        // escucha y hace volver el bucle a ella.
        private async Task Tanteo(CancellationToken ct)
        {
            // The first probe waits 5 s after Start, and each later probe is 5 s after the
            // previous one ends.
            try { await Task.Delay(EsperaTanteo * 1000, ct); } catch { return; }
            var turno = 0;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var actual = _actual;
                    // Index 0 has nothing before it to probe, and no new probe starts while a
                    // return is still pending.
                    if (actual > 0 && Volatile.Read(ref _volverA) < 0)
                    {
                        var fuentes = Fuentes();
                        // Las señales por encima de la actual se prueban cada una por su turno.
                        var candidatas = Enumerable.Range(0, Math.Min(actual, fuentes.Count))
                            .Where(j => fuentes[j].EsSenal).ToList();
                        if (candidatas.Count > 0)
                        {
                            // Round-robin, one candidate per pass. The modulo keeps turno valid
                            // when the number of candidates changes.
                            turno %= candidatas.Count;
                            var j = candidatas[turno++];
                            var lista = await Tantear(fuentes[j], j, ct);
                            if (lista is not null)
                            {
                                // Si el receptor ya está en esa fila o antes, no hay a
                                // dónde volver: el proceso se tira.
                                if (ct.IsCancellationRequested || lista.Indice >= _actual)
                                {
                                    Descartar(lista);
                                }
                                else
                                {
                                    QuitarCaida(fuentes[lista.Indice]);
                                    // La preparada queda visible antes de apuntar a la señal.
                                    Descartar(Interlocked.Exchange(ref _enEspera, lista));
                                    turno = 0;
                                    // Waiting applies only when the option is on and a file is
                                    // playing. The loop then picks up _volverA when the file ends.
                                    // Math.Min keeps the index in range if the list has shrunk.
                                    var esperar = _st.RxEsperarCancion && !fuentes[Math.Min(_actual, fuentes.Count - 1)].EsSenal;
                                    _log($"Playlist: \"{fuentes[lista.Indice].Nombre}\" volvió y está estable {SegundosParaVolver} s; " +
                                         (esperar ? "vuelvo a ella al terminar la canción." : "vuelvo a ella."));
                                    Volatile.Write(ref _volverA, lista.Indice);
                                    // Cancelling the item makes the current TocarSenal or
                                    // TocarArchivo return Relevo.
                                    if (!esperar) _itemCts?.Cancel();
                                }
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { break; }
                catch { /* el tanteo nunca tira el receptor */ }
                try { await Task.Delay(EsperaTanteo * 1000, ct); }
                catch { break; }
            }
        }

        private async Task<SenalLista?> Tantear(Fuente f, int indice, CancellationToken ct)
        {
            var p = Lanzar(ArgsSenal(f.Ruta));
            if (p is null) return null;
            var silencio = Math.Max(0, _st.RxSilencioSegundos);
            var lista = new SenalLista { P = p, Indice = indice };
            var estable = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var yaEstable = false;
            // Stopping the receiver kills the probe process. The registration is released when the
            // drain ends.
            var aviso = ct.Register(() => Matar(p));
            // Si no se estabiliza a tiempo, se mata.
            var limite = new Timer(_ => { if (!yaEstable) Matar(p); }, null, 25_000, Timeout.Infinite);
            try
            {
                // El drenaje lee el audio hasta que la señal lleva
                // SegundosParaVolver seguidos llegando; después sigue leyendo
                // hasta que la escucha la suelte.
                lista.Drenaje = Task.Run(() =>
                {
                    var stdout = p.StandardOutput.BaseStream;
                    var buf = new byte[16384];
                    DateTime? primero = null;
                    var ultimo = DateTime.UtcNow;
                    var ultimoAudio = DateTime.MinValue;
                    try
                    {
                        int n;
                        while ((n = stdout.Read(buf, 0, buf.Length)) > 0)
                        {
                            // Once the listener asks for the process, the drain returns true and
                            // stops reading so the listener can take over stdout.
                            if (lista.Soltar) return true;
                            if (!yaEstable)
                            {
                                var ahora = DateTime.UtcNow;
                                // Un hueco largo entre bocados reinicia la cuenta.
                                if (primero is null || (ahora - ultimo).TotalSeconds > 2) primero = ahora;
                                ultimo = ahora;
                                // Steps by single 4-byte samples regardless of channel. One
                                // audible sample is enough for the whole chunk.
                                for (var k = 0; k + 4 <= n; k += 4)
                                    if (Math.Abs(BitConverter.ToSingle(buf, k)) > UmbralAudible) { ultimoAudio = ahora; break; }
                                // With silence detection off (0), any incoming PCM counts.
                                // Otherwise an audible peak is needed within the last 3 s.
                                var conAudio = silencio == 0 || (ahora - ultimoAudio).TotalSeconds < 3;
                                if ((ahora - primero.Value).TotalSeconds >= SegundosParaVolver && conAudio)
                                {
                                    yaEstable = true;
                                    estable.TrySetResult(true);
                                }
                            }
                        }
                    }
                    catch { /* el proceso murió a mitad de un bocado: sin señal */ }
                    // Reached at end of stream or on a read failure. If stability was already
                    // reported, this result has no effect.
                    estable.TrySetResult(false);
                    return false;
                });
                lista.Drenaje.ContinueWith(_ => aviso.Dispose());

                if (await estable.Task) return lista;
                Descartar(lista);
                return null;
            }
            finally { limite.Dispose(); }
        }

        /// <summary>
        /// Toma el proceso de una señal preparada: si el drenaje la suelta
        /// dentro de 2 s y el proceso sigue vivo, se usa; si no, se descarta.
        /// </summary>
        private static async Task<Process?> Recibir(SenalLista lista)
        {
            lista.Soltar = true;
            // The drain returns true only when it stopped because of Soltar. A process that ended
            // on its own, or sent nothing for 2 s, is discarded instead.
            if (await Task.WhenAny(lista.Drenaje, Task.Delay(2000)) == lista.Drenaje
                && lista.Drenaje.Result && !lista.P.HasExited) return lista.P;
            Descartar(lista);
            return null;
        }

        /// <summary>
        /// Suelta y mata el proceso preparado; se dispone cuando termina el drenaje.
        /// </summary>
        private static void Descartar(SenalLista? lista)
        {
            if (lista is null) return;
            lista.Soltar = true;
            Matar(lista.P);
            // Disposal waits for the drain so its pending Read never runs against a disposed
            // process.
            lista.Drenaje.ContinueWith(_ => { try { lista.P.Dispose(); } catch { } });
        }

        private sealed class SenalLista
        {
            public Process P = null!;
            public int Indice;
            public volatile bool Soltar;
            public Task<bool> Drenaje = Task.FromResult(false);
        }

        private sealed class Vigilancia
        {
            public bool Sono;
            public string? Motivo;
            public DateTime UltimoPcm = DateTime.UtcNow;
            public DateTime UltimoAudible = DateTime.UtcNow;
        }

        private enum Fin
        {
            Termino,
            Fallo,
            Relevo,
            Detenido
        }

        // ---------------- el proceso ----------------

        private Process? Lanzar(string args)
        {
            try
            {
                var p = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = _ffmpeg, Arguments = args, UseShellExecute = false,
                        RedirectStandardOutput = true, RedirectStandardError = true,
                        CreateNoWindow = true
                    }
                };
                p.Start();
                // stderr is read for every process, probes included, so the redirected pipe keeps
                // draining.
                _ = Task.Run(() => LeerStderr(p));
                return p;
            }
            catch (Exception ex)
            {
                _log("Playlist: no se pudo arrancar FFmpeg: " + ex.Message);
                return null;
            }
        }

        private static void Matar(Process? p)
        {
            try { if (p is not null && !p.HasExited) p.Kill(); } catch { }
        }

        // ---------------- leer el ffmpeg ----------------

        private void LeerStderr(Process p)
        {
            var stderr = p.StandardError;
            var kbps = "";
            var diag = DateTime.MinValue;
            try
            {
                string? line;
                while ((line = stderr.ReadLine()) != null)
                {
                    if (kbps == "")
                    {
                        // The bitrate is taken once per process, from the first line that carries
                        // one.
                        var ka = Regex.Match(line, @"Audio:.*?(?<kbps>\d+)\s*kb/s");
                        if (ka.Success) kbps = ka.Groups["kbps"].Value;
                    }
                    var stats = Regex.Match(line, @"time=(?<time>\d{2}:\d{2}:\d{2}\.\d{2}).*speed=\s*(?<speed>\S+)");
                    // Only the process currently in _proc reports stats or errors. Probe output is
                    // read and dropped.
                    var vivo = ReferenceEquals(_proc, p);
                    if (stats.Success)
                    {
                        // Solo el proceso al aire informa estadísticas.
                        if (vivo)
                            _onStats(stats.Groups["time"].Value, kbps == "" ? "" : kbps + " kbps", stats.Groups["speed"].Value);
                    }
                    // Errores del proceso al aire al log, como mucho uno cada 2 s.
                    else if (vivo)
                    {
                        var l = line.TrimStart();
                        if (l.Length > 0 && !l.StartsWith("ffmpeg version") && !l.StartsWith("built with")
                            && !l.StartsWith("configuration:") && !l.StartsWith("lib") && !l.StartsWith("Copyright")
                            && (l.Contains("Error", StringComparison.OrdinalIgnoreCase) || l.Contains("failed", StringComparison.OrdinalIgnoreCase)))
                            if ((DateTime.UtcNow - diag).TotalSeconds >= 2)
                            {
                                diag = DateTime.UtcNow;
                                _log("[FFmpeg playlist] " + l);
                            }
                    }
                }
            }
            catch { /* el proceso murió: sin log */ }
        }

        // ---------------- el colchón ----------------

        /// <summary>Lee el audio de un ffmpeg y lo mete al colchón, contando cuándo
        /// llegó PCM y cuándo traía audio. Corre hasta que el proceso cierra.</summary>
        private void Bombear(Process p, Vigilancia v, Action? alPrimerAudio)
        {
            var buf = new byte[16384];
            var primero = true;
            try
            {
                var stdout = p.StandardOutput.BaseStream;
                int n;
                while ((n = stdout.Read(buf, 0, buf.Length)) > 0)
                {
                    var ahora = DateTime.UtcNow;
                    v.UltimoPcm = ahora;
                    v.Sono = true;
                    if (primero) { primero = false; alPrimerAudio?.Invoke(); }

                    var pico = 0f;
                    var picoD = 0f;
                    // Steps by whole stereo frames of 8 bytes (two floats). A trailing partial
                    // frame in the chunk is not measured.
                    for (var k = 0; k + 8 <= n; k += 8)
                    {
                        var iz = Math.Abs(BitConverter.ToSingle(buf, k));
                        var de = Math.Abs(BitConverter.ToSingle(buf, k + 4));
                        if (iz > pico) pico = iz;
                        if (de > picoD) picoD = de;
                    }
                    if (pico > UmbralAudible || picoD > UmbralAudible) v.UltimoAudible = ahora;
                    _onPeaks(pico, picoD);
                    Pcm?.Invoke(buf, n);

                    try { Encolar(buf, n); } catch { }
                }
            }
            catch { }
        }

        // ---------------- la salida de audio ----------------

        private bool AbrirSalida()
        {
            if (_out is not null && _pcm is not null) return true;
            try
            {
                MMDevice? dev = null;
                using var enumerator = new MMDeviceEnumerator();
                // Devices are matched by FriendlyName, and those that don't match are disposed
                // during the search.
                if (!string.IsNullOrWhiteSpace(_st.OutputDevice))
                    foreach (var d in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                        if (d.FriendlyName == _st.OutputDevice) { dev = d; break; }
                        else d.Dispose();
                if (dev is null)
                {
                    dev = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                    _log("Playlist: dispositivo de salida no hallado; uso el predeterminado de Windows.");
                }

                var pcm = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, Channels))
                {
                    BufferDuration = TimeSpan.FromSeconds(6),
                    DiscardOnBufferOverflow = true
                };
                var salida = new WasapiOut(dev, AudioClientShareMode.Shared, false, 150);
                salida.Init(pcm);
                salida.PlaybackStopped += (_, e) =>
                {
                    if (e.Exception is null) return;
                    _log("Playlist: la salida de audio se cayó (" + e.Exception.Message + "); la reabro.");
                    // Closing here nulls the fields, so the next Encolar reopens the device.
                    CerrarSalida();
                };
                _pcm = pcm;
                _out = salida;
                // A fresh output starts paused until the 0.5 s cushion fills.
                _sonando = false;
                return true;
            }
            catch (Exception ex)
            {
                _log("Playlist: no se pudo abrir la salida de audio: " + ex.Message);
                return false;
            }
        }

        private void CerrarSalida()
        {
            var s = _out;
            // The fields are cleared before stopping so Encolar no longer picks up this output.
            _out = null; _pcm = null; _sonando = false;
            try { s?.Stop(); } catch { }
            try { s?.Dispose(); } catch { }
        }

        /// <summary>Tira lo que queda en el colchón para que lo siguiente
        /// suene enseguida y no detrás de lo anterior.</summary>
        private void VaciarColchon()
        {
            try { _pcm?.ClearBuffer(); } catch { }
        }

        private void Encolar(byte[] buf, int n)
        {
            // Tras Stop el bombeo puede seguir vaciando la tubería: ya no se abre otra salida.
            if (_cts?.IsCancellationRequested != false || !AbrirSalida()) return;
            var pcm = _pcm; var s = _out;
            if (pcm is null || s is null) return;

            // If the buffer ran dry while playing, output pauses and only resumes once a fresh 0.5
            // s cushion has built up (see the Play check below).
            if (_sonando && pcm.BufferedBytes == 0) { s.Pause(); _sonando = false; }

            pcm.AddSamples(buf, 0, n);

            // Tope del colchón: si el buffer se pasó, se descarta lo más viejo
            // hasta dejarlo al largo nominal.
            if (pcm.BufferedDuration > ColchonMaximo)
            {
                var bps = pcm.WaveFormat.AverageBytesPerSecond;
                // Worked example: float stereo at 48 kHz is 8 bytes per frame and 384000 bytes per
                // second, so the target left behind is 192000 bytes (0.5 s). A buffer holding 3.2
                // s (1228800 bytes) gets 1036800 bytes trimmed, already a multiple of 8.
                var recortar = pcm.BufferedBytes - (int)(bps * Colchon.TotalSeconds);
                recortar -= recortar % pcm.WaveFormat.BlockAlign;   // múltiplo exacto de trama
                // The discard buffer is capped at 64 KB, so the excess is read off in chunks of
                // that size at most.
                var desc = new byte[Math.Min(recortar, 65536)];
                while (recortar > 0)
                {
                    var porLeer = Math.Min(recortar, desc.Length);
                    var leido = pcm.Read(desc, 0, porLeer);
                    if (leido <= 0) break;
                    recortar -= leido;
                }
            }

            // Playback starts only with at least 0.5 s queued, which is 192000 bytes in this
            // format.
            if (!_sonando && pcm.BufferedDuration >= Colchon) { s.Play(); _sonando = true; }
        }
    }
}
