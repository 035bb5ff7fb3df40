namespace AudioSupervisor.Core.Interfaces;

/// <summary>
/// Resultado del análisis de audio con métricas y detecciones
/// </summary>
public class AudioAnalysisResult
{
    /// <summary>RMS en canal izquierdo (0.0 a 1.0)</summary>
    public double RmsLeft { get; set; }

    /// <summary>RMS en canal derecho (0.0 a 1.0)</summary>
    public double RmsRight { get; set; }

    /// <summary>Peak en canal izquierdo</summary>
    public double PeakLeft { get; set; }

    /// <summary>Peak en canal derecho</summary>
    public double PeakRight { get; set; }

    /// <summary>RMS en dBFS para canal izquierdo</summary>
    public double RmsLeftDbfs { get; set; }

    /// <summary>RMS en dBFS para canal derecho</summary>
    public double RmsRightDbfs { get; set; }

    /// <summary>Total de muestras analizadas</summary>
    public int AnalyzedSamples { get; set; }

    /// <summary>Indica si el audio está silencioso</summary>
    public bool IsSilent { get; set; }

    /// <summary>Indica si el audio está congelado (mismo buffer repetido)</summary>
    public bool IsFrozen { get; set; }

    /// <summary>Indica si hay un loop de audio detectado</summary>
    public bool IsLooping { get; set; }

    /// <summary>Longitud del loop detectado (si existe)</summary>
    public int LoopLengthBuffers { get; set; }

    /// <summary>Indica si falta el canal izquierdo</summary>
    public bool IsLeftChannelMissing { get; set; }

    /// <summary>Indica si falta el canal derecho</summary>
    public bool IsRightChannelMissing { get; set; }
}

/// <summary>
/// Interface para el analizador de audio que procesa muestras PCM
/// </summary>
public interface IAudioAnalyzer
{
    /// <summary>
    /// Analiza un buffer de muestras PCM y retorna métricas de audio
    /// </summary>
    /// <param name="samples">Buffer de muestras PCM (f32 o s16 normalizado)</param>
    /// <param name="sampleRate">Frecuencia de muestreo (Hz)</param>
    /// <param name="channels">Número de canales (1=mono, 2=stereo)</param>
    /// <returns>Resultado del análisis con métricas y detecciones</returns>
    AudioAnalysisResult Analyze(float[] samples, int sampleRate, int channels);
}
