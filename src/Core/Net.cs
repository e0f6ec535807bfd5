/*
 * Sends the mod's item events between peers over Mirror and hands them to item code on every
 * client. Each Broadcast method wraps its arguments in a private message struct. A running server
 * sends that struct to all clients at once, while a plain client sends it to the server, whose
 * Relay handler sends it on to all clients, the sender included. Ball swap requests are the
 * exception: they stop at the server, which runs the swap. Harmony postfixes on the server's
 * Listen and on the client's Connect and ConnectHost register the handlers, so each side has them
 * once its networking starts.
 */
using HarmonyLib;
using Mirror;
using SBGArsenal.Items;
using UnityEngine;

namespace SBGArsenal.Core
{
    /// <summary>
    /// The mod's Mirror messages. A broadcast from a client goes through the server, which sends it on
    /// to every client; each client then finds the player by netId and runs the item's own code.
    /// </summary>
    public static class Net
    {
        /// <summary>
        /// When armed is false the client detaches the glow, and fuseSeconds is not used.
        /// </summary>
        struct VestArmedMessage : NetworkMessage
        {
            public uint netId;
            public float fuseSeconds;
            public bool armed;
        }

        struct ShadowCloneMessage : NetworkMessage
        {
            public uint netId;
            public float sideOffset;
            public float duration;
        }

        /// <summary>
        /// Only ever goes from client to server and is never relayed; the server passes both netIds
        /// to MulliganItem.ServerSwap.
        /// </summary>
        struct BallSwapRequestMessage : NetworkMessage
        {
            public uint requesterNetId;
            public uint targetNetId;
        }

        struct BallSwapCompletedMessage : NetworkMessage
        {
            public Vector3 first;
            public Vector3 second;
        }

        /// <summary>
        /// Carries every argument of VfxManager.PlayPooledVfxLocalOnly, so each client plays the
        /// same pooled effect itself.
        /// </summary>
        struct EffectMessage : NetworkMessage
        {
            public VfxType vfxType;
            public Vector3 position;
            public Quaternion rotation;
            public Vector3 scale;
        }

        public static void BroadcastVestArmed(uint netId, float fuseSeconds, bool armed) =>
            Broadcast(new VestArmedMessage { netId = netId, fuseSeconds = fuseSeconds, armed = armed });

        public static void BroadcastShadowClone(uint netId, float sideOffset, float duration) =>
            Broadcast(new ShadowCloneMessage { netId = netId, sideOffset = sideOffset, duration = duration });

        /// <summary>Asks the server to swap the two golfers' balls.</summary>
        public static void RequestBallSwap(uint requesterNetId, uint targetNetId) =>
            NetworkClient.Send(new BallSwapRequestMessage { requesterNetId = requesterNetId, targetNetId = targetNetId });

        public static void BroadcastBallSwapCompleted(Vector3 first, Vector3 second) =>
            Broadcast(new BallSwapCompletedMessage { first = first, second = second });

        public static void BroadcastEffect(VfxType vfxType, Vector3 position, Quaternion rotation, Vector3 scale) =>
            Broadcast(new EffectMessage { vfxType = vfxType, position = position, rotation = rotation, scale = scale });

        /// <summary>The server's player with that netId, or null.</summary>
        public static PlayerInfo FindPlayerOnServer(uint netId) =>
            NetworkServer.spawned.TryGetValue(netId, out var identity) ? identity.GetComponent<PlayerInfo>() : null;

        /// <summary>
        /// Null when the netId is not spawned on this client or its object has no PlayerInfo; the
        /// handlers below pass that null on as it is.
        /// </summary>
        static PlayerInfo FindPlayerOnClient(uint netId) =>
            NetworkClient.spawned.TryGetValue(netId, out var identity) ? identity.GetComponent<PlayerInfo>() : null;

        /// <summary>
        /// On either path every client gets the message once, the sender's own client included, so
        /// the sender runs the effect through its handler like everyone else.
        /// </summary>
        static void Broadcast<T>(T message) where T : struct, NetworkMessage
        {
            if (NetworkServer.active) NetworkServer.SendToAll(message);
            else NetworkClient.Send(message);
        }

        /// <summary>
        /// The sender is ignored, so the message also goes back to it. T is inferred from the
        /// handler type at each registration, so this one method relays all four broadcast types.
        /// </summary>
        static void Relay<T>(NetworkConnectionToClient sender, T message) where T : struct, NetworkMessage =>
            NetworkServer.SendToAll(message);

        /// <summary>
        /// Mirror drops every handler when the network shuts down, so each side registers its own
        /// again whenever it starts.
        /// </summary>
        [HarmonyPatch]
        static class RegisterHandlers
        {
            /// <summary>
            /// The false argument lets these messages through from connections that are not yet
            /// authenticated.
            /// </summary>
            [HarmonyPatch(typeof(NetworkServer), nameof(NetworkServer.Listen))]
            [HarmonyPostfix]
            static void OnServerStarted()
            {
                NetworkServer.RegisterHandler<VestArmedMessage>(Relay, false);
                NetworkServer.RegisterHandler<ShadowCloneMessage>(Relay, false);
                NetworkServer.RegisterHandler<BallSwapCompletedMessage>(Relay, false);
                NetworkServer.RegisterHandler<EffectMessage>(Relay, false);
                // The connection that sent the request is ignored; only the two netIds in the
                // message decide whose balls are swapped.
                NetworkServer.RegisterHandler<BallSwapRequestMessage>(
                    (_, m) => MulliganItem.ServerSwap(m.requesterNetId, m.targetNetId), false);
            }

            /// <summary>
            /// A client may connect by address string or by Uri, so both overloads are patched and
            /// run the same registration.
            /// </summary>
            [HarmonyPatch(typeof(NetworkClient), nameof(NetworkClient.Connect), typeof(string))]
            [HarmonyPostfix]
            static void OnClientConnected() => OnHostClientStarted();

            [HarmonyPatch(typeof(NetworkClient), nameof(NetworkClient.Connect), typeof(System.Uri))]
            [HarmonyPostfix]
            static void OnClientConnectedByUri() => OnHostClientStarted();

            /// <summary>
            /// The host's own client starts through ConnectHost, so this patch gives the host the
            /// same handlers as remote clients.
            /// </summary>
            [HarmonyPatch(typeof(NetworkClient), nameof(NetworkClient.ConnectHost))]
            [HarmonyPostfix]
            static void OnHostClientStarted()
            {
                NetworkClient.RegisterHandler<VestArmedMessage>(m =>
                {
                    if (m.armed) VestGlow.Attach(FindPlayerOnClient(m.netId), m.fuseSeconds);
                    else VestGlow.Detach(FindPlayerOnClient(m.netId));
                }, false);
                NetworkClient.RegisterHandler<ShadowCloneMessage>(
                    m => ShadowClone.Spawn(FindPlayerOnClient(m.netId), m.sideOffset, m.duration), false);
                NetworkClient.RegisterHandler<BallSwapCompletedMessage>(m =>
                {
                    MulliganItem.PlayArrivalSound(m.first);
                    MulliganItem.PlayArrivalSound(m.second);
                }, false);
                NetworkClient.RegisterHandler<EffectMessage>(
                    m => VfxManager.PlayPooledVfxLocalOnly(m.vfxType, m.position, m.rotation, m.scale), false);
            }
        }
    }
}
