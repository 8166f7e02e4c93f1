/*
 * Watches one text file and reports its last non-empty, trimmed line as the current song title
 * whenever that line changes. Start hooks a FileSystemWatcher to OnFileChanged and schedules a
 * first read. Each read waits briefly on a pool thread, then runs ProcessFileUpdate under
 * _fileLock, which compares the line with _lastSong and, for a new title, calls the song and log
 * callbacks. When a stream key is set, the title is also posted as JSON, signed with an
 * HMAC-SHA256 built by CalculateHmac. Stop and Dispose disable and release the watcher.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace EvvaDor
{
    public class MetadataWatcher : IDisposable
    {
        private readonly string _filePath;
        private readonly string _streamKey;
        private readonly Action<string> _onSongChanged;
        private readonly Action<string> _onLogMessage;
        /// <summary>
        /// Null until Start succeeds and again after Stop, so Stop can run twice, or before Start,
        /// and then only logs.
        /// </summary>
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Holds the last title reported; an empty file line returns before this comparison, so
        /// only real titles are stored here.
        /// </summary>
        private string _lastSong = "";
        /// <summary>
        /// The first read and several change events can run at the same time on pool threads; the
        /// lock makes each read and compare finish before the next starts, so one new title is not
        /// reported twice.
        /// </summary>
        private readonly object _fileLock = new object();

        public MetadataWatcher(string filePath, string streamKey, Action<string> onSongChanged, Action<string> onLogMessage)
        {
            _filePath = filePath;
            _streamKey = streamKey;
            _onSongChanged = onSongChanged;
            _onLogMessage = onLogMessage;
        }

        public void Start()
        {
            // When the file is missing no watcher is created, and the file appearing later goes
            // unnoticed until Start is called again.
            if (string.IsNullOrEmpty(_filePath) || !File.Exists(_filePath))
            {
                _onLogMessage?.Invoke("Metadata: El archivo seleccionado no existe o la ruta está vacía.");
                return;
            }

            try
            {
                string directory = Path.GetDirectoryName(_filePath);
                string fileName = Path.GetFileName(_filePath);

                // The filter is the exact file name, so other files in the same directory raise no
                // events.
                _watcher = new FileSystemWatcher(directory, fileName)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
                };
                _watcher.Changed += OnFileChanged;
                _watcher.Created += OnFileChanged;
                _watcher.EnableRaisingEvents = true;

                _onLogMessage?.Invoke("Metadata: Monitoreando archivo: " + _filePath);
                TriggerInitialRead();
            }
            catch (Exception ex)
            {
                _onLogMessage?.Invoke("Metadata Error: No se pudo iniciar el monitoreo: " + ex.Message);
            }
        }

        public void Stop()
        {
            if (_watcher != null)
            {
                _watcher.EnableRaisingEvents = false;
                _watcher.Dispose();
                _watcher = null;
            }
            _onLogMessage?.Invoke("Metadata: Monitoreo de archivo detenido.");
        }

        private void TriggerInitialRead()
        {
            Task.Run(async () =>
            {
                // Short delay before the first read (the change handler waits 200 ms), so Start returns
                // before the file is processed.
                await Task.Delay(100);
                ProcessFileUpdate();
            });
        }

        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            // Pequeña espera para que el escritor termine de grabar el archivo
            Task.Run(async () =>
            {
                await Task.Delay(200);
                ProcessFileUpdate();
            });
        }

        private void ProcessFileUpdate()
        {
            // Everything runs inside the lock, including the callbacks, so a slow _onSongChanged
            // delays the next queued read.
            lock (_fileLock)
            {
                try
                {
                    if (!File.Exists(_filePath))
                        return;

                    // Se toma la última línea no vacía del archivo
                    string lastLine = "";
                    // FileShare.ReadWrite lets the file open while the writing program still holds
                    // it open; a stricter share mode would throw here, and the catch below would
                    // only log it.
                    using (var stream = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        string line;
                        // For lines "Song A", "", "  Song B  " and "", lastLine ends as "Song B".
                        while ((line = reader.ReadLine()) != null)
                        {
                            line = line.Trim();
                            if (!string.IsNullOrEmpty(line))
                                lastLine = line;
                        }
                    }

                    // Saving the file several times, or appending blank lines, fires events but
                    // leaves the last line unchanged, so no callback runs.
                    if (string.IsNullOrEmpty(lastLine) || lastLine == _lastSong)
                        return;

                    _lastSong = lastLine;
                    _onSongChanged?.Invoke(lastLine);
                    _onLogMessage?.Invoke("Metadata: Canción detectada: " + lastLine);
                    // Fire-and-forget so a slow request never holds the file lock;
                    // SendWebhookAsync catches its own errors. Without a stream key there is no
                    // RENTATEC account to publish to.
                    if (!string.IsNullOrEmpty(_streamKey)) _ = SendWebhookAsync(lastLine);
                }
                catch (Exception ex)
                {
                    _onLogMessage?.Invoke("Metadata Error: Fallo al leer archivo: " + ex.Message);
                }
            }
        }

        private async Task SendWebhookAsync(string songTitle)
        {
            try
            {
                long timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // The signed message is the title followed directly by the Unix seconds with no
                // separator, e.g. "Song A" and 1700000000 give "Song A1700000000". The same
                // timestamp is sent in X-RENTATEC-TS so the receiver can rebuild it.
                string signature = CalculateHmac($"{songTitle}{timestamp}", _streamKey);

                var payload = new { stream_key = _streamKey, song = songTitle };
                var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

                var request = new HttpRequestMessage(HttpMethod.Post, "https://metadata.example/v1/metadata")
                {
                    Content = content
                };
                request.Headers.Add("X-RENTATEC-TS", timestamp.ToString());
                request.Headers.Add("X-RENTATEC-AUTH", signature);

                // Uses the one static client declared below instead of creating a client for every
                // request.
                HttpResponseMessage response = await HttpClient.SendAsync(request);
                string body = await response.Content.ReadAsStringAsync();

                // Any HTTP status is only logged; the title is never resent.
                if (response.IsSuccessStatusCode)
                    _onLogMessage?.Invoke("Metadata: Webhook enviado con éxito. Servidor respondió: " + body.Trim());
                else
                    _onLogMessage?.Invoke($"Metadata Warning: Webhook falló ({response.StatusCode}): {body.Trim()}");
            }
            catch (Exception ex)
            {
                _onLogMessage?.Invoke("Metadata Webhook Error: " + ex.Message);
            }
        }

        private string CalculateHmac(string message, string key)
        {
            byte[] keyBytes = Encoding.UTF8.GetBytes(key);
            byte[] messageBytes = Encoding.UTF8.GetBytes(message);

            using (var hmac = new HMACSHA256(keyBytes))
            {
                byte[] hash = hmac.ComputeHash(messageBytes);
                var sb = new StringBuilder();
                // Each byte becomes two lowercase hex digits, so the 32-byte SHA-256 hash gives a
                // 64-character string.
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Only stops the watcher; the static HttpClient is shared by all instances and is not
        /// disposed here.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

        private static readonly HttpClient HttpClient = new HttpClient();
    }
}
