// Stand-in for the EvreNia.BackgroundServices library, which is not available here: a task
// scheduler that runs queued tasks on the thread pool and reports its live state.
using System.Collections.Concurrent;

namespace EvreNia.BackgroundServices.Services;

public class BackgroundTaskScheduler : TaskScheduler
{
    private readonly ConcurrentDictionary<Task, bool> _queuedTasks = new();
    private int _runningTaskCount;

    public BackgroundTaskSchedulerStatusDto Status => new()
    {
        Id = Id,
        MaximumConcurrencyLevel = MaximumConcurrencyLevel,
        QueuedTaskCount = _queuedTasks.Count,
        RunningTaskCount = _runningTaskCount
    };

    protected override void QueueTask(Task task)
    {
        _queuedTasks[task] = true;
        ThreadPool.UnsafeQueueUserWorkItem(_ => Run(task), null);
    }

    private void Run(Task task)
    {
        _queuedTasks.TryRemove(task, out _);
        Interlocked.Increment(ref _runningTaskCount);
        try
        {
            TryExecuteTask(task);
        }
        finally
        {
            Interlocked.Decrement(ref _runningTaskCount);
        }
    }

    protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) =>
        !taskWasPreviouslyQueued && TryExecuteTask(task);

    protected override IEnumerable<Task> GetScheduledTasks() => _queuedTasks.Keys;
}

public class BackgroundTaskSchedulerStatusDto
{
    public int Id { get; set; }
    public int MaximumConcurrencyLevel { get; set; }
    public int QueuedTaskCount { get; set; }
    public int RunningTaskCount { get; set; }
}
