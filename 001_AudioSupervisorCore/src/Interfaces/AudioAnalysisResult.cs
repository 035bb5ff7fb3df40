namespace AudioSupervisor.Core.Interfaces
{
    /// <summary>
    /// Represents the result of audio analysis on a buffer
    /// </summary>
    public class AudioAnalysisResult
    {
        // Metriques basiques
        public double RmsLeft { get; set; }
        public double RmsRight { get; set; }
        public double PeakLeft { get; set; }
        public double PeakRight { get; set; }
        public double RmsLeftDbfs { get; set; }
        public double RmsRightDbfs { get; set; }

        // Anomalies principales
        public bool IsSilent { get; set; }
        public bool IsLeftChannelMissing { get; set; }
        public bool IsRightChannelMissing { get; set; }

        // Nouvelles anomalies
        /// <summary>
        /// True si les échantillons sont FIGÉS.
        /// </summary>
        public bool IsFrozen { get; set; }

        /// <summary>True si la musique est en LOOP.</summary>
        public bool IsLooping { get; set; }
        public int LoopLengthBuffers { get; set; }

        // Métadonnées
        public int AnalyzedSamples { get; set; }
    }
}
