/*
 * Adds a timeout to any task: the task races a delay of the given milliseconds, and the caller
 * either gets the task's own outcome or a TimeoutException.
 */
using System;
using Kvaser.CanLib;
using System.Threading;
using System.Threading.Tasks;

namespace SOLMEDEX.Extensions {
    public static class SOLMEDEXExtensions {
        public static async Task TimeoutAfter(this Task task, int timeout) {
            using (var timeoutCancellationTokenSource = new CancellationTokenSource()) {
                if (await Task.WhenAny(task, Task.Delay(timeout, timeoutCancellationTokenSource.Token)) == task) {
                    // Cancelling the token stops the still-pending delay, so its timer is released
                    // as soon as the task has won the race.
                    timeoutCancellationTokenSource.Cancel();
                    // Awaiting passes on the task's exception or cancellation.
                    await task;
                    task.Dispose();
                }
                else {
                    timeoutCancellationTokenSource.Cancel();
                    throw new TimeoutException("The operation has timed out.");
                }
            }
        }
    }
}
