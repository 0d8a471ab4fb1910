// Stand-in for the Unity engine (UnityEngine.dll), which is not to be had: a plain stand-in with
// only the members that the game's scripts call (../shared/PLAYER.md). This file: Unity's network,
// over TCP on this machine's loopback; what arrives is handled on the frame loop (Network.Poll).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace UnityEngine
{
    public enum RPCMode
    {
        Server,
        Others,
        All
    }

    public enum NetworkConnectionError
    {
        NoError = 0,
        CreateSocketOrThreadFailure = -2,
        ConnectionFailed = 15
    }

    public enum NetworkDisconnection
    {
        LostConnection = 20,
        Disconnected = 19
    }

    public class RPC : Attribute
    {
    }

    public struct NetworkPlayer
    {
        internal int id;

        public string ipAddress { get; internal set; }
    }

    public struct NetworkMessageInfo
    {
        public NetworkPlayer sender { get; internal set; }
    }

    public class NetworkView : Component
    {
        /// <summary>
        /// A client's call goes only to the server, which runs it but does not pass it on to the
        /// other clients, as Unity's server does for Others and All.
        /// </summary>
        public void RPC(string name, RPCMode mode, params object[] args)
        {
            if (mode == RPCMode.All)
            {
                gameObject.Call(name, args.Append(new NetworkMessageInfo { sender = Network.player }).ToArray());
            }
            foreach (Network.Peer peer in Network.isServer ? Network.peers : Network.isClient ? new List<Network.Peer> { Network.server } : new List<Network.Peer>())
            {
                peer.Send(name, args);
            }
        }

        public void RPC(string name, NetworkPlayer target, params object[] args) => Network.peers.FirstOrDefault(peer => peer.player.id == target.id)?.Send(name, args);
    }

    public static class Network
    {
        // One end of a connection: sends RPCs, and reads them on a thread of its own.
        internal class Peer
        {
            internal readonly TcpClient socket;

            internal NetworkPlayer player;

            internal bool closed;

            internal Peer(TcpClient socket, int id)
            {
                this.socket = socket;
                player = new NetworkPlayer { id = id, ipAddress = ((IPEndPoint)socket.Client.RemoteEndPoint).Address.ToString() };
            }

            /// <summary>
            /// Only int and string arguments can be sent, and anything else fails the string cast,
            /// where Unity's RPCs also carry floats, vectors and other types.
            /// </summary>
            internal void Send(string name, object[] args)
            {
                lock (this)
                {
                    BinaryWriter writer = new BinaryWriter(socket.GetStream());
                    writer.Write(name);
                    writer.Write(args.Length);
                    foreach (object arg in args)
                    {
                        writer.Write(arg is int);
                        if (arg is int number)
                        {
                            writer.Write(number);
                        }
                        else
                        {
                            writer.Write((string)arg);
                        }
                    }
                    writer.Flush();
                }
            }

            internal void Read(Action lost)
            {
                new Thread(() =>
                {
                    try
                    {
                        BinaryReader reader = new BinaryReader(socket.GetStream());
                        while (true)
                        {
                            string name = reader.ReadString();
                            object[] args = new object[reader.ReadInt32() + 1];
                            for (int i = 0; i < args.Length - 1; i++)
                            {
                                args[i] = reader.ReadBoolean() ? reader.ReadInt32() : reader.ReadString();
                            }
                            args[args.Length - 1] = new NetworkMessageInfo { sender = player };
                            received.Enqueue(() =>
                            {
                                if (!closed)
                                {
                                    // The call goes to the first scene object that has a
                                    // NetworkView, not to the view the sender used, as Unity's
                                    // view IDs would choose.
                                    GameObject.scene.FirstOrDefault(o => o.GetComponent("NetworkView"))?.Call(name, args);
                                }
                            });
                        }
                    }
                    catch (Exception)
                    {
                        received.Enqueue(() =>
                        {
                            if (!closed)
                            {
                                Close();
                                lost();
                            }
                        });
                    }
                }) { IsBackground = true }.Start();
            }

            internal void Close()
            {
                closed = true;
                socket.Close();
            }
        }

        // The device's own address on the loopback.
        internal static string address = "127.0.0.1";

        internal static readonly List<Peer> peers = new List<Peer>();

        internal static Peer server;

        private static readonly ConcurrentQueue<Action> received = new ConcurrentQueue<Action>();

        private static TcpListener listener;

        private static int next_id;

        public static bool isServer => listener != null;

        public static bool isClient => server != null;

        public static int maxConnections { get; set; }

        public static NetworkPlayer player => new NetworkPlayer { ipAddress = address };

        public static NetworkPlayer[] connections => peers.Select(peer => peer.player).ToArray();

        /// <summary>
        /// The connections and useNat arguments are ignored here, unlike in Unity, where
        /// connections sets the limit. Each accepted peer is checked against maxConnections
        /// instead, which starts at 0.
        /// </summary>
        public static NetworkConnectionError InitializeServer(int connections, int listenPort, bool useNat)
        {
            if (isServer)
            {
                return NetworkConnectionError.NoError;
            }
            try
            {
                listener = new TcpListener(IPAddress.Parse(address), listenPort);
                listener.Start();
            }
            catch (SocketException)
            {
                listener = null;
                return NetworkConnectionError.CreateSocketOrThreadFailure;
            }
            TcpListener accepting = listener;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Peer peer = new Peer(accepting.AcceptTcpClient(), Interlocked.Increment(ref next_id));
                        received.Enqueue(() =>
                        {
                            if (listener != accepting || peers.Count >= maxConnections)
                            {
                                peer.Close();
                                return;
                            }
                            peers.Add(peer);
                            peer.Read(() =>
                            {
                                peers.Remove(peer);
                                GameObject.Broadcast("OnPlayerDisconnected", peer.player);
                            });
                            GameObject.Broadcast("OnPlayerConnected", peer.player);
                        });
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            return NetworkConnectionError.NoError;
        }

        // Answers at once and connects in the background: OnConnectedToServer, or OnFailedToConnect.
        public static NetworkConnectionError Connect(string IP, int remotePort)
        {
            TcpClient socket = new TcpClient(new IPEndPoint(IPAddress.Parse(address), 0));
            new Thread(() =>
            {
                try
                {
                    socket.Connect(IP, remotePort);
                }
                catch (Exception)
                {
                    received.Enqueue(() => GameObject.Broadcast("OnFailedToConnect", NetworkConnectionError.ConnectionFailed));
                    return;
                }
                received.Enqueue(() =>
                {
                    server = new Peer(socket, 0);
                    server.Read(() =>
                    {
                        server = null;
                        GameObject.Broadcast("OnDisconnectedFromServer", NetworkDisconnection.LostConnection);
                    });
                    GameObject.Broadcast("OnConnectedToServer");
                });
            }) { IsBackground = true }.Start();
            return NetworkConnectionError.NoError;
        }

        public static void Disconnect()
        {
            if (isServer || isClient)
            {
                GameObject.Broadcast("OnDisconnectedFromServer", NetworkDisconnection.Disconnected);
            }
            listener?.Stop();
            listener = null;
            peers.ForEach(peer => peer.Close());
            peers.Clear();
            server?.Close();
            server = null;
        }

        internal static void Poll()
        {
            while (received.TryDequeue(out Action action))
            {
                Object.Guard(action);
            }
        }
    }
}
