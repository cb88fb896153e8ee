/*
 * Task extensions that race an operation against a cancellation token, run delegates on the thread
 * pool, and block for results. When cancellation wins the race, the abandoned task's disposable
 * result is disposed once it arrives, so the caller can stop waiting without dropping it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MathWorks.MIDELOR.Types
{
    internal static class AsyncHelpers
    {
        public static async Task<T> WithInterruptInternal<T>(this Task<T> task, CancellationToken cancelToken)
            where T : IDisposable
        {
            // return the result of this if the  cancel token is cancelled
            var cancelSource = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            CancellationTokenRegistration ctRegistration =
                cancelToken.Register(state => ((TaskCompletionSource<T>)state).TrySetResult(default), cancelSource);

            try
            {
                var winner = await Task.WhenAny(task, cancelSource.Task).ConfigureAwait(false);
                if (ReferenceEquals(winner, cancelSource.Task))
                {
                    // The original task keeps running, and its result is disposed when it
                    // completes because no caller will receive it.
                    task.ContinueWith(async taskT => (await taskT).Dispose());
                    throw new OperationCanceledException(cancelToken);
                }
                return await task.ConfigureAwait(false);
            }
            finally
            {
                // Removing the registration on every path stops a later cancel from reaching this
                // completion source.
                ctRegistration.Dispose();
            }
        }

        public static async Task<T> MakeAsyncInternal<T>(this Func<T> function) =>
            await Task.Run(function).ConfigureAwait(false);
        public static async Task MakeAsyncInternal(this Action action) =>
            await Task.Run(action).ConfigureAwait(false);

        /// <summary>
        /// GetAwaiter().GetResult() blocks and rethrows the task's own exception rather than
        /// wrapping it in an AggregateException.
        /// </summary>
        public static T WaitAndGetResultInternal<T>(this Task<T> task) => task.GetAwaiter().GetResult();
        public static void WaitAndGetResultInternal(this Task task) => task.GetAwaiter().GetResult();
    }
}
