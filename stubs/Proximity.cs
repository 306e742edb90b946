// Stand-in for the PC's NFC reader (Windows.Networking.Proximity), a device that this machine lacks.
// One reader; a tag or a phone comes into range with the NDEF message it holds, and handlers run one
// after another on the reader's own thread. BringIntoRange, TakeAway, Tag and Sent are the stand-in's
// own: the example and the tests act through them as the tag or phone.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using Windows.Storage.Streams;

namespace Windows.Networking.Proximity
{
    public delegate void DeviceArrivedEventHandler(ProximityDevice sender);
    public delegate void DeviceDepartedEventHandler(ProximityDevice sender);
    public delegate void MessageReceivedHandler(ProximityDevice sender, ProximityMessage message);
    public delegate void MessageTransmittedHandler(ProximityDevice sender, long messageId);

    public class ProximityMessage
    {
        public IBuffer Data { get; internal set; }
    }

    public class ProximityDevice
    {
        private static readonly ProximityDevice reader = new ProximityDevice();

        private class Subscription
        {
            public string Type;
            public MessageReceivedHandler Handler;
        }

        private class Publication
        {
            public string Type;
            public byte[] Bytes;
            public MessageTransmittedHandler Handler;
        }

        private class InRange
        {
            public bool Phone;
        }

        private readonly BlockingCollection<Action> handlers = new BlockingCollection<Action>();
        private readonly Dictionary<long, Subscription> subscriptions = new Dictionary<long, Subscription>();
        private readonly Dictionary<long, Publication> publications = new Dictionary<long, Publication>();
        private long lastId;
        private InRange inRange;

        public event DeviceArrivedEventHandler DeviceArrived;
        public event DeviceDepartedEventHandler DeviceDeparted;

        // The NDEF bytes on the last tag in range: what it held, or what was written to it.
        public byte[] Tag { get; private set; }

        // The NDEF messages sent to phones, oldest first.
        public readonly List<byte[]> Sent = new List<byte[]>();

        private ProximityDevice()
        {
            Thread thread = new Thread(() =>
            {
                foreach (Action handler in handlers.GetConsumingEnumerable())
                {
                    handler();
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public static ProximityDevice GetDefault()
        {
            return reader;
        }

        public long SubscribeForMessage(string messageType, MessageReceivedHandler messageReceivedHandler)
        {
            lock (this)
            {
                subscriptions[++lastId] = new Subscription { Type = messageType, Handler = messageReceivedHandler };
                return lastId;
            }
        }

        public void StopSubscribingForMessage(long subscriptionId)
        {
            lock (this)
            {
                subscriptions.Remove(subscriptionId);
            }
        }

        public long PublishBinaryMessage(string messageType, IBuffer message, MessageTransmittedHandler messageTransmittedHandler)
        {
            lock (this)
            {
                publications[++lastId] = new Publication { Type = messageType, Bytes = message.ToArray(), Handler = messageTransmittedHandler };
                Transmit(lastId);
                return lastId;
            }
        }

        public void StopPublishingMessage(long messageId)
        {
            lock (this)
            {
                publications.Remove(messageId);
            }
        }

        // A tag (phone false) or a phone comes into range, holding the NDEF message ndef (none when empty).
        public void BringIntoRange(byte[] ndef, bool phone)
        {
            lock (this)
            {
                inRange = new InRange { Phone = phone };
                if (!phone)
                {
                    Tag = ndef;
                }
                DeviceArrivedEventHandler arrived = DeviceArrived;
                handlers.Add(() => arrived?.Invoke(this));
                if (ndef.Length > 0)
                {
                    foreach (Subscription subscriber in subscriptions.Values.Where(s => s.Type == "NDEF").ToArray())
                    {
                        handlers.Add(() => subscriber.Handler(this, new ProximityMessage { Data = new Windows.Storage.Streams.Buffer { Bytes = ndef } }));
                    }
                }
                foreach (long messageId in publications.Keys)
                {
                    Transmit(messageId);
                }
            }
        }

        public void TakeAway()
        {
            lock (this)
            {
                inRange = null;
                DeviceDepartedEventHandler departed = DeviceDeparted;
                handlers.Add(() => departed?.Invoke(this));
            }
        }

        // Writes the publication to the tag in range ("NDEF:WriteTag") or sends it to the phone ("NDEF"),
        // which takes a moment, unless that has left or the publication was stopped; then calls its handler.
        private void Transmit(long messageId)
        {
            InRange target = inRange;
            if (target == null)
            {
                return;
            }
            handlers.Add(() =>
            {
                Thread.Sleep(50);
                Publication publication;
                lock (this)
                {
                    if (inRange != target || !publications.TryGetValue(messageId, out publication))
                    {
                        return;
                    }
                    if (publication.Type == "NDEF:WriteTag" && !target.Phone)
                    {
                        Tag = publication.Bytes;
                    }
                    else if (publication.Type == "NDEF" && target.Phone)
                    {
                        Sent.Add(publication.Bytes);
                    }
                    else
                    {
                        return;
                    }
                }
                publication.Handler(this, messageId);
            });
        }
    }
}
