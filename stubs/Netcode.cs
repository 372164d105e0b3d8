// Stand-in for Unity Netcode for GameObjects (a library that can't be had here), a small working
// replacement: a NetworkManager started as host or client on 127.0.0.1, named messages over one
// loopback TCP connection per client, handlers called on the main thread in the frame step
// (Update) with the real sender's id, and buffers that really serialise what they are given.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp = 2 }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { ReliableFragmentedSequenced = 4 }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        // Host: one link for each client, by id; client: one link to the host.
        private readonly Dictionary<ulong, Link> links = new Dictionary<ulong, Link>();
        private readonly ConcurrentQueue<(ulong sender, string name, byte[] payload)> inbox =
            new ConcurrentQueue<(ulong, string, byte[])>();
        private TcpListener listener;
        private ulong nextClientId = 1;

        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        /// <summary>The host's port; asked as 0, the one the system gave.</summary>
        public int Port { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        public IReadOnlyList<ulong> ConnectedClientsIds
        {
            get
            {
                lock (links) return new[] { ServerClientId }.Concat(links.Keys).ToList();
            }
        }

        public void SetSingleton() => Singleton = this;

        /// <summary>
        /// StartHost takes the port here and listens on the loopback address only. In Netcode for
        /// GameObjects, StartHost takes no argument, and the address and port come from the
        /// transport.
        /// </summary>
        public bool StartHost(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            IsServer = true;
            Begin();
            new Thread(Accept) { IsBackground = true }.Start();
            return true;
        }

        /// <summary>Connects to the host and waits for the client id it gives.</summary>
        public bool StartClient(int port)
        {
            // Unlike Netcode for GameObjects, where StartClient returns at once and the connection
            // completes later, this blocks until the host sends the id. A host that is not
            // listening makes the TcpClient constructor throw instead of returning false.
            var link = new Link(new TcpClient("127.0.0.1", port));
            LocalClientId = link.Reader.ReadUInt64();
            Port = port;
            links[ServerClientId] = link;
            Begin();
            Listen(ServerClientId, link);
            return true;
        }

        private void Begin()
        {
            CustomMessagingManager = new CustomMessagingManager(this);
            if (Singleton == null) Singleton = this;
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var link = new Link(listener.AcceptTcpClient());
                    ulong id = nextClientId++;
                    // Known before the client learns its id, so the host can send to it at once.
                    lock (links) links[id] = link;
                    lock (link)
                    {
                        link.Writer.Write(id);
                        link.Writer.Flush();
                    }
                    Listen(id, link);
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void Listen(ulong peer, Link link)
        {
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        string name = link.Reader.ReadString();
                        inbox.Enqueue((peer, name, link.Reader.ReadBytes(link.Reader.ReadInt32())));
                    }
                }
                catch (Exception)
                {
                    // The peer left or this side shut down.
                    lock (links) links.Remove(peer);
                }
            }) { IsBackground = true }.Start();
        }

        internal void Send(string name, ulong target, byte[] payload)
        {
            Link link;
            lock (links) links.TryGetValue(target, out link);
            if (link == null) return;
            lock (link)
            {
                link.Writer.Write(name);
                link.Writer.Write(payload.Length);
                link.Writer.Write(payload);
                link.Writer.Flush();
            }
        }

        private void Update()
        {
            while (inbox.TryDequeue(out var m)) CustomMessagingManager.Deliver(m.name, m.sender, m.payload);
        }

        public void Shutdown()
        {
            listener?.Stop();
            lock (links)
            {
                foreach (var link in links.Values) link.Tcp.Close();
                links.Clear();
            }
            if (Singleton == this) Singleton = null;
        }

        private void OnDestroy() => Shutdown();

        private class Link
        {
            public readonly TcpClient Tcp;
            public readonly BinaryReader Reader;
            public readonly BinaryWriter Writer;

            public Link(TcpClient tcp)
            {
                Tcp = tcp;
                tcp.NoDelay = true;
                Reader = new BinaryReader(tcp.GetStream());
                Writer = new BinaryWriter(tcp.GetStream());
            }
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager)
        {
            this.manager = manager;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        /// <summary>
        /// networkDelivery is ignored. Every message goes over the one TCP stream, reliable and in
        /// order, whatever delivery is asked for. A target with no link drops the message without
        /// an error.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery) =>
            manager.Send(messageName, clientId, messageStream.ToArray());

        internal void Deliver(string name, ulong sender, byte[] payload)
        {
            if (handlers.TryGetValue(name, out var handler))
                using (var reader = new FastBufferReader(payload, Allocator.Temp))
                    handler(sender, reader);
        }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly MemoryStream buffer;
        private readonly BinaryWriter writer;
        private readonly int maxSize;

        /// <summary>Grows from size up to maxSize.</summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize)
        {
            // The allocator is ignored. The buffer is a managed MemoryStream, not the native
            // memory that Netcode for GameObjects allocates with it.
            buffer = new MemoryStream(size);
            writer = new BinaryWriter(buffer);
            this.maxSize = maxSize;
        }

        private BinaryWriter Room(long bytes)
        {
            if (buffer.Length + bytes > maxSize) throw new OverflowException("Writing past the end of the buffer");
            return writer;
        }

        public void WriteValueSafe(byte value) => Room(1).Write(value);
        public void WriteValueSafe(int value) => Room(4).Write(value);
        public void WriteValueSafe(ulong value) => Room(8).Write(value);
        public void WriteValueSafe(bool value) => Room(1).Write(value);

        /// <summary>The length, then each character in two bytes, or one with oneByteChars.</summary>
        public void WriteValueSafe(string s, bool oneByteChars)
        {
            Room(4 + s.Length * (oneByteChars ? 1L : 2L)).Write(s.Length);
            foreach (char c in s)
                if (oneByteChars) writer.Write((byte)c);
                else writer.Write((ushort)c);
        }

        public byte[] ToArray() => buffer.ToArray();
        public void Dispose() => writer.Dispose();
    }

    public sealed class FastBufferReader : IDisposable
    {
        private readonly BinaryReader reader;

        public FastBufferReader(byte[] buffer, Allocator allocator)
        {
            // The allocator is ignored and the array is read where it is. Netcode for GameObjects
            // copies it into native memory instead.
            reader = new BinaryReader(new MemoryStream(buffer));
        }

        private BinaryReader Need(long bytes)
        {
            if (bytes < 0 || reader.BaseStream.Length - reader.BaseStream.Position < bytes)
                throw new OverflowException("Reading past the end of the buffer");
            return reader;
        }

        public void ReadValueSafe(out byte value) => value = Need(1).ReadByte();
        public void ReadValueSafe(out int value) => value = Need(4).ReadInt32();
        public void ReadValueSafe(out ulong value) => value = Need(8).ReadUInt64();
        public void ReadValueSafe(out bool value) => value = Need(1).ReadBoolean();

        public void ReadValueSafe(out string s, bool oneByteChars)
        {
            int length = Need(4).ReadInt32();
            Need(length * (oneByteChars ? 1L : 2L));
            var chars = new char[length];
            for (int i = 0; i < chars.Length; i++) chars[i] = oneByteChars ? (char)reader.ReadByte() : (char)reader.ReadUInt16();
            s = new string(chars);
        }

        public void Dispose() => reader.Dispose();
    }
}
