/*
 * Defines a queue of named async work items that is started and stopped, advanced by signalling
 * the next action, and that raises an event when it runs empty.
 */
using System;
using System.Threading.Tasks;

namespace ZoomIntegration_Part
{
    public interface IWorkQueue : IDisposable
    {
        void Start();
        void Stop();

        void AddWork(Func<Task> asyncTask, string taskName);

        void AddWork(Func<Task<int>> asyncTask, string taskName, int delay);

        string Owner { get; set; }

        void SignalNextAction();

        Task SignalNextActionAfterDelayAsync(int delayMilliseconds);

        bool HasWorkLeft();

        event EventHandler WorkQueueEmpty;
    }
}
