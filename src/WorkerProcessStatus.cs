namespace Dalvavia
{
    /// <summary>
    /// State of a pooled worker process; only WaitingForCommand is handed out by the pool.
    /// </summary>
    public enum WorkerProcessStatus
    {
        WaitingForCommand,
        Assigned,
        Working,
        WaitingForExitCode,
        WaitingForExit
    }
}
