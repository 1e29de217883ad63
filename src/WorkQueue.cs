/*
 * Runs queued asynchronous work one item at a time on a background task, pausing after each item
 * for a delay the item sets. Callers enqueue through AddWork, which wraps the delegate in a
 * QueueItem. Start launches a loop that waits on the nextAction gate, takes the next item, awaits
 * it and then reopens the gate after the delay. Stop cancels the shared token, discards pending
 * items and ends the loop; Dispose calls Stop, waits briefly for the worker and disposes the queue
 * and token source. WorkQueueEmpty fires when an item completes and its delay ends with nothing
 * else queued.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.VisualStudio.Threading;
using ZoomIntegration_Part.Utilities;

namespace ZoomIntegration_Part
{
    /// <summary>
    /// Queue item that can hold either an async action/task or async function/task with return value
    /// </summary>
    public class QueueItem
    {
        /// <summary>
        /// Exactly one of AsyncTask and AsyncTaskWithoutDelay is set, chosen by the constructor
        /// used; HasReturnValue tells the worker which one to call.
        /// </summary>
        public Func<Task<int>> AsyncTask { get; }
        public Func<Task> AsyncTaskWithoutDelay { get; }
        /// <summary>
        /// Milliseconds to wait after the item runs; for AsyncTask items it is used only when the
        /// returned value is below zero.
        /// </summary>
        public int DefaultDelayAfterExecution { get; }
        public string TaskName { get; set; }

        /// <summary>
        /// Constructor for async function/task with return value
        /// </summary>
        public QueueItem(Func<Task<int>> asyncTask, string taskName, int delayAfterExecution = 0)
        {
            this.AsyncTask = asyncTask ?? throw new ArgumentNullException(nameof(asyncTask));
            this.TaskName = taskName;
            this.DefaultDelayAfterExecution = delayAfterExecution;
        }

        /// <summary>
        /// Constructor for async action/task without return value
        /// </summary>
        public QueueItem(Func<Task> asyncAction, string taskName, int delayAfterExecution = 0)
        {
            this.AsyncTaskWithoutDelay = asyncAction ?? throw new ArgumentNullException(nameof(asyncAction));
            this.TaskName = taskName;
            this.DefaultDelayAfterExecution = delayAfterExecution;
        }

        public override string ToString()
        {
            return $"QueueItem(Name={TaskName}, Delay={DefaultDelayAfterExecution}ms)";
        }

        /// <summary>
        /// Check if this item has a return value
        /// </summary>
        public bool HasReturnValue()
        {
            return AsyncTask != null;
        }
    }

    public class WorkQueue : IWorkQueue, IDisposable
    {
        /// <summary>
        /// Holds items until the worker takes them; Take blocks the worker thread while the queue
        /// is empty.
        /// </summary>
        private readonly BlockingCollection<QueueItem> actionQueue;
        private readonly CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Set by Stop and never cleared, so once stopped, a later Start runs a loop that ends at
        /// once.
        /// </summary>
        private bool exit;
        private bool disposed;
        private readonly ILogger logger;
        
        /// <summary>
        /// Auto-reset gate that lets one item start per signal; the constructor sets it so the
        /// first item runs without waiting, and the paths that follow an item set it again.
        /// </summary>
        private readonly AsyncAutoResetEvent nextAction;

        public string Owner { get; set; }

        /// <summary>
        /// Raised from the worker loop; exceptions thrown by handlers are logged and do not stop
        /// the loop.
        /// </summary>
        public event EventHandler WorkQueueEmpty;

        private Task workerTask;

        public WorkQueue()
        {
            this.actionQueue = new BlockingCollection<QueueItem>();
            this.cancellationTokenSource = new CancellationTokenSource();
            this.logger = IocContainer.Container.Resolve<ILogger>();
            this.nextAction = new AsyncAutoResetEvent();
            this.nextAction.Set();
            this.disposed = false;
        }

        /// <summary>
        /// Add async task/function to the queue (no return value needed)
        /// </summary>
        public void AddWork(Func<Task> asyncTask, string taskName = "")
        {
            // After Dispose the item is dropped with only a log entry; after Stop alone it is
            // still queued, but the stopped worker will not run it.
            if (this.disposed)
            {
                LoggingHelper.Log(this.logger, $"WorkQueue({Owner}).AddWork - adding async task for '{taskName}' failed (workQueue disposed).");
                return;
            }
            this.actionQueue.Add(new QueueItem(asyncTask, taskName));
        }

        /// <summary>
        /// Add async function/task to the queue with custom delay from execution result
        /// </summary>
        public void AddWork(Func<Task<int>> asyncTask, string taskName, int delay)
        {
            if (this.disposed)
            {
                LoggingHelper.Log(this.logger, $"WorkQueue({Owner}).{nameof(AddWork)} - adding async task for '{taskName}' with delay {delay}ms failed (workQueue disposed).");
                return;
            }
            this.actionQueue.Add(new QueueItem(asyncTask, taskName, delay));
        }

        public void Start()
        {
            LoggingHelper.Log(this.logger, $"WorkQueue({Owner}).Start");

            this.workerTask = Task.Run(async () =>
            {
                while (!this.exit)
                {
                    try
                    {

                        // Waits for the gate before taking an item; a cancellation from Stop
                        // throws OperationCanceledException here or in Take, which is caught below
                        // to end the loop.
                        await this.nextAction.WaitAsync(cancellationTokenSource.Token);

                        QueueItem delayedAction = this.actionQueue.Take(this.cancellationTokenSource.Token);

                        if (delayedAction != null)
                        {
                            try
                            {
                                int actualDelay = -1;

                                if (delayedAction.HasReturnValue())
                                {
                                    int returnValue = await delayedAction.AsyncTask();
                                    // A returned value of 0 or more overrides the default delay:
                                    // returning 250 gives a 250 ms pause, and returning -1 falls
                                    // back to the delay passed to AddWork.
                                    actualDelay = returnValue > -1 ? returnValue : delayedAction.DefaultDelayAfterExecution;
                                }
                                else
                                {
                                    await delayedAction.AsyncTaskWithoutDelay();
                                    actualDelay = delayedAction.DefaultDelayAfterExecution;
                                }
                                // This is awaited inside the loop, so the worker itself pauses for
                                // the delay before looking at the queue again.
                                await SignalNextActionAfterDelayAsync(actualDelay);

                                // Checked after the delay, so items added during the pause keep
                                // the event from firing.
                                if (actionQueue.Count == 0)
                                {
                                    // Raise event when queue is empty
                                    try
                                    {
                                        WorkQueueEmpty?.Invoke(this, EventArgs.Empty);
                                    }
                                    catch (Exception ex)
                                    {
                                        LoggingHelper.Log(this.logger, $"WorkQueue({Owner}).Start - WorkQueueEmpty event handler error: {ex.Message}");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                
                                // A failed item skips its delay; setting the gate here lets the
                                // next item start straight away.
                                LoggingHelper.Log(this.logger, $"WorkQueue({Owner}).Start - Action execution error: {ex.Message}");
                                this.nextAction.Set();
                            }
                        }
                        else
                        {
                            this.nextAction.Set();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Expected when cancellation token is cancelled
                        LoggingHelper.Log(this.logger, $"WorkQueue({Owner}).Start - operation cancelled, exiting loop");
                        // Stop's cancellation arrives here from WaitAsync or Take and ends the
                        // worker.
                        break;
                    }
                    catch (Exception ex)
                    {
                        // General exception handling
                        LoggingHelper.Log(this.logger, $"WorkQueue({Owner}).Start - unexpected exception: {ex.Message}");
                        this.nextAction.Set();

                        // Outside a stop, the exception is rethrown. That ends the loop and faults
                        // workerTask so the continuation below logs it, and no later items run
                        // until Start is called again.
                        if (!this.exit)
                            throw;
                    }
                }

                LoggingHelper.Log(this.logger, $"WorkQueue({Owner}).Start - exiting work loop");
            });

            // Add exception handling to the task
            this.workerTask.ContinueWith(t =>
            {
                // Runs only when the worker faults, which happens through the rethrow in the loop.
                LoggingHelper.Log(this.logger, $"WorkQueue({Owner}).Start continuation: - Got an exception: {t.Exception?.GetBaseException()?.Message}");
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        public void Stop()
        {
            LoggingHelper.Log(this.logger, $"WorkQueue({Owner}).Stop - draining queue");

            // Setting exit makes a worker that is mid-item leave the loop once that item ends, and
            // cancelling wakes a worker blocked in WaitAsync, Take or a delay.
            this.exit = true;
            this.cancellationTokenSource.Cancel();

            int discardedCount = 0;
            // Pending items are removed without running, and only their names are logged.
            while (this.actionQueue.TryTake(out QueueItem item))
            {
                discardedCount++;
                LoggingHelper.Log(this.logger, $"WorkQueue({Owner}).Stop - discarding task: {item.TaskName}");
            }

            if (discardedCount > 0)
            {
                LoggingHelper.Log(this.logger, $"WorkQueue({Owner}).{nameof(Stop)} - discarded {discardedCount} pending tasks");
            }

            // Signal the waiting operation
            this.nextAction.Set();
           
        }

        /// <summary>
        /// The gate is an auto-reset event, so repeated calls before the worker waits still let
        /// only one item through.
        /// </summary>
        public void SignalNextAction()
        {
            this.nextAction.Set();
        }

        /// <summary>
        /// Signals the next action after a specified delay without blocking the thread
        /// </summary>
        public async Task SignalNextActionAfterDelayAsync(int delayMilliseconds)
        {
            // A delay of 0 or less reopens the gate at once; a cancelled delay leaves it closed,
            // since the loop is stopping anyway.
            if (delayMilliseconds > 0)
            {
                try
                {
                    // Use Task.Delay instead of Thread.Sleep - doesn't block the thread
                    await Task.Delay(delayMilliseconds, cancellationTokenSource.Token);
                    this.nextAction.Set();
                }
                catch (OperationCanceledException)
                {
                    // Delay was cancelled, do nothing
                    LoggingHelper.Log(this.logger, $"WorkQueue({Owner}).SignalNextActionAfterDelayAsync - Delay cancelled");
                }
                catch (Exception ex)
                {
                    LoggingHelper.Log(this.logger, $"WorkQueue({Owner}).SignalNextActionAfterDelayAsync - Exception: {ex.Message}");
                    this.nextAction.Set();
                }
            }
            else
            {
                this.nextAction.Set();
            }
        }

        /// <summary>
        /// Checks if there are any work items left in the queue
        /// </summary>
        public bool HasWorkLeft()
        {
            return actionQueue.Count > 0;
        }


        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The flag makes repeated calls do nothing; with disposing false only the flag is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed)
                return;

            this.disposed = true;

            if (disposing)
            {
                try
                {
                    LoggingHelper.Log(this.logger, $"WorkQueue({Owner}).Dispose - disposing workqueue");
                    this.Stop();

                    // Wait for worker task to complete with timeout
                    if (this.workerTask != null && !this.workerTask.IsCompleted)
                    {
                        // Waits at most 5 seconds; after a timeout, disposal goes on without the
                        // worker having finished.
                        if (!this.workerTask.Wait(TimeSpan.FromSeconds(5)))
                        {
                            LoggingHelper.Log(this.logger, $"WorkQueue({Owner}).Dispose - worker task did not complete in time");
                        }
                    }

                    this.cancellationTokenSource?.Dispose();
                    this.actionQueue?.Dispose();
                }
                catch (Exception ex)
                {
                    // Exceptions during disposal are logged rather than propagated, including a
                    // faulted worker that Wait rethrows as an AggregateException.
                    LoggingHelper.Log(this.logger, $"WorkQueue({Owner}).Dispose - exception: {ex.Message}");
                }
            }
        }
    }
}
