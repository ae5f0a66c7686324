/*
 * One shield's RDDC call-control link, built on MessageConnection. On open it sends its hello in
 * plain text and, when the configuration is secured, switches the link to the cipher built from
 * the private key and the shield UID. Each message is then routed by its header and argument count
 * to the IRDNPListener, always with this link's address. The outgoing methods each write one
 * space-separated command line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using talratec.rdaa.configuration;
using talratec.rdaa.heartbeat;
using talratec.rdaa.messaging;

namespace talratec.rdaa.rddc
{
    /// <summary>
    /// One shield's call-control link to RDDC: says hello in plain text, then encrypts every frame
    /// when the configuration is secured, and hands each message to the listener by its header.
    /// </summary>
    public class RDDCConnection : MessageConnection, IHearbeatRDDC
    {
        private readonly int address;
        private readonly string uid;
        private readonly RDDCConfiguration configuration;
        private readonly IRDNPListener listener;

        public RDDCConnection(int address, string uid, Socket socket, Encoding encoding, RDDCConfiguration configuration, IRDNPListener listener) : base(socket, encoding)
        {
            this.address = address;
            this.uid = uid;
            this.configuration = configuration;
            this.listener = listener;
        }

        protected override void OnOpen()
        {
            // Written before the security upgrade, so RDDC can read the uid and address in plain
            // text.
            Write("hello {0} {1}", uid, address);
            if (configuration.IsSSecured)
            {
                // The IV comes from the UID, so shields sharing a private key still get different
                // IVs.
                UpgradeSecurity(RDAA.CreateRijndaelManaged(configuration.PrivateKey, uid));
            }
        }

        protected override void OnMessage(Message message)
        {
            string[] arguments = message.Arguments;
            switch (message.Header)
            {
                // Only the minimum argument count is checked; any extra arguments are ignored,
                // except where they are joined below.
                case "update" when arguments.Length >= 1:
                    // All the arguments together form the dial plan.
                    listener.OnUpdate(address, uid, arguments.ToList());
                    break;
                case "connect" when arguments.Length >= 5:
                    // The order is callID, host, port, sessionID, capabilities.
                    listener.OnConnect(address, arguments[0], arguments[1], arguments[2], arguments[3], arguments[4]);
                    break;
                case "release" when arguments.Length >= 2:
                    listener.OnRelease(address, arguments[0], arguments[1]);
                    break;
                case "activate" when arguments.Length >= 2:
                    listener.OnActivate(address, arguments[0], arguments[1]);
                    break;
                case "message" when arguments.Length >= 2:
                    // The words after the ID are joined back with single spaces, e.g. "message m1
                    // door is open" gives ID m1 and body "door is open".
                    listener.OnMessage(address, arguments[0], string.Join(" ", arguments.Skip(1)));
                    break;
                case "configure" when arguments.Length >= 1:
                    // The whole argument list is handed on as one string.
                    listener.OnConfigure(address, string.Join(" ", arguments));
                    break;
                case "videosources":
                    listener.OnVideoSources(address);
                    break;
                case "heartbeat" when arguments.Length >= 2:
                    listener.OnHeartBeat(address, arguments[0], arguments[1]);
                    break;
                case "information" when arguments.Length >= 2:
                    listener.OnInformation(address, arguments[0], arguments[1]);
                    break;
                case "leases":
                    listener.OnLeases(address);
                    break;
                case "state":
                    listener.OnState(address);
                    break;
                default:
                    // Unknown headers and short messages are reported as errors rather than
                    // thrown, and the link stays open.
                    listener.OnRDDCConnectionError(address, string.Format("unknown message or too few arguments: {0}", message.ToString()));
                    break;
            }
        }

        protected override void OnError(string errorMessage)
        {
            listener.OnRDDCConnectionError(address, errorMessage);
        }

        protected override void OnClose()
        {
            listener.OnRDDCConnectionClosed(address);
        }

        public void SendHeartbeat(string uid, string info)
        {
            // The uid parameter is written as given, not the link's own uid.
            Write("heartbeat {0} {1}", uid, info);
        }

        public void Setup(string uid, string callID, string room, string dialed, string intercomIndex)
        {
            Write("setup {0} {1} {2} {3} {4}", uid, callID, room, dialed, intercomIndex);
        }

        public void Release(string uid, string callID, string reason)
        {
            // PoolShieldsElement passes 99 when the intercom dropped the call and 100 when the
            // flat's handset took it.
            Write("release {0} {1} {2}", uid, callID, reason);
        }

        public void Activated(string uid, string activityID, string result)
        {
            Write("activated {0} {1} {2}", uid, activityID, result);
        }

        public void Message(string uid, string messageID, string text)
        {
            // The text goes last so it can hold spaces, matching how incoming messages are joined
            // back together.
            Write("message {0} {1} {2}", uid, messageID, text);
        }

        public void KeyOpen(string uid, string key)
        {
            Write("keyopen {0} {1}", uid, key);
        }

        public void Leases(string text)
        {
            Write("leases {0}", text);
        }

        public void State(string text)
        {
            Write("state {0}", text);
        }
    }
}
