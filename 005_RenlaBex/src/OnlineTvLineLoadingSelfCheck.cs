/*
 * Checks at runtime that OnlineTvClient's non-public static generic ObserveTaskCompletionsAsync
 * reports tasks to its callback in the order they complete, not the order they were passed in. It
 * calls the method by reflection with a slow and a fast task, completes the fast one first, and
 * then completes the slow one. It returns true only if the fast value arrived alone while the run
 * was still pending, the run then finished within the timeout, and the values arrived as 2 then 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace RenlaBex;

public static class OnlineTvLineLoadingSelfCheck
{
    public static async Task<bool> RunAsync()
    {
        var method = typeof(OnlineTvClient).GetMethod(
            "ObserveTaskCompletionsAsync",
            BindingFlags.NonPublic | BindingFlags.Static);
        if (method is null)
        {
            return false;
        }

        // Asynchronous continuations stop SetResult from running the awaiting code inline on this
        // thread before the checks below execute.
        var slow = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        var fast = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        var fastObserved = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var observed = new List<int>();
        Action<int> observer = value =>
        {
            observed.Add(value);
            if (value == 2)
            {
                fastObserved.TrySetResult();
            }
        };

        // The slow task comes first in the array, so an observer that simply followed array order
        // would fail the check.
        var runTask = method
            .MakeGenericMethod(typeof(int))
            .Invoke(null, new object?[] { new[] { slow.Task, fast.Task }, observer, CancellationToken.None }) as Task;
        if (runTask is null)
        {
            return false;
        }

        fast.SetResult(2);
        // The check waits at most 1000 ms, and the run must still be pending because the slow task
        // has not completed yet.
        var first = await Task.WhenAny(fastObserved.Task, Task.Delay(1000)).ConfigureAwait(false);
        var fastArrivedFirst = ReferenceEquals(first, fastObserved.Task)
            && observed.SequenceEqual(new[] { 2 })
            && !runTask.IsCompleted;

        slow.SetResult(1);
        first = await Task.WhenAny(runTask, Task.Delay(1000)).ConfigureAwait(false);
        var finished = ReferenceEquals(first, runTask);
        if (finished)
        {
            // Awaiting the completed task rethrows any exception it faulted with.
            await runTask.ConfigureAwait(false);
        }

        var ordered = observed.SequenceEqual(new[] { 2, 1 });
        return fastArrivedFirst && finished && ordered;
    }
}
