/*
 * Subscribes to Redis pub/sub channels through a ServiceStack client manager, with an optional
 * keepalive watchdog. Each subscription is recorded in a shared dictionary with the time of its
 * last message, and every incoming message refreshes that time. Keepalive messages are filtered
 * out before the caller's callback. With keepalive on, a background task publishes keepalives to
 * the same channel. Once the subscription goes quiet or publishing fails, the task unsubscribes it
 * and drops its entry, and the unsubscribe handler then throws a TimeoutException.
 */
using ServiceStack.Redis;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Dorsatec.Agora.Exchange
{
    public class RedisClient : IDisposable
    {
        const string KEEPALIVE = "keepalive";

        private BasicRedisClientManager manager;

        /// <summary>
        /// Maps each active subscription to its creation time or last received message; the
        /// keepalive task reads this to detect silence.
        /// </summary>
        ConcurrentDictionary<IRedisSubscription, DateTime> subscriptions;

        public RedisClient()
        {
            manager = new BasicRedisClientManager(Configuration.CurrentConfiguration.Redis.Host);

            subscriptions = new ConcurrentDictionary<IRedisSubscription, DateTime>();
        }

        public void Subscribe(
            string channel,
            Action<string, string> onMessageReceived,
            Action<string> onSubscribe = null,
            long keepalive = -1)
        {
            using (IRedisClient client = manager.GetClient())
            {
                IRedisSubscription subscription = client.CreateSubscription();

                subscriptions.TryAdd(subscription, DateTime.Now);

                subscription.OnMessage += (ch, message) =>
                {
                    // Refreshed before the keepalive filter, so echoed keepalives also count as
                    // activity.
                    subscriptions[subscription] = DateTime.Now;

                    if (message != KEEPALIVE)
                    {
                        onMessageReceived(ch, message);
                    }
                };

                if (onSubscribe != null)
                    subscription.OnSubscribe += onSubscribe;

                // Zero or a negative value (the default -1) turns keepalive off.
                if (keepalive > 0)
                {
                    bool timedout = false;

                    new Task(() =>
                    {
                        // With keepalive 10, the loop continues while the last message is under 15
                        // seconds old. If echoes stop after t=0, the check at t=10 passes and the
                        // check at t=20 exits.
                        while (subscriptions[subscription] > DateTime.Now - TimeSpan.FromSeconds(keepalive * 1.5))
                        {
                            try
                            {
                                using (IRedisClient publishClient = manager.GetClient())
                                {
                                    publishClient.PublishMessage(channel, KEEPALIVE);
                                }
                            }
                            catch { break; }

                            Thread.Sleep(TimeSpan.FromSeconds(keepalive));
                        }

                        try
                        {
                            // Set before unsubscribing so the OnUnSubscribe handler sees it and
                            // throws.
                            timedout = true;
                            subscription.UnSubscribeFromAllChannels();
                        }
                        catch (IOException) { }
                        finally
                        {
                            subscriptions.TryRemove(subscription, out _);
                            subscription = null;
                        }
                    }).Start();

                    subscription.OnUnSubscribe += (ch) =>
                    {
                        if (timedout)
                        {
                            throw new TimeoutException(
                                string.Format("Subscription to '{0}' did not receive KEEPALIVE for {1} seconds.", 
                                    channel, keepalive));
                        }
                    };
                }

                // Called last so every handler is attached before messages can arrive.
                subscription.SubscribeToChannels(channel);
            }
        }

        public void Unsubscribe(params string[] channels)
        {
            // Applies to every registered subscription, whichever channel it was created for.
            foreach (IRedisSubscription s in subscriptions.Keys)
            {
                s.UnSubscribeFromChannels(channels);
            }
        }

        public void Dispose()
        {
            // Only the manager is released; entries in the subscriptions dictionary are left as
            // they are.
            manager.Dispose();
        }
    }
}
