using System;
using System.Threading.Tasks;

namespace App.Chat
{
    /// <summary>A background queue that runs what is enqueued one at a time, in order.</summary>
    public abstract class OrderedQueue
    {
        private readonly object gate = new object();
        private Task tail = Task.FromResult(0);

        public void Enqueue(Action<object> work, object state)
        {
            lock (gate)
                tail = tail.ContinueWith(_ => work(state), TaskScheduler.Default);
        }
    }

    public sealed class EventDispatcher : OrderedQueue
    {
        private static readonly EventDispatcher instance = new EventDispatcher();

        public static EventDispatcher GetInstance()
        {
            return instance;
        }
    }

    /// <summary>The queue of the talk body HTML work, apart from the other events.</summary>
    public sealed class BodyHtmlService : OrderedQueue
    {
        private static readonly BodyHtmlService instance = new BodyHtmlService();

        public static BodyHtmlService GetInstance()
        {
            return instance;
        }
    }
}
