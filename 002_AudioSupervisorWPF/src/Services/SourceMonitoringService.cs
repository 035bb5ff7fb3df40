namespace AudioSupervisor.WPF.Services
{
    /// <summary>
    /// Start and stop for one source, kept apart from the commands that apply to all sources.
    /// </summary>
    public enum SourceCommand { Start, Stop }
    public enum GlobalCommand { StartAll, StopAll }
}
