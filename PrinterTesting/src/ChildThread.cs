/*
 * Runs a loop that takes Message objects from this thread's own channel and hands each to the
 * overridable HandleMessage until the inherited running flag is false or a
 * ThreadInterruptedException ends it. SendMessage queues a message on the receiver's channel and
 * stores the reply thread in the receiver's target field.
 */
using System;
using System.Threading;
using ThreadMessaging;

namespace PrinterTesting
{
    public class ChildThread : SingleRunnable
    {
        private IChannel channel;
        protected ChildThread target;

        public ChildThread()
            : base(true, false, true)
        {
            channel = new ThreadChannel(32);
        }

        protected override void Run()
        {
            try
            {
                System.Console.WriteLine(this.GetType().FullName + " Start");

                while (running)
                {
                    Message msg = (Message)channel.Receive();
                    HandleMessage(msg);

                }
            }
            catch (ThreadInterruptedException)
            {
                System.Console.WriteLine(this.GetType().FullName + " Stopped (controlled interrupt)");
                return;
            }
        }

        protected virtual void HandleMessage(Message msg)
        {

        }

        /// <summary>
        /// Every call overwrites target, so passing null, as replies do, clears it.
        /// </summary>
        public void SendMessage(Message msg, ChildThread recThread)
        {
            target = recThread;
            channel.Send(msg);
        }

    }
}
