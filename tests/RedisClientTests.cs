/*
 * Checks RedisClient.Subscribe against a loopback publisher, once with keepalive 1 and once with
 * 0. A subscriber thread blocks inside Subscribe, signals through its callback once the
 * subscription is in place, and queues every message handed to the handler. The test publishes
 * "import" and expects exactly that message. Unsubscribe must then make Subscribe return with
 * nothing else queued.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Dorsatec.Agora.Exchange;
using StackExchange.Redis;
using Xunit;

namespace Dorsatec.Agora.Exchange.Tests
{
    /// <summary>
    /// Against the redis-server on loopback, found through the host of serviceEndpoint.
    /// </summary>
    public class RedisClientTests
    {
        /// <summary>
        /// Keepalive 0 publishes none and never times the subscription out.
        /// </summary>
        [Theory, InlineData(1), InlineData(0)]
        public void SubscribeGetsImportButNotKeepaliveAndUnsubscribeEndsIt(long keepalive)
        {
            using (var agora = new Agora())
            using (var publisher = ConnectionMultiplexer.Connect("localhost"))
            using (var redis = new RedisClient())
            {
                var channel = RedisChannel.Literal("redis-test");
                var messages = new BlockingCollection<string>();
                var subscribed = new ManualResetEventSlim();
                var subscriber = new Thread(() =>
                {
                    // A timeout becomes a queued message, so it fails the later Equal or Empty
                    // assertions.
                    try { redis.Subscribe("redis-test", (ch, message) => messages.Add(message), ch => subscribed.Set(), keepalive); }
                    catch (TimeoutException e) { messages.Add(e.Message); }
                });
                subscriber.Start();
                Assert.True(subscribed.Wait(10000));

                // With keepalive 1, about two keepalives pass here, and none may reach the
                // handler.
                Thread.Sleep(2500); // keepalive messages pass meanwhile, once a second where on
                publisher.GetSubscriber().Publish(channel, "import");
                Assert.True(messages.TryTake(out string got, 10000));
                Assert.Equal("import", got);

                redis.Unsubscribe("redis-test");
                // The join succeeds only if Subscribe returns after Unsubscribe.
                Assert.True(subscriber.Join(10000));
                Assert.Empty(messages);
            }
        }
    }
}
