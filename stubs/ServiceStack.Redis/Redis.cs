// A replacement for the ServiceStack.Redis package, which NuGet does not serve here. It holds only
// what RedisClient/src/RedisClient.cs calls and hands the Redis work on to
// StackExchange.Redis.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using StackExchange.Redis;

namespace ServiceStack.Redis
{
    public interface IRedisClient : IDisposable
    {
        IRedisSubscription CreateSubscription();
        long PublishMessage(string toChannel, string message);
    }

    public interface IRedisSubscription
    {
        event Action<string> OnSubscribe;
        event Action<string, string> OnMessage;
        event Action<string> OnUnSubscribe;
        void SubscribeToChannels(params string[] channels);
        void UnSubscribeFromChannels(params string[] channels);
        void UnSubscribeFromAllChannels();
    }

    /// <summary>
    /// Each client is its own connection to the host; the host may carry ":port", else 6379.
    /// </summary>
    public class BasicRedisClientManager : IDisposable
    {
        private readonly string host;

        public BasicRedisClientManager(string host)
        {
            this.host = host;
        }

        public IRedisClient GetClient() => new Connection(ConnectionMultiplexer.Connect(host));

        public void Dispose() { }

        private class Connection : IRedisClient
        {
            private readonly ConnectionMultiplexer multiplexer;

            public Connection(ConnectionMultiplexer multiplexer)
            {
                this.multiplexer = multiplexer;
            }

            public IRedisSubscription CreateSubscription() => new Subscription(multiplexer.GetSubscriber());

            public long PublishMessage(string toChannel, string message) =>
                multiplexer.GetSubscriber().Publish(RedisChannel.Literal(toChannel), message);

            public void Dispose() => multiplexer.Dispose();
        }

        /// <summary>
        /// SubscribeToChannels blocks its thread while any channel is subscribed and runs every
        /// handler on that thread, so what a handler throws comes out of it. Unsubscribing from
        /// another thread is queued to that thread too, and ends the block with the last channel.
        /// </summary>
        private class Subscription : IRedisSubscription
        {
            private readonly ISubscriber subscriber;
            private readonly BlockingCollection<Action> pending = new BlockingCollection<Action>();
            private readonly List<string> subscribed = new List<string>();

            public event Action<string> OnSubscribe;
            public event Action<string, string> OnMessage;
            public event Action<string> OnUnSubscribe;

            public Subscription(ISubscriber subscriber)
            {
                this.subscriber = subscriber;
            }

            public void SubscribeToChannels(params string[] channels)
            {
                foreach (string channel in channels)
                {
                    subscriber.Subscribe(RedisChannel.Literal(channel),
                        (ch, message) => pending.Add(() => OnMessage?.Invoke(ch.ToString(), message.ToString())));
                    subscribed.Add(channel);
                    OnSubscribe?.Invoke(channel);
                }
                while (subscribed.Count > 0)
                    pending.Take()();
            }

            public void UnSubscribeFromChannels(params string[] channels) =>
                pending.Add(() => UnSubscribe(channels));

            public void UnSubscribeFromAllChannels() =>
                pending.Add(() => UnSubscribe(subscribed.ToArray()));

            private void UnSubscribe(string[] channels)
            {
                foreach (string channel in channels)
                {
                    if (!subscribed.Remove(channel))
                        continue;
                    subscriber.Unsubscribe(RedisChannel.Literal(channel));
                    OnUnSubscribe?.Invoke(channel);
                }
            }
        }
    }
}
