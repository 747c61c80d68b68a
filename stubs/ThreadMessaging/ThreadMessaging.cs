// Stand-in for the ThreadMessaging library, which no registry serves: only the members that
// PrinterTesting's ChildThread calls, written from that use.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace ThreadMessaging
{
    /// <summary>
    /// A queue of messages between threads.
    /// </summary>
    public interface IChannel
    {
        /// <summary>Queues msg; waits while the channel is full.</summary>
        void Send(object msg);

        /// <summary>Waits until a message comes and takes it.</summary>
        object Receive();
    }

    /// <summary>
    /// A channel that holds at most capacity messages.
    /// </summary>
    public class ThreadChannel : IChannel
    {
        private BlockingCollection<object> queue;

        public ThreadChannel(int capacity)
        {
            queue = new BlockingCollection<object>(capacity);
        }

        public void Send(object msg)
        {
            queue.Add(msg);
        }

        public object Receive()
        {
            return queue.Take();
        }
    }

    /// <summary>
    /// Runs Run on one thread of its own. running is true from Start until Stop.
    /// </summary>
    public abstract class SingleRunnable
    {
        protected volatile bool running;
        private Thread thread;
        private bool isBackground;
        private bool interruptOnStop;

        /// <param name="isBackground">the thread does not keep the program alive</param>
        /// <param name="startNow">start the thread at once instead of in Start</param>
        /// <param name="interruptOnStop">Stop interrupts the thread, ending a wait in Run with
        /// ThreadInterruptedException</param>
        protected SingleRunnable(bool isBackground, bool startNow, bool interruptOnStop)
        {
            this.isBackground = isBackground;
            this.interruptOnStop = interruptOnStop;
            if (startNow)
                Start();
        }

        protected abstract void Run();

        public void Start()
        {
            running = true;
            thread = new Thread(Run);
            thread.IsBackground = isBackground;
            thread.Start();
        }

        public void Stop()
        {
            running = false;
            if (interruptOnStop && thread != null)
                thread.Interrupt();
        }
    }
}
