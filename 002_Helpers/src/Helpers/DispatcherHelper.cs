/*
 * Funnels three call shapes, a plain action, an async function and an async function with a
 * result, into the generic overload. That overload either runs the work inline or queues it on the
 * window's dispatcher queue and passes its outcome back through a TaskCompletionSource. The two
 * non-generic overloads wrap their work so it returns true, which gives the generic overload a
 * result type while callers still see a plain Task.
 */
using System;
using System.Threading.Tasks;

namespace VallaTix.Helpers
{
    /// <summary>
    /// Runs work on the main window's UI thread (<see cref="WindowHelper.DispatcherQueue"/>);
    /// the returned task completes when the work has finished there. Work runs inline when the
    /// caller is already on that thread, or when no window exists yet.
    /// </summary>
    public static class DispatcherHelper
    {
        public static Task ExecuteOnUIThreadAsync(Action action)
        {
            ArgumentNullException.ThrowIfNull(action);
            return ExecuteOnUIThreadAsync(() =>
            {
                action();
                // Synchronous work becomes an already completed task. An exception from action
                // leaves this lambda and is turned into a faulted task by the generic overload.
                return Task.FromResult(true);
            });
        }

        public static Task ExecuteOnUIThreadAsync(Func<Task> function)
        {
            ArgumentNullException.ThrowIfNull(function);
            return ExecuteOnUIThreadAsync(async () =>
            {
                await function();
                return true;
            });
        }

        public static Task<T> ExecuteOnUIThreadAsync<T>(Func<Task<T>> function)
        {
            ArgumentNullException.ThrowIfNull(function);
            var queue = WindowHelper.DispatcherQueue;
            if (queue == null || queue.HasThreadAccess)
            {
                try
                {
                    // On the inline path, a null task from function counts as finished with
                    // default(T), and a synchronous throw becomes a faulted task instead of
                    // escaping to the caller.
                    return function() ?? Task.FromResult(default(T));
                }
                catch (Exception ex)
                {
                    return Task.FromException<T>(ex);
                }
            }

            // RunContinuationsAsynchronously keeps the caller's continuation from running inside
            // SetResult on the UI thread.
            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var queued = queue.TryEnqueue(async () =>
            {
                try
                {
                    var task = function();
                    completion.SetResult(task == null ? default : await task);
                }
                catch (Exception ex)
                {
                    completion.SetException(ex);
                }
            });
            // Without this, work the queue refused would leave the returned task pending forever.
            if (!queued)
                completion.SetException(new InvalidOperationException("The UI thread's dispatcher queue no longer accepts work."));
            return completion.Task;
        }
    }
}
