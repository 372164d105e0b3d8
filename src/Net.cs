/*
 * Shares the wearing flag and spoken lines over one named Netcode message, with the host acting as
 * relay. Clients send only to the server. The server checks that the sender holds the player slot,
 * applies the message and forwards it to the other clients. Every sender applies its own change
 * locally before sending. A joining client registers the handler, announces its own state and asks
 * the host for the list of who is wearing the look.
 */
using System;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace TrumpParodyEmotes
{
    /// <summary>The one message the mod sends: the host keeps the lists and answers joiners.</summary>
    internal static class Net
    {
        private const string Channel = "TrumpParodyEmotes.v3";
        private const int MaxText = 160;
        /// <summary>
        /// Every message carries, in order, a kind byte, slot, owner, flag, text and line,
        /// whichever kind it is.
        /// </summary>
        private const byte KindState = 0, KindQuote = 1, KindRequest = 2;

        internal static void OnLocalPlayerConnected()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null) return;
            // Unregistering first means joining another lobby in the same run leaves one handler
            // on the channel.
            nm.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
            nm.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive);
            SetLocalWearing(Plugin.WearOnJoin.Value);
            // The host holds everyone's state, so only clients ask. The request's other fields are
            // placeholders.
            if (!nm.IsServer) Send(NetworkManager.ServerClientId, KindRequest, 0, 0UL, false, "", 0);
        }

        internal static void SetLocalWearing(bool wearing)
        {
            var me = GameNetworkManager.Instance.localPlayerController;
            if (me == null) return;
            ulong id = NetworkManager.Singleton.LocalClientId;
            Look.For(me).Set(wearing, id);
            // The slot is playerClientId, which receivers use as an index into allPlayerScripts.
            Broadcast(KindState, (int)me.playerClientId, id, wearing, "", 0);
        }

        internal static void SendQuote(string text, int line)
        {
            text = Clean(text);
            var me = GameNetworkManager.Instance.localPlayerController;
            if (me == null) return;
            ulong id = NetworkManager.Singleton.LocalClientId;
            Look.For(me).Say(text, line);
            Broadcast(KindQuote, (int)me.playerClientId, id, false, text, line);
        }

        private static void Broadcast(byte kind, int slot, ulong owner, bool flag, string text, int line)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null) return;
            if (!nm.IsServer) { Send(NetworkManager.ServerClientId, kind, slot, owner, flag, text, line); return; }
            foreach (ulong client in nm.ConnectedClientsIds)
                if (client != nm.LocalClientId && client != owner)
                    Send(client, kind, slot, owner, flag, text, line);
        }

        private static void Send(ulong target, byte kind, int slot, ulong owner, bool flag, string text, int line)
        {
            // Starts with 32 bytes and may grow to 1024. Text cut to 160 characters at two bytes
            // each fills about 320 bytes, plus 18 bytes of fixed fields.
            using (var writer = new FastBufferWriter(32, Allocator.Temp, 1024))
            {
                writer.WriteValueSafe(kind);
                writer.WriteValueSafe(slot);
                writer.WriteValueSafe(owner);
                writer.WriteValueSafe(flag);
                writer.WriteValueSafe(text, false);
                writer.WriteValueSafe(line);
                NetworkManager.Singleton.CustomMessagingManager
                    .SendNamedMessage(Channel, target, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        private static void Receive(ulong sender, FastBufferReader r)
        {
            try
            {
                r.ReadValueSafe(out byte kind);
                r.ReadValueSafe(out int slot);
                r.ReadValueSafe(out ulong owner);
                r.ReadValueSafe(out bool flag);
                r.ReadValueSafe(out string text, false);
                r.ReadValueSafe(out int line);

                var nm = NetworkManager.Singleton;
                if (StartOfRound.Instance == null) return;
                var ps = StartOfRound.Instance.allPlayerScripts;

                // Only the server answers a request, and only to the requester, with one state
                // message per wearing player.
                if (nm.IsServer && kind == KindRequest)
                {
                    foreach (var pl in ps)
                    {
                        var look = Look.For(pl);
                        if (look.Wearing) Send(sender, KindState, (int)pl.playerClientId, look.Owner, true, "", 0);
                    }
                    return;
                }
                if (slot < 0 || slot >= ps.Length) return;
                var player = ps[slot];
                if (nm.IsServer)
                {
                    // The server goes by the connection alone. A message about a slot the sender
                    // does not hold is dropped, and the owner field is replaced by the sender's
                    // id.
                    if (player.actualClientId != sender) return;
                    owner = sender;
                }
                else if (sender != NetworkManager.ServerClientId)
                {
                    return;
                }

                // Cleaned again because the text arrived over the network.
                text = Clean(text);
                if (kind == KindState) Look.For(player).Set(flag, owner);
                else if (kind == KindQuote) Look.For(player).Say(text, line);
                else return;
                if (nm.IsServer) Broadcast(kind, slot, owner, flag, text, line);
            }
            catch (Exception e)
            {
                // A read failure, such as a truncated buffer, drops the message and logs a
                // warning.
                Plugin.Log.LogWarning("Ignored a bad message: " + e.Message);
            }
        }

        private static string Clean(string text)
        {
            text = (text ?? "").Replace('\n', ' ').Replace('\r', ' ');
            // Line breaks become spaces and the length is capped, so 200 characters keep only the
            // first 160.
            return text.Length <= MaxText ? text : text.Substring(0, MaxText);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(PlayerControllerB), "ConnectClientToPlayerObject")]
    internal static class ConnectPatch
    {
        /// <summary>
        /// Runs after the game connects the local client to its player object, which is when the
        /// message channel is set up.
        /// </summary>
        private static void Postfix() => Net.OnLocalPlayerConnected();
    }
}
