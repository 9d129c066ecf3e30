/*
 * Sends the server's value for each registered setting to clients, and clients adopt those values.
 * The server sends the full set when a peer's info arrives, and sends it again to each ready peer
 * whenever a local setting changes. A client applies the keys it knows, logs the result and
 * answers with a hello that carries its version. The server records which peers answered and warns
 * about any that stay silent past a timeout. When ZNet is destroyed, the server values are dropped
 * and the record is cleared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UndisturbedBossFights
{
    /// <summary>
    /// Makes every client use the server's Undisturbed Boss Fights settings while
    /// connected to that server. Other mods' values are untouched. A player who needs to change
    /// a setting has to change it on the server.
    /// </summary>
    internal static class ConfigSync
    {
        /// <summary>
        /// RPC names are matched by string, so both sides must use the same text.
        /// </summary>
        private const string ConfigRpc = "UndisturbedBossFights_Config";
        private const string HelloRpc = "UndisturbedBossFights_Hello";
        /// <summary>
        /// Seconds CheckHello waits before warning about a peer that did not answer.
        /// </summary>
        private const float HelloTimeout = 20f;
        /// <summary>
        /// Filled by each Synced constructor. The list order sets the order on the wire, but the
        /// receiver looks values up by key.
        /// </summary>
        private static readonly List<ISynced> settings = new List<ISynced>();
        /// <summary>
        /// Uids of peers whose hello arrived; CheckHello reads this set.
        /// </summary>
        private static readonly HashSet<long> peersWithMod = new HashSet<long>();

        internal static void Register(ISynced setting)
        {
            settings.Add(setting);
        }

        private static bool IsServer
        {
            get { return ZNet.instance != null && ZNet.instance.IsServer(); }
        }

        /// <summary>
        /// Called from each Synced's SettingChanged. It re-sends the whole set, not only the
        /// changed entry, and skips peers without an rpc or not yet ready.
        /// </summary>
        internal static void OnLocalChanged()
        {
            if (!IsServer)
            {
                // Local tweaks on a game client don't change what the server runs.
                return;
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer.m_rpc != null && peer.IsReady())
                    Send(peer);
            }
        }

        private static void Send(ZNetPeer peer)
        {
            // Layout: version string, count, then key and value strings in pairs. OnConfig reads
            // them back in the same order.
            var pkg = new ZPackage();
            pkg.Write(Plugin.Version);
            pkg.Write(settings.Count);
            foreach (ISynced setting in settings)
            {
                pkg.Write(setting.Key);
                pkg.Write(setting.Serialize());
            }
            peer.m_rpc.Invoke(ConfigRpc, pkg);
        }

        private static void OnConfig(ZRpc rpc, ZPackage pkg)
        {
            string serverVersion = pkg.ReadString();
            int count = pkg.ReadInt();
            // A duplicate key keeps its last value. Keys this client doesn't register are ignored,
            // and registered settings the server didn't send keep whatever value they had.
            var values = new Dictionary<string, string>();
            for (int i = 0; i < count; i++)
            {
                string key = pkg.ReadString();
                values[key] = pkg.ReadString();
            }
            foreach (ISynced setting in settings)
            {
                string value;
                if (!values.TryGetValue(setting.Key, out value)) continue;
                // A value that fails to apply skips only its own setting; the rest still apply.
                try { setting.ApplyServer(value); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Could not apply server value for " + setting.Key + ": " + e.Message);
                }
            }
            Plugin.Log.LogInfo("Using the server's UndisturbedBossFights settings.");

            if (serverVersion != Plugin.Version)
            {
                Warn("UndisturbedBossFights version mismatch: server has " + serverVersion
                    + ", you have " + Plugin.Version + ".");
            }
            // The hello is sent even on a version mismatch, so the server can warn too.
            rpc.Invoke(HelloRpc, Plugin.Version);
        }

        private static void OnHello(ZRpc rpc, string clientVersion)
        {
            ZNetPeer peer = FindPeer(rpc);
            // A hello from a connection that matches no ready peer is dropped.
            if (peer == null || !peer.IsReady()) return;
            peersWithMod.Add(peer.m_uid);

            if (clientVersion != Plugin.Version)
            {
                Warn(peer.m_playerName + " has UndisturbedBossFights " + clientVersion
                    + ", the server has " + Plugin.Version + ".");
            }
        }

        /// <summary>
        /// Started once per peer by PeerInfoPatch. It does nothing if the peer has left or has
        /// answered by then.
        /// </summary>
        private static IEnumerator CheckHello(ZNetPeer peer)
        {
            yield return new WaitForSeconds(HelloTimeout);
            if (ZNet.instance == null || !ZNet.instance.GetPeers().Contains(peer)) yield break;
            if (peersWithMod.Contains(peer.m_uid)) yield break;
            Warn(peer.m_playerName + " doesn't have UndisturbedBossFights installed. Raids and spawns"
                + " near them may still interrupt boss fights.");
        }

        /// <summary>
        /// Linear search for the peer on this connection; returns null when no current peer uses
        /// it.
        /// </summary>
        private static ZNetPeer FindPeer(ZRpc rpc)
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer.m_rpc == rpc) return peer;
            }
            return null;
        }

        /// <summary>
        /// Always logs; it also shows the message on screen when a MessageHud exists.
        /// </summary>
        private static void Warn(string message)
        {
            Plugin.Log.LogWarning(message);
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, message);
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
        private static class NewConnectionPatch
        {
            /// <summary>
            /// The server listens for hellos and clients listen for config, each on its own
            /// connection.
            /// </summary>
            private static void Postfix(ZNet __instance, ZNetPeer __0)
            {
                if (__instance.IsServer())
                    __0.m_rpc.Register<string>(HelloRpc, OnHello);
                else
                    __0.m_rpc.Register<ZPackage>(ConfigRpc, OnConfig);
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
        private static class PeerInfoPatch
        {
            /// <summary>
            /// Runs after the server handles a peer's info. A ready peer gets the settings at once,
            /// and its hello timer starts on the plugin object.
            /// </summary>
            private static void Postfix(ZNet __instance, ZRpc __0)
            {
                if (!__instance.IsServer()) return;
                ZNetPeer peer = FindPeer(__0);
                if (peer == null || !peer.IsReady()) return;
                Send(peer);
                Plugin.Instance.StartCoroutine(CheckHello(peer));
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
        private static class LeavePatch
        {
            /// <summary>
            /// Each Synced falls back to its local value, so a later server starts from a clean
            /// state.
            /// </summary>
            private static void Postfix()
            {
                foreach (ISynced setting in settings) setting.ClearServer();
                peersWithMod.Clear();
            }
        }
    }
}
