/*
 * Init-only snapshots that ThreadController fills once per request: thread pool counters, worker
 * and completion port limits, and the background task scheduler's status.
 */
using EvreNia.BackgroundServices.Services;

namespace EvreNia.Core.Web.Thread.Model;

public class ThreadPoolStatus
{
    public int ThreadCount { get; init; }
    public long CompletedWorkItemCount { get; init; }
    public long PendingWorkItemCount { get; init; }
    public ThreadPoolThreadInfo WorkerThreads { get; init; }
    public ThreadPoolThreadInfo CompletionPortThreads { get; init; }
}

public class ThreadPoolThreadInfo
{
    public int AvailableThreads { get; init; }
    public int MaxThreads { get; init; }
    public int MinThreads { get; init; }
}

public class ThreadStatus
{
    /// <summary>
    /// ThreadController puts a single entry here.
    /// </summary>
    public List<BackgroundTaskSchedulerStatusDto> EvreNiaTaskSchedulers { get; init; }
    public ThreadPoolStatus ThreadPool { get; init; }
}
