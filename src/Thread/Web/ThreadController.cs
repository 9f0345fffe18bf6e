/*
 * Reports thread pool usage and the background task scheduler's status to callers who pass the
 * core.maintainer permission policy.
 */
using EvreNia.BackgroundServices.Services;
using EvreNia.Core.Web.Thread.Model;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Threading;

namespace EvreNia.Core.Web.Thread.Web;


/// <summary>
/// Callers must be authenticated under the default policy and must also pass the method's
/// "Permission:core.maintainer" policy; both checks must succeed.
/// </summary>
[Authorize()]
[Route("api/[controller]")]
[ApiController()]
public class ThreadController : ControllerBase
{
    [HttpGet("Status")]
	[Authorize(policy: "Permission:core.maintainer")]
	public ThreadStatus GetThreadStatus([FromServices] BackgroundTaskScheduler backgroundTaskScheduler)
    {
        // ThreadPool információk
        ThreadPool.GetAvailableThreads(out var workerAvailable, out var completionPortAvailable);
        // The three limit readings and the counters below come from separate calls, so they
        // describe slightly different moments.
        ThreadPool.GetMaxThreads(out var workerMax, out var completionPortMax);
        ThreadPool.GetMinThreads(out var workerMin, out var completionPortMin);
        var threadStatus = new ThreadStatus
        {
            ThreadPool = new ThreadPoolStatus
            {
                ThreadCount = ThreadPool.ThreadCount,
                CompletedWorkItemCount = ThreadPool.CompletedWorkItemCount,
                PendingWorkItemCount = ThreadPool.PendingWorkItemCount,
                WorkerThreads = new ThreadPoolThreadInfo
                {
                    AvailableThreads = workerAvailable,
                    MaxThreads = workerMax,
                    MinThreads = workerMin
                },
                CompletionPortThreads = new ThreadPoolThreadInfo
                {
                    AvailableThreads = completionPortAvailable,
                    MaxThreads = completionPortMax,
                    MinThreads = completionPortMin
                }
            },
            EvreNiaTaskSchedulers = new List<BackgroundTaskSchedulerStatusDto>()
            {
               backgroundTaskScheduler.Status
            }
        };

        return threadStatus;
    }
}
