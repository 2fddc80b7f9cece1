// Part of the engine service stand-ins: how they answer. A service answers on the event
// aggregator after the call has returned, from a thread of its own; the stand-ins do the same,
// after a short latency.
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Prism.Events;

namespace Stubs.Engines
{
    public abstract class EngineBase
    {
        private static int _pending;

        protected EngineBase(IEventAggregator eventAggregator, MeasurementStore store)
        {
            EventAggregator = eventAggregator;
            Store = store;
        }

        /// <summary>
        /// How long a service takes to answer.
        /// </summary>
        public static TimeSpan Latency { get; set; } = TimeSpan.FromMilliseconds(200);

        protected IEventAggregator EventAggregator { get; }

        protected MeasurementStore Store { get; }

        /// <summary>
        /// Waits until no engine has an answer left to send, including answers to calls made by
        /// the handlers of earlier answers; false when the timeout passed first.
        /// </summary>
        public static bool WaitIdle(TimeSpan timeout)
        {
            var watch = Stopwatch.StartNew();
            while (Volatile.Read(ref _pending) > 0)
            {
                if (watch.Elapsed > timeout)
                {
                    return false;
                }

                Thread.Sleep(10);
            }

            return true;
        }

        /// <summary>
        /// Publishes the event later, from another thread. A handler's error is written to the
        /// error output, as a service would log it.
        /// </summary>
        protected void Answer<TEvent>(TEvent payload)
        {
            Interlocked.Increment(ref _pending);
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(Latency);
                    EventAggregator.GetEvent<PubSubEvent<TEvent>>().Publish(payload);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                }
                finally
                {
                    Interlocked.Decrement(ref _pending);
                }
            });
        }
    }
}
