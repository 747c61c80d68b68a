/*
 * Tests PrinterTesting's ChildThread with two subclasses that hand each other messages. The test
 * expects three things: messages are handled in order, they are handled on one background thread,
 * and the reply reaches the receiver passed to SendMessage. After Stop, nothing more is handled.
 */
using System.Collections.Concurrent;
using System.Threading;
using PrinterTesting;
using Xunit;

public class ChildThreadTests
{
    class Receiver : ChildThread
    {
        /// <summary>
        /// A BlockingCollection lets the test thread wait, with a timeout, for messages handled on
        /// the child's thread.
        /// </summary>
        public BlockingCollection<Message> Received = new BlockingCollection<Message>();

        protected override void HandleMessage(Message msg)
        {
            Received.Add(msg);
        }
    }

    /// <summary>Records each message with the thread that handled it and replies to the target.</summary>
    class Worker : Receiver
    {
        protected override void HandleMessage(Message msg)
        {
            msg.obj1 = Thread.CurrentThread;
            base.HandleMessage(msg);
            // Replies with what plus 100, so reply 101 pairs with message 1.
            target.SendMessage(new Message { what = msg.what + 100 }, null);
        }
    }

    [Fact]
    public void WorkerHandlesMessagesInOrderOnItsOwnThreadRepliesAndStops()
    {
        var worker = new Worker();
        var receiver = new Receiver();
        worker.Start();
        receiver.Start();

        for (int i = 1; i <= 3; i++)
            worker.SendMessage(new Message { what = i }, receiver);

        Thread workerThread = null;
        for (int i = 1; i <= 3; i++)
        {
            Message msg;
            Assert.True(worker.Received.TryTake(out msg, 5000));
            Assert.Equal(i, msg.what);
            var thread = (Thread)msg.obj1;
            Assert.NotSame(Thread.CurrentThread, thread);
            Assert.True(thread.IsBackground);
            // Every message must be handled on the same thread as the first one.
            Assert.Same(workerThread ?? thread, thread);
            workerThread = thread;

            Assert.True(receiver.Received.TryTake(out msg, 5000));
            Assert.Equal(i + 100, msg.what);
        }

        worker.Stop();
        receiver.Stop();
        Assert.True(workerThread.Join(5000));
        // This is sent after Stop and after the thread has ended, so the 300 ms wait must find
        // nothing handled.
        worker.SendMessage(new Message { what = 4 }, receiver);
        Message late;
        Assert.False(worker.Received.TryTake(out late, 300));
    }
}
