/*
 * Connects to an HTTP audio stream, decodes it and passes sample blocks to the shared
 * AudioAnalyzer, publishing each result through DataAvailable. Start runs StreamAudioAsync on the
 * thread pool. That method calls ProcessStreamAsync up to five times with a growing wait between
 * attempts. ProcessStreamAsync opens the response, picks a decoder from the codec hint, then from
 * Content-Type and URL, and hands the body stream to the MP3, AAC/Media Foundation or Ogg loop.
 * Stop cancels the one token that all these steps share, which ends them through
 * OperationCanceledException. Other failures go out through StatusChanged and ErrorOccurred before
 * a reconnect, and every event is raised on a background thread.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using NAudio.Vorbis;
using AudioSupervisor.Core.Audio;

namespace AudioSupervisor.WPF
{
    /// <summary>
    /// Owns its HttpClient and token source, which are released in Dispose. One instance drives at
    /// most one background task per Start call.
    /// </summary>
    public class StreamAudioCapture : IDisposable
    {
        private readonly string _url;
        private readonly string _name;
        /// <summary>
        /// Holds the hint already lowercased, so a null hint becomes "auto". Any value other than
        /// "aac", "mp3" or "ogg" falls through to detection by Content-Type and URL.
        /// </summary>
        private readonly string _codecHint;
        /// <summary>
        /// One client is reused for every reconnect attempt, with a 5 minute timeout.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly AudioAnalyzer _analyzer;
        /// <summary>
        /// Replaced on every Start. The running task holds the token it was started with, not this
        /// field.
        /// </summary>
        private CancellationTokenSource _cts;
        private Task? _streamTask;
        /// <summary>
        /// Set to true by Start and to false by Stop. The background task also clears it when it
        /// ends without cancellation, so a stream that fails for good or ends can be started again.
        /// </summary>
        private bool _isRunning;

        /// <summary>
        /// Raised from the thread-pool task, so UI subscribers must marshal to the dispatcher
        /// before touching controls.
        /// </summary>
        public event EventHandler<AudioDataEventArgs>? DataAvailable;
        public event EventHandler<Exception>? ErrorOccurred;
        public event EventHandler<string>? StatusChanged;

        public bool IsRunning => _isRunning;

        public StreamAudioCapture(string url, string name, string codecHint, AudioAnalyzer analyzer)
        {
            _url = url;
            _name = name;
            // ToLower applies the current culture.
            _codecHint = codecHint?.ToLower() ?? "auto";
            _analyzer = analyzer;
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromMinutes(5)
            };
        }

        /// <summary>
        /// Does nothing while already running. Otherwise it swaps in a fresh token source and
        /// starts the reconnect loop without waiting for it.
        /// </summary>
        public void Start()
        {
            if (_isRunning) return;

            // The previous source is disposed here rather than in Stop, because an earlier task
            // may still be observing its token until it notices the cancellation.
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            // Copied to a local before Task.Run, so the task keeps this token even if a later
            // Start replaces _cts.
            var token = _cts.Token;
            _isRunning = true;
            _streamTask = Task.Run(() => StreamAudioAsync(token));
        }

        /// <summary>
        /// Only signals cancellation and returns at once. The task winds down on its own, and only
        /// Dispose waits for it.
        /// </summary>
        public void Stop()
        {
            _cts?.Cancel();
            _isRunning = false;
        }

        /// <summary>
        /// Retries ProcessStreamAsync until it returns normally, until cancellation, or until five
        /// failures in a row. The counter is not reset after a successful connection, so five
        /// failures over the life of one Start end the loop.
        /// </summary>
        private async Task StreamAudioAsync(CancellationToken cancellationToken)
        {
            int reconnectAttempt = 0;
            
            // With the counter at 5, the fifth failure has already been reported in the catch
            // below, and the loop ends without another wait.
            while (!cancellationToken.IsCancellationRequested && reconnectAttempt < 5)
            {
                try
                {
                    StatusChanged?.Invoke(this, $"Connexion... (tentative {reconnectAttempt + 1})");
                    
                    await ProcessStreamAsync(cancellationToken);
                    // A normal return happens when a decode loop sees cancellation, or when the
                    // Ogg loop reaches the end of the stream. Neither case reconnects.
                    break; // Sortie normale sans erreur
                }
                catch (OperationCanceledException)
                {
                    // Arrêt demandé, sortir silencieusement
                    break;
                }
                catch (Exception ex)
                {
                    // Worked backoff: after failure 1 the wait is 2^0 = 1 s, then 2 s, 4 s and 8 s
                    // after failures 2 to 4. The 10 s cap is never reached at this attempt limit.
                    reconnectAttempt++;
                    Logger.Error($"Erreur flux '{_name}' (tentative {reconnectAttempt})", ex);
                    
                    StatusChanged?.Invoke(this, $"Erreur: {ex.Message}");
                    ErrorOccurred?.Invoke(this, ex);
                    
                    if (reconnectAttempt < 5)
                    {
                        // Exponential backoff: 1s, 2s, 4s, 8s (max 10s)
                        TimeSpan delay = TimeSpan.FromSeconds(Math.Min(10, Math.Pow(2, reconnectAttempt - 1)));
                        StatusChanged?.Invoke(this, $"Reconnexion dans {delay.TotalSeconds:F0}s...");
                        Logger.Warning($"Flux '{_name}' : Reconnexion dans {delay.TotalSeconds:F0}s");
                        // A Stop during this wait throws OperationCanceledException from inside
                        // the catch block. The sibling catch above does not handle it, so the task
                        // ends cancelled, which Dispose tolerates.
                        await Task.Delay(delay, cancellationToken);
                    }
                    else
                    {
                        StatusChanged?.Invoke(this, "❌ Échec après 5 tentatives");
                        Logger.Error($"Flux '{_name}' : Échec après 5 tentatives de reconnexion");
                    }
                }
            }

            // Ended by itself (not by Stop), so Start may run again.
            if (!cancellationToken.IsCancellationRequested) _isRunning = false;
        }

        /// <summary>
        /// Sends the GET request and returns once the headers arrive, so the body can be read as a
        /// live stream. It then dispatches to a decoder and wraps HTTP and timeout failures in
        /// plain Exceptions with a French message for StreamAudioAsync. Each catch filter checks
        /// the token, so a cancellation asked by Stop is never relabelled and passes straight up.
        /// </summary>
        private async Task ProcessStreamAsync(CancellationToken cancellationToken)
        {
            try
            {
                StatusChanged?.Invoke(this, $"Connexion à {_url}...");

                // Demander les métadonnées ICY
                var request = new HttpRequestMessage(HttpMethod.Get, _url);
                // Icy-MetaData: 1 asks an ICY/SHOUTcast server to interleave metadata blocks into
                // the audio bytes, which the decoders then read along with the audio.
                request.Headers.Add("Icy-MetaData", "1");
                request.Headers.Add("User-Agent", "AudioSupervisor/1.0");
                request.Headers.Add("Accept", "*/*");
                
                StatusChanged?.Invoke(this, "Envoi requête HTTP...");
                // ResponseHeadersRead keeps the response body from being buffered in full, which a
                // live stream would never finish. Disposing the response closes the connection.
                using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                
                StatusChanged?.Invoke(this, $"Réponse HTTP: {(int)response.StatusCode} {response.ReasonPhrase}");
                
                response.EnsureSuccessStatusCode();

                // Falls back to "inconnu" when the server sends no Content-Type. The generic
                // branch below tests for that exact word.
                var contentType = response.Content.Headers.ContentType?.MediaType ?? "inconnu";
                StatusChanged?.Invoke(this, $"Type: {contentType}, Codec hint: {_codecHint}");

                // The stream is disposed in the finally below, whichever decoder ran and however
                // it ended.
                var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                
                try
                {
                    // Utiliser le codec hint en priorité si défini
                    if (_codecHint == "aac")
                    {
                        StatusChanged?.Invoke(this, "→ Codec hint AAC, utilisation MediaFoundation");
                        await ProcessAacStreamAsync(stream, cancellationToken);
                    }
                    else if (_codecHint == "mp3")
                    {
                        StatusChanged?.Invoke(this, "→ Codec hint MP3");
                        await ProcessMp3StreamAsync(stream, cancellationToken);
                    }
                    else if (_codecHint == "ogg")
                    {
                        StatusChanged?.Invoke(this, "→ Codec hint OGG");
                        await ProcessOggStreamAsync(stream, cancellationToken);
                    }
                    // Sinon, détecter par Content-Type
                    else if (contentType.Contains("aac") || contentType.Contains("aacp") || _url.Contains(".aac"))
                    {
                        StatusChanged?.Invoke(this, "→ Détecté AAC");
                        await ProcessAacStreamAsync(stream, cancellationToken);
                    }
                    else if (contentType.Contains("mp3") || contentType.Contains("mpeg") || _url.Contains(".mp3"))
                    {
                        StatusChanged?.Invoke(this, "→ Détecté MP3");
                        await ProcessMp3StreamAsync(stream, cancellationToken);
                    }
                    else if (contentType.Contains("ogg") || contentType.Contains("vorbis") || _url.Contains(".ogg"))
                    {
                        StatusChanged?.Invoke(this, "→ Détecté OGG");
                        await ProcessOggStreamAsync(stream, cancellationToken);
                    }
                    // Par défaut : essayer MediaFoundation qui supporte AAC, MP3, etc.
                    else if (contentType.Contains("audio") || contentType == "inconnu" || contentType.Contains("octet-stream"))
                    {
                        StatusChanged?.Invoke(this, "→ Type générique, essai MediaFoundation (AAC/MP3/etc)...");
                        await ProcessAacStreamAsync(stream, cancellationToken);
                    }
                    else
                    {
                        throw new NotSupportedException($"Format non supporté: {contentType}");
                    }
                }
                finally
                {
                    if (stream != null)
                        await stream.DisposeAsync();
                }
            }
            catch (HttpRequestException ex)
            {
                // The inner exception usually carries the socket or TLS cause, so both messages
                // are kept in the text.
                string details = ex.InnerException != null 
                    ? $"{ex.Message} - {ex.InnerException.Message}" 
                    : ex.Message;
                StatusChanged?.Invoke(this, $"Erreur HTTP: {details}");
                Logger.Error($"Flux '{_name}' : Erreur HTTP - {details}", ex);
                // The rethrown Exception is no longer an HttpRequestException. StreamAudioAsync
                // only sees a generic failure and counts it as one attempt.
                throw new Exception($"Erreur HTTP: {details}", ex);
            }
            // A cancellation asked by Stop is no timeout: it goes up to StreamAudioAsync, which ends.
            catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                // HttpClient reports its own Timeout as a TaskCanceledException while the caller's
                // token is untouched, and this filter tells the two apart.
                StatusChanged?.Invoke(this, "Timeout de connexion");
                Logger.Warning($"Flux '{_name}' : Timeout de connexion");
                throw new Exception($"Timeout: Le serveur ne répond pas assez vite", ex);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                StatusChanged?.Invoke(this, $"Erreur inattendue: {ex.Message}");
                Logger.Error($"Flux '{_name}' : Erreur inattendue", ex);
                throw;
            }
        }

        /// <summary>
        /// Buffers the first 32 KB, creates an Mp3FileReader on the buffered wrapper, then reads
        /// about two seconds of float samples per pass and analyses every tenth block. Per-read
        /// failures are tolerated. Those whose message matches sample-rate, buffer or ACM text are
        /// skipped without counting. Any other error counts, and 51 in a row, with no successful
        /// read between them, end the stream with an exception.
        /// </summary>
        private async Task ProcessMp3StreamAsync(Stream stream, CancellationToken cancellationToken)
        {
            try
            {
                StatusChanged?.Invoke(this, "Initialisation décodeur MP3 streaming...");
                
                // Buffer intelligent qui accumule les données avant de décoder
                StatusChanged?.Invoke(this, "Buffering du flux réseau...");
                using var bufferedStream = new BufferedNetworkStream(stream);
                
                // Attendre d'avoir assez de données pour démarrer
                StatusChanged?.Invoke(this, $"Accumulation des données initiales...");
                // Polls every 50 ms until the wrapper reports at least 32 768 bytes. A Stop here
                // makes Task.Delay throw, so the loop also ends through
                // OperationCanceledException.
                while (bufferedStream.Length < 32 * 1024 && !cancellationToken.IsCancellationRequested)
                {
                    await Task.Delay(50, cancellationToken);
                }
                
                StatusChanged?.Invoke(this, $"Buffer initial : {bufferedStream.Length / 1024}KB - démarrage décodeur...");
                
                // Créer le décodeur MP3
                StatusChanged?.Invoke(this, "Création Mp3FileReader...");
                Mp3FileReader? reader = null;
                try
                {
                    reader = new Mp3FileReader(bufferedStream);
                    StatusChanged?.Invoke(this, "✅ Mp3FileReader créé !");
                }
                catch (Exception ex)
                {
                    StatusChanged?.Invoke(this, $"❌ Erreur création Mp3FileReader: {ex.Message}");
                    throw;
                }

                using (reader)
                {
                    // Récupérer le format
                    int expectedSampleRate = reader.WaveFormat.SampleRate;
                    int expectedChannels = reader.WaveFormat.Channels;

                    // Sanity check sur les valeurs
                    if (expectedSampleRate < 8000 || expectedSampleRate > 192000)
                    {
                        StatusChanged?.Invoke(this, $"⚠️ Sample rate inhabituel: {expectedSampleRate}Hz - utilisation de 44100Hz par défaut");
                        expectedSampleRate = 44100;
                    }

                    StatusChanged?.Invoke(this, $"✅ Format: {expectedSampleRate}Hz, {expectedChannels}ch");
                    StatusChanged?.Invoke(this, "✅ Lecture en cours");

                    var sampleProvider = reader.ToSampleProvider();
                    
                    // Buffer d'au moins 10 secondes de données
                    int bufferSize = Math.Max(1000000, expectedSampleRate * expectedChannels * 10);
                    var sampleBuffer = new float[bufferSize];
                    int framesProcessed = 0;
                    int errorCount = 0;
                    int analyzeCounter = 0; // Pour sous-échantillonner

                    while (!cancellationToken.IsCancellationRequested)
                    {
                        try
                        {
                            // Lire 2 secondes de données
                            int samplesToRead = Math.Min(expectedSampleRate * expectedChannels * 2, bufferSize);
                            int samplesRead = sampleProvider.Read(sampleBuffer, 0, samplesToRead);
                            
                            if (samplesRead > 0)
                            {
                                // Analyser 1 bloc sur 10
                                if (++analyzeCounter % 10 == 0)
                                {
                                    try
                                    {
                                        int arraySize = Math.Min(samplesRead, bufferSize);
                                        // Copied to an array of exactly samplesRead floats,
                                        // because the analyzer receives the whole array and the
                                        // tail of sampleBuffer holds stale data.
                                        var exactSamples = new float[arraySize];
                                        Array.Copy(sampleBuffer, 0, exactSamples, 0, arraySize);
                                        var result = _analyzer.Analyze(exactSamples, expectedSampleRate, expectedChannels);

                                        DataAvailable?.Invoke(this, new AudioDataEventArgs
                                        {
                                            Analysis = result,
                                            SampleRate = expectedSampleRate,
                                            Channels = expectedChannels
                                        });

                                        // 500 is a multiple of 10, so this fires on reads 500,
                                        // 1000 and so on. framesProcessed is incremented after
                                        // this point, so the first message shows 499.
                                        if (analyzeCounter % 500 == 0)
                                        {
                                            StatusChanged?.Invoke(this, $"✅ Lecture active ({framesProcessed} blocs)");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Error($"Flux '{_name}' : Erreur Array.Copy (samplesRead={samplesRead}, bufferSize={bufferSize}): {ex.Message}");
                                    }
                                }

                                framesProcessed++;
                                // A successful read resets the consecutive-error count, so only an
                                // unbroken run of counted failures can stop the stream.
                                errorCount = 0;
                            }
                            else
                            {
                                // No data yet does not end the loop. The reader is polled again
                                // after 500 ms, so only cancellation or an exception leaves it.
                                await Task.Delay(500, cancellationToken);
                            }
                        }
                        catch (Exception exLoop)
                        {
                            // Ignorer les erreurs de sample rate qui sont des faux positifs
                            if (exLoop.Message.Contains("sample rate") || exLoop.Message.Contains("Got a frame"))
                            {
                                Logger.Warning($"Flux '{_name}' : Erreur sample rate ignorée - {exLoop.Message}");
                                await Task.Delay(200, cancellationToken);
                                continue;
                            }

                            // Les erreurs de buffer sont généralement temporaires, on continue souvent
                            if (exLoop.Message.Contains("Destination array") || exLoop.Message.Contains("array was not long enough"))
                            {
                                if (errorCount < 5) // Log que les premiers
                                {
                                    Logger.Warning($"Flux '{_name}' : Erreur buffer temporaire (ignorée) - {exLoop.Message}");
                                }
                                await Task.Delay(100, cancellationToken);
                                continue;
                            }

                            // AcmNotPossible est une erreur de décodage MP3 temporaire, on continue
                            if (exLoop.Message.Contains("AcmNotPossible") || exLoop.Message.Contains("acmStreamConvert"))
                            {
                                if (errorCount < 5) // Log que les premiers
                                {
                                    Logger.Warning($"Flux '{_name}' : Erreur ACM temporaire (frame MP3 corrompue, ignorée) - {exLoop.Message}");
                                }
                                await Task.Delay(100, cancellationToken);
                                continue;
                            }

                            errorCount++;
                            Logger.Error($"Flux '{_name}' : Erreur décodage MP3 #{errorCount}", exLoop);
                            
                            // Updates UI au lieu de crasher
                            if (errorCount % 10 == 1)
                            {
                                StatusChanged?.Invoke(this, $"⚠️ Erreur décodage #{errorCount}: {exLoop.Message}");
                            }
                            
                            // Si trop d'erreurs consécutives, arrêter
                            if (errorCount > 50)
                            {
                                StatusChanged?.Invoke(this, "❌ Trop d'erreurs consécutives, arrêt du flux");
                                throw;
                            }
                            
                            // Attendre un peu avant de retry
                            await Task.Delay(600, cancellationToken);
                        }
                    }
                }

                StatusChanged?.Invoke(this, "Lecture terminée");
            }
            catch (Exception ex)
            {
                // A sample-rate error that escapes the read loop (the decoder could not be created)
                // is rethrown, so StreamAudioAsync reports it and reconnects.
                if (ex.Message.Contains("sample rate changes") || ex.Message.Contains("Got a frame at sample rate"))
                {
                    Logger.Warning($"Flux '{_name}' : Le flux contient des frames avec différents sample rates - {ex.Message}");
                    StatusChanged?.Invoke(this, "⚠️ Flux avec sample rates mixtes");
                    throw;
                }
                
                StatusChanged?.Invoke(this, $"Erreur MP3: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Follows the same plan as the MP3 path, with Media Foundation as the decoder, so it also
        /// serves as the generic decoder for unknown audio types. It differs in three ways: the
        /// reported sample rate is used unchecked, only buffer-size errors are skipped, and there
        /// is no sample-rate or ACM tolerance.
        /// </summary>
        private async Task ProcessAacStreamAsync(Stream stream, CancellationToken cancellationToken)
        {
            try
            {
                StatusChanged?.Invoke(this, "Initialisation décodeur AAC...");

                // Buffer intelligent qui accumule les données avant de décoder
                StatusChanged?.Invoke(this, "Buffering du flux réseau...");
                using var bufferedStream = new BufferedNetworkStream(stream);
                
                // Attendre d'avoir assez de données pour démarrer
                StatusChanged?.Invoke(this, $"Accumulation des données initiales...");
                while (bufferedStream.Length < 32 * 1024 && !cancellationToken.IsCancellationRequested)
                {
                    await Task.Delay(50, cancellationToken);
                }
                
                StatusChanged?.Invoke(this, $"Buffer initial : {bufferedStream.Length / 1024}KB - démarrage décodeur...");

                // Créer le décodeur AAC
                StatusChanged?.Invoke(this, "Création StreamMediaFoundationReader...");
                // StreamMediaFoundationReader relies on Windows Media Foundation, so the formats
                // it accepts depend on the codecs installed on the machine.
                using var reader = new StreamMediaFoundationReader(bufferedStream);
                StatusChanged?.Invoke(this, $"✅ Format: {reader.WaveFormat.SampleRate}Hz, {reader.WaveFormat.Channels}ch");

                StatusChanged?.Invoke(this, "✅ Lecture en cours");

                var sampleProvider = reader.ToSampleProvider();
                int sampleRate = reader.WaveFormat.SampleRate;
                int channels = reader.WaveFormat.Channels;

                // Buffer d'au moins 10 secondes de données
                int bufferSize = Math.Max(1000000, sampleRate * channels * 10);
                var sampleBuffer = new float[bufferSize];
                int framesProcessed = 0;
                int errorCount = 0;
                int analyzeCounter = 0; // Pour sous-échantillonner

                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        // Lire 2 secondes de données
                        int samplesToRead = Math.Min(sampleRate * channels * 2, bufferSize);
                        int samplesRead = sampleProvider.Read(sampleBuffer, 0, samplesToRead);

                        // Same cadence as the MP3 path: every tenth read is copied to an
                        // exact-size array and analysed, and the status refreshes every 500 reads.
                        if (samplesRead > 0)
                        {
                            // Analyser 1 bloc sur 10
                            if (++analyzeCounter % 10 == 0)
                            {
                                try
                                {
                                    int arraySize = Math.Min(samplesRead, bufferSize);
                                    var exactSamples = new float[arraySize];
                                    Array.Copy(sampleBuffer, 0, exactSamples, 0, arraySize);
                                    var result = _analyzer.Analyze(exactSamples, sampleRate, channels);

                                    DataAvailable?.Invoke(this, new AudioDataEventArgs
                                    {
                                        Analysis = result,
                                        SampleRate = sampleRate,
                                        Channels = channels
                                    });

                                    if (analyzeCounter % 500 == 0)
                                    {
                                        StatusChanged?.Invoke(this, $"✅ Lecture active ({framesProcessed} blocs)");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error($"Flux '{_name}' : Erreur Array.Copy AAC (samplesRead={samplesRead}, bufferSize={bufferSize}): {ex.Message}");
                                }
                            }

                            framesProcessed++;
                            errorCount = 0;
                        }
                        else
                        {
                            await Task.Delay(500, cancellationToken);
                        }
                    }
                    catch (Exception exLoop)
                    {
                        // Les erreurs de buffer sont généralement temporaires, on continue souvent
                        if (exLoop.Message.Contains("Destination array") || exLoop.Message.Contains("array was not long enough"))
                        {
                            if (errorCount < 5) // Log que les premiers
                            {
                                Logger.Warning($"Flux '{_name}' : Erreur buffer AAC temporaire (ignorée) - {exLoop.Message}");
                            }
                            await Task.Delay(100, cancellationToken);
                            continue;
                        }

                        // Any error besides the buffer-size ones counts. The 51st in a row without
                        // a successful read ends the stream.
                        errorCount++;
                        Logger.Error($"Flux '{_name}' : Erreur décodage AAC #{errorCount}", exLoop);

                        // Updates UI au lieu de crasher
                        if (errorCount % 10 == 1)
                        {
                            StatusChanged?.Invoke(this, $"⚠️ Erreur décodage AAC #{errorCount}: {exLoop.Message}");
                        }

                        // Si trop d'erreurs consécutives, arrêter
                        if (errorCount > 50)
                        {
                            StatusChanged?.Invoke(this, "❌ Trop d'erreurs consécutives, arrêt du flux");
                            Logger.Error($"Flux '{_name}' : Trop d'erreurs consécutives ({errorCount}), arrêt du flux");
                            throw;
                        }

                        // Attendre un peu avant de retry
                        await Task.Delay(600, cancellationToken);
                    }
                }

                StatusChanged?.Invoke(this, "Lecture terminée");
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke(this, $"Erreur AAC: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Unlike the other two paths, this one decodes straight from the response stream with no
        /// initial buffering and raises no status messages. It resamples to 48 kHz and analyses
        /// every 100 ms chunk. The loop ends when the reader returns zero samples, so the end of
        /// the stream returns normally and causes no reconnect.
        /// </summary>
        private async Task ProcessOggStreamAsync(Stream stream, CancellationToken cancellationToken)
        {
            // ownStream: false leaves the response stream open when the reader is disposed.
            // ProcessStreamAsync disposes that stream in its finally.
            var vorbisReader = new VorbisWaveReader(stream, ownStream: false);
            try
            {
                var resampler = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(
                    vorbisReader.ToSampleProvider(), 48000);

                // Worked chunk: 4 800 frames per channel, so stereo reads 9 600 floats, which is
                // 100 ms at 48 kHz.
                int chunkSamples = 48000 / 10; // 100ms @ 48kHz
                var buffer = new float[chunkSamples * resampler.WaveFormat.Channels];

                int samplesRead;
                // Read runs before the cancellation test, so one more chunk is decoded after Stop.
                // The Task.Delay below then throws at once.
                while ((samplesRead = resampler.Read(buffer, 0, buffer.Length)) > 0 && !cancellationToken.IsCancellationRequested)
                {
                    var exactSamples = new float[samplesRead];
                    Array.Copy(buffer, exactSamples, samplesRead);
                    var result = _analyzer.Analyze(exactSamples, resampler.WaveFormat.SampleRate, resampler.WaveFormat.Channels);

                    DataAvailable?.Invoke(this, new AudioDataEventArgs
                    {
                        Analysis = result,
                        SampleRate = resampler.WaveFormat.SampleRate,
                        Channels = resampler.WaveFormat.Channels
                    });

                    // Waits 100 ms after each 100 ms chunk, so decoding roughly keeps pace with
                    // real time instead of draining any buffered backlog in one burst.
                    await Task.Delay(100, cancellationToken);
                }
            }
            finally
            {
                vorbisReader?.Dispose();
            }
        }

        /// <summary>
        /// Waits up to 5 s for the task to finish before disposing the HttpClient and the token
        /// source. A task that ended cancelled (Stop during a reconnect wait) is not an error.
        /// </summary>
        public void Dispose()
        {
            // Cancels first, so the wait below normally ends soon after the next delay or read
            // returns.
            Stop();
            try
            {
                // A timed-out wait is not reported. The client and token source are disposed even
                // if the task is still running after the five seconds.
                _streamTask?.Wait(TimeSpan.FromSeconds(5));
            }
            catch (AggregateException ex) when (ex.InnerException is OperationCanceledException)
            {
            }
            _httpClient?.Dispose();
            _cts?.Dispose();
        }
    }

    /// <summary>
    /// Carries one analysis result together with the rate and channel count passed to the analyzer.
    /// For MP3 that can be the 44 100 Hz fallback, and for Ogg it is always 48 000 Hz.
    /// </summary>
    public class AudioDataEventArgs : EventArgs
    {
        /// <summary>
        /// The null! initializer only silences the nullable warning. Every producer in this class
        /// sets Analysis before raising the event.
        /// </summary>
        public Core.Interfaces.AudioAnalysisResult Analysis { get; set; } = null!;
        public int SampleRate { get; set; }
        public int Channels { get; set; }
    }
}
