using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using GameNetcodeStuff;
using HarmonyLib;
using TrumpParodyEmotes;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// The plug-in and the stand-ins keep static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The loader's and the game's part, as the example does it, over a fresh scene.</summary>
    internal static class World
    {
        public const string Channel = "TrumpParodyEmotes.v3";
        public const byte KindState = 0, KindQuote = 1, KindRequest = 2;
        public static readonly Color Navy = new Color(0.1f, 0.14f, 0.28f);

        public static NetworkManager Net;
        public static Peer HostPeer;
        public static StartOfRound Lobby;
        public static Plugin Plugin;
        public static StringWriter Log;

        /// <summary>Loads Plugin as BepInEx does and connects the local player through the patched
        /// ConnectClientToPlayerObject. This process is the host, or with asClient a client of a
        /// peer host; before runs just ahead of the connect.</summary>
        public static PlayerControllerB Start(bool asClient = false, Action<PlayerControllerB> before = null)
        {
            Engine.Reset();
            // Clips keeps what it loaded for the process; each test starts as a new one.
            ((Dictionary<int, AudioClip>)typeof(Clips).GetField("loaded", BindingFlags.NonPublic | BindingFlags.Static)
                .GetValue(null)).Clear();
            new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            Console.SetOut(Log = new StringWriter());
            Net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            if (asClient)
            {
                HostPeer = new Peer(true);
                Net.StartClient(HostPeer.Net.Port);
                Net.SetSingleton();
            }
            else Net.StartHost(0);
            Lobby = StartOfRound.CreateLobby();
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            Engine.Step();
            var me = Lobby.allPlayerScripts[(int)Net.LocalClientId];
            before?.Invoke(me);
            me.ConnectClientToPlayerObject();
            Engine.Step();
            return me;
        }

        public static void Press(Key key)
        {
            Keyboard.current.Press(key);
            Engine.Step();
        }

        /// <summary>Runs frames until done holds, as messages take a moment to cross.</summary>
        public static void Until(Func<bool> done)
        {
            for (var end = DateTime.UtcNow.AddSeconds(5); !done() && DateTime.UtcNow < end; Thread.Sleep(2)) Engine.Step();
            Assert.True(done());
        }

        public static void Near(Vector3 expected, Vector3 actual) =>
            Assert.True(Vector3.Distance(expected, actual) < 1e-4f, "expected " + expected.ToString("F4") + ", got " + actual.ToString("F4"));

        public static Renderer Part(PlayerControllerB p, string name) =>
            p.GetComponentsInChildren<Renderer>(true).SingleOrDefault(r => r.name == name);

        public static bool Shows(PlayerControllerB p) =>
            Part(p, "TrumpParodyHead")?.enabled == true && Part(p, "TrumpParodySuit")?.enabled == true;

        /// <summary>The colour a property block paints over the renderer, if any.</summary>
        public static Color? Paint(Renderer r)
        {
            var block = new MaterialPropertyBlock();
            r.GetPropertyBlock(block);
            return block.isEmpty ? (Color?)null : block.GetColor("_BaseColor");
        }

        public static AudioSource Voice(PlayerControllerB p) =>
            p.GetComponentsInChildren<AudioSource>(true).SingleOrDefault(a => a.name == "TrumpParodyVoice");
    }

    internal record Message(ulong Sender, byte Kind, int Slot, ulong Owner, bool Flag, string Text, int Line);

    /// <summary>Another process's Netcode in the lobby, sending and keeping the plug-in's messages.</summary>
    internal class Peer
    {
        public readonly NetworkManager Net;
        public readonly List<Message> Got = new List<Message>();

        public Peer(bool host)
        {
            Net = new GameObject("Peer").AddComponent<NetworkManager>();
            if (host) Net.StartHost(0);
            else Net.StartClient(World.Net.Port);
            Net.CustomMessagingManager.RegisterNamedMessageHandler(World.Channel, (sender, r) =>
            {
                r.ReadValueSafe(out byte kind);
                r.ReadValueSafe(out int slot);
                r.ReadValueSafe(out ulong owner);
                r.ReadValueSafe(out bool flag);
                r.ReadValueSafe(out string text, false);
                r.ReadValueSafe(out int line);
                Got.Add(new Message(sender, kind, slot, owner, flag, text, line));
            });
        }

        public void Send(byte kind, int slot, ulong owner, bool flag = false, string text = "", int line = 0, ulong to = 0) =>
            Send(w =>
            {
                w.WriteValueSafe(kind);
                w.WriteValueSafe(slot);
                w.WriteValueSafe(owner);
                w.WriteValueSafe(flag);
                w.WriteValueSafe(text, false);
                w.WriteValueSafe(line);
            }, to);

        public void Send(Action<FastBufferWriter> write, ulong to = 0)
        {
            using (var w = new FastBufferWriter(32, Allocator.Temp, 1024))
            {
                write(w);
                Net.CustomMessagingManager.SendNamedMessage(World.Channel, to, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }
    }
}
