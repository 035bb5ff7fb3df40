using AudioSupervisor.Core.Interfaces;
using System.Numerics;

namespace AudioSupervisor.Core.Audio;

/// <summary>
/// Analizador de audio que calcula métricas RMS, peak y detecta anomalías.
/// Optimizado con SIMD cuando esté disponible.
/// </summary>
public class AudioAnalyzer : IAudioAnalyzer
{
    /// <summary>
    /// Average of both channels' RMS, in dBFS, must fall below this for a buffer to count as
    /// silent.
    /// </summary>
    private readonly double _silenceThresholdDbfs;
    /// <summary>
    /// Each channel is judged on its own against this level; with the defaults a channel below -60
    /// dBFS is missing while silence needs the average below -50.
    /// </summary>
    private readonly double _channelMissingThresholdDbfs;
    /// <summary>
    /// Holds copies of the most recent buffers, oldest first, for frozen-audio comparison.
    /// </summary>
    private readonly List<float[]> _historyBuffer;
    private readonly int _maxHistoryBuffers;
    /// <summary>
    /// Floor for dBFS output so zero or tiny amplitudes never reach Log10 of zero and negative
    /// infinity.
    /// </summary>
    private const double MinDbfs = -120.0; // Minimum sensitive to float32

    // Loop detection
    private readonly Queue<int> _bufferHashes;
    /// <summary>
    /// Counts consecutive Analyze calls that found a repeating pattern; reset to zero on any call
    /// without one.
    /// </summary>
    private int _loopDetectedCount = 0;
    private int _lastDetectedLoopLength = 0;
    private readonly int _maxLoopDetectionBuffers = 50;

    /// <summary>
    /// State is kept between calls, so one instance must serve a single source and be fed buffers
    /// in order.
    /// </summary>
    public AudioAnalyzer(
        double silenceThresholdDbfs = -50.0,
        double channelMissingThresholdDbfs = -60.0,
        int historyBufferCount = 10)
    {
        _silenceThresholdDbfs = silenceThresholdDbfs;
        _channelMissingThresholdDbfs = channelMissingThresholdDbfs;
        _historyBuffer = new List<float[]>();
        _maxHistoryBuffers = historyBufferCount;
        _bufferHashes = new Queue<int>();
    }

    public AudioAnalysisResult Analyze(float[] samples, int sampleRate, int channels)
    {
        // Empty input or zero channels is reported as silent without touching history or loop
        // state.
        if (samples.Length == 0 || channels == 0)
        {
            return new AudioAnalysisResult { IsSilent = true };
        }

        var result = new AudioAnalysisResult { AnalyzedSamples = samples.Length };
        
        // Separar canales
        var leftChannel = new List<float>();
        var rightChannel = new List<float>();

        // Only the first two interleaved channels are read; for 6 channels, samples 0 and 1 of
        // every 6 are kept.
        for (int i = 0; i < samples.Length; i += channels)
        {
            leftChannel.Add(samples[i]);
            
            // A trailing partial frame with no right sample leaves the right list one shorter than
            // the left.
            if (channels > 1 && i + 1 < samples.Length)
            {
                rightChannel.Add(samples[i + 1]);
            }
            else if (channels == 1)
            {
                // Mono: duplicar a ambos canales para análisis
                rightChannel.Add(samples[i]);
            }
        }

        // Calcular métricas por canal
        CalculateMetrics(leftChannel, out double rmsLeft, out double peakLeft);
        CalculateMetrics(rightChannel, out double rmsRight, out double peakRight);

        result.RmsLeft = rmsLeft;
        result.PeakLeft = peakLeft;
        result.RmsRight = rmsRight;
        result.PeakRight = peakRight;

        // Convertir a dBFS
        result.RmsLeftDbfs = AmplitudeToDbfs(result.RmsLeft);
        result.RmsRightDbfs = AmplitudeToDbfs(result.RmsRight);

        // Detectar silencio (promedio de ambos canales bajo threshold)
        double avgRmsDbfs = (result.RmsLeftDbfs + result.RmsRightDbfs) / 2.0;
        // Example: left -40 dBFS and right -70 dBFS average to -55, which is silent with the
        // default -50 threshold even though left alone is not.
        result.IsSilent = avgRmsDbfs < _silenceThresholdDbfs;

        // Detectar canal faltante
        result.IsLeftChannelMissing = result.RmsLeftDbfs < _channelMissingThresholdDbfs;
        result.IsRightChannelMissing = result.RmsRightDbfs < _channelMissingThresholdDbfs;

        // Detectar congelación
        result.IsFrozen = DetectFrozenAudio(samples);

        // Detectar loop
        var (isLooping, loopLength) = DetectAudioLoop(samples);
        result.IsLooping = isLooping;
        result.LoopLengthBuffers = loopLength;

        // Añadir a historial
        AddToHistory(samples);

        return result;
    }

    private void CalculateMetrics(List<float> samples, out double rms, out double peak)
    {
        if (samples.Count == 0)
        {
            rms = 0;
            peak = 0;
            return;
        }

        double sumSquared = 0;
        double maxAbsolute = 0;

        // SIMD optimization if available
        if (Vector.IsHardwareAccelerated && samples.Count >= Vector<float>.Count)
        {
            int vectorSize = Vector<float>.Count;
            int vectorCount = samples.Count / vectorSize;
            
            Vector<float> vSum = Vector<float>.Zero;
            // Starting the max at zero is correct because every lane then holds absolute values.
            Vector<float> vMax = Vector<float>.Zero;

            for (int i = 0; i < vectorCount; i++)
            {
                // ToArray copies the whole list on every iteration of this loop.
                var v = new Vector<float>(samples.ToArray(), i * vectorSize);
                vSum += v * v;
                var abs = Vector.Abs(v);
                vMax = Vector.Max(vMax, abs);
            }

            // Sumar componentes del vector
            for (int i = 0; i < vectorSize; i++)
            {
                sumSquared += vSum[i];
                maxAbsolute = Math.Max(maxAbsolute, vMax[i]);
            }

            // Procesar resto
            for (int i = vectorCount * vectorSize; i < samples.Count; i++)
            {
                float f = samples[i];
                sumSquared += f * f;
                maxAbsolute = Math.Max(maxAbsolute, Math.Abs(f));
            }
        }
        else
        {
            // Fallback sin SIMD
            foreach (var sample in samples)
            {
                sumSquared += sample * sample;
                maxAbsolute = Math.Max(maxAbsolute, Math.Abs(sample));
            }
        }

        // Example: samples 0.5 and -0.5 give sum 0.5 over 2, so RMS is 0.5.
        rms = Math.Sqrt(sumSquared / samples.Count);
        peak = maxAbsolute;
    }

    private double AmplitudeToDbfs(double amplitude)
    {
        if (amplitude <= 0)
        {
            return MinDbfs;
        }

        // Example: amplitude 0.1 gives 20 * -1 = -20 dBFS; 1.0 gives 0.
        return Math.Max(20 * Math.Log10(amplitude), MinDbfs);
    }

    private bool DetectFrozenAudio(float[] samples)
    {
        // Comparar con buffers anteriores
        if (_historyBuffer.Count < 3)
        {
            return false;
        }

        // Si coincide con al menos 2 de los últimos 3 buffers, es congelado
        int matchCount = 0;
        for (int i = Math.Max(0, _historyBuffer.Count - 3); i < _historyBuffer.Count; i++)
        {
            var lastBuffer = _historyBuffer[i];
            // Buffers of a different length never count as a match.
            if (lastBuffer.Length == samples.Length)
            {
                // Comparación simple (no exacta por floating point)
                double diff = 0;
                int compareLen = Math.Min(lastBuffer.Length, samples.Length);
                for (int j = 0; j < compareLen; j++)
                {
                    double d = samples[j] - lastBuffer[j];
                    diff += d * d;
                }
                diff /= compareLen;

                // Si diferencia es muy pequeña, es el mismo buffer
                if (diff < 1e-8)
                {
                    matchCount++;
                }
            }
        }

        // Two of the last three stored buffers must match the current one.
        return matchCount >= 2;
    }

    /// <summary>
    /// Detección de bucles (loops) en audio.
    /// Calcula una huella digital (fingerprint) de cada buffer y detecta cuando
    /// aparece el mismo patrón repetidamente.
    /// </summary>
    private (bool, int) DetectAudioLoop(float[] samples)
    {
        // Calcular huella digital del buffer actual
        int bufferHash = CalculateAudioFingerprint(samples);

        // Añadir a cola de hashes
        _bufferHashes.Enqueue(bufferHash);
        
        // Limitar tamaño de cola
        while (_bufferHashes.Count > _maxLoopDetectionBuffers)
        {
            _bufferHashes.Dequeue();
        }

        // Necesitamos al menos 3 ciclos completos de datos para detectar un bucle
        // (ej: 3+ repeticiones de un patrón de 2 buffers)
        if (_bufferHashes.Count < 6)
        {
            return (false, 0);
        }

        // Buscar patrones repetidos: detectar cuando el mismo patrón de hashes se repite
        var hashArray = _bufferHashes.ToArray();

        // Buscar patrones de longitud 2-20 (ultra agresivo/sensible)
        for (int patternLength = 2; patternLength <= Math.Min(20, hashArray.Length / 3); patternLength++)
        {
            bool foundPattern = true;
            int cycles = 0;
            
            // Comparar desde el final hacia atrás con el patrón
            for (int i = hashArray.Length - patternLength; i >= patternLength * 2; i -= patternLength)
            {
                bool cycle = true;
                
                // Comparar el patrón actual con el anterior
                for (int j = 0; j < patternLength; j++)
                {
                    int currentIdx = i + j;
                    int prevIdx = currentIdx - patternLength;

                    if (currentIdx >= hashArray.Length || prevIdx < 0)
                    {
                        cycle = false;
                        break;
                    }

                    if (hashArray[currentIdx] != hashArray[prevIdx])
                    {
                        cycle = false;
                        break;
                    }
                }

                if (cycle)
                {
                    cycles++;
                }
                else
                {
                    foundPattern = false;
                    break;
                }

                // Si encontramos 2 ciclos consecutivos, es un bucle confirmado (ultra agresivo).
                if (cycles >= 2)
                {
                    break;
                }
            }

            if (foundPattern && cycles >= 2)
            {
                _loopDetectedCount++;
                _lastDetectedLoopLength = patternLength;

                // Requerimos al menos 2 detecciones consecutivas para alertar (ultra agresivo/sensible)
                if (_loopDetectedCount >= 2)
                {
                    return (true, patternLength);
                }

                // The count is kept for the next call, which must find a pattern too.
                return (false, 0);
            }
        }

        // Reached when no pattern length qualified.
        _loopDetectedCount = 0;
        return (false, 0);
    }

    /// <summary>
    /// Calcula una huella digital (fingerprint) del buffer de audio.
    /// Utiliza un hash de la distribución RMS en 8 bloques.
    /// </summary>
    private int CalculateAudioFingerprint(float[] samples)
    {
        int blockSize = samples.Length / 8;
        // Buffers with fewer than 8 samples all fingerprint to 0, so runs of them look identical.
        if (blockSize == 0) return 0;

        int hash = 17;

        // Calcular RMS por bloque (8 bloques)
        for (int block = 0; block < 8; block++)
        {
            int startIdx = block * blockSize;
            // Samples past 8 * blockSize are ignored; with 20 samples the block size is 2 and the
            // last 4 samples are unused.
            int endIdx = Math.Min(startIdx + blockSize, samples.Length);

            double sumSquared = 0;
            for (int i = startIdx; i < endIdx; i++)
            {
                sumSquared += samples[i] * samples[i];
            }

            double rms = Math.Sqrt(sumSquared / (endIdx - startIdx));

            // Cuantificar RMS en pasos de 5 (escala 0-100)
            int quantized = (int)(rms * 100) / 5 * 5;

            // Combinar con hash multiplicando por 31 y sumando
            hash = hash * 31 + quantized;
        }

        return hash;
    }

    private void AddToHistory(float[] samples)
    {
        // Copiar samples a buffer
        var buffer = new float[samples.Length];
        // Stores a copy so the caller may reuse its sample array without changing history.
        Array.Copy(samples, buffer, samples.Length);

        _historyBuffer.Add(buffer);

        // Mantener solo últimos N buffers
        while (_historyBuffer.Count > _maxHistoryBuffers)
        {
            _historyBuffer.RemoveAt(0);
        }
    }
}
