/*
 * Coordinates spray placement between the host and clients over the multiplayer net layer. A
 * client draws its own spray first, records an echo key and asks the host to place it. The host
 * applies a per-client cooldown and a mute check, then either rejects the request or draws the
 * spray, acks the sender and broadcasts the spawn to every remote client, including the sender,
 * whose echo is swallowed by the recorded key. Both sides track outstanding acks under a key built
 * from the id and rounded position, and Tick expires them, marking the host as missing or alerting
 * the spray's owner. The static message handlers reach the controller through one shared static
 * instance. They are registered by reflection and re-verified on a timer.
 */
using BepInEx.Logging;
using KrokoshaCasualtiesMP;
using LiteNetLib;
using LiteNetLib.Utils;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CatPatchspace
{
    internal sealed class SprayNetworkController
    {
        /// <summary>
        /// Six message ids, one per spray packet; SpraySpawnMsg travels both ways, as a client
        /// request to the host and as the host's broadcast, and is registered in both the server
        /// and client handler tables.
        /// </summary>
        private const ushort SpraySpawnMsg = 31050;
        private const ushort SprayServerAckMsg = 31051;
        private const ushort SprayClientAckMsg = 31052;
        private const ushort SprayAlertMsg = 31053;
        private const ushort SprayRejectMsg = 31054;
        private const ushort SprayClearMsg = 31055;

        /// <summary>
        /// Upper bound on a normalized id; IsValidSprayId enforces it before sending and again when
        /// a packet is read.
        /// </summary>
        private const int MaxSprayIdLength = 128;

        /// <summary>
        /// Both timeouts are compared against Time.realtimeSinceStartupAsDouble, and
        /// CleanupPendingAcks drops an entry once now reaches its ExpiresAt.
        /// </summary>
        private const double ServerAckTimeoutSeconds = 3.0;
        private const double ClientAckTimeoutSeconds = 3.0;
        /// <summary>
        /// Spacing between reflection checks in RegisterHandlersOnce, so the handler tables are
        /// inspected at most once per interval however often it is called.
        /// </summary>
        private const double RegistrationVerifyIntervalSeconds = 2.0;

        /// <summary>
        /// The static network handlers route to the controller through this field, which holds the
        /// most recently constructed controller; every handler that uses it returns early while it
        /// is null.
        /// </summary>
        private static SprayNetworkController _instance;
        /// <summary>
        /// Static, so registration state is shared by all controllers rather than reset by
        /// constructing a new one.
        /// </summary>
        private static bool _handlersRegistered;
        private static double _nextRegistrationVerifyAt;

        private readonly SprayVisualController _visualController;
        private readonly SprayDownloadCache _downloadCache = new SprayDownloadCache();
        /// <summary>
        /// Instance keys of sprays this client already drew itself; a key is consumed when the
        /// host's echo of that spray arrives.
        /// </summary>
        private readonly HashSet<string> _localClientSprayKeys = new HashSet<string>();
        /// <summary>
        /// Client side: requests sent to the host that still await a server ack or reject, keyed by
        /// BuildSprayInstanceKey.
        /// </summary>
        private readonly Dictionary<string, PendingServerSprayAck> _pendingServerAcks = new Dictionary<string, PendingServerSprayAck>();
        /// <summary>
        /// Host side: broadcasts whose recipients have not all acked yet, keyed by
        /// BuildSprayInstanceKey.
        /// </summary>
        private readonly Dictionary<string, PendingClientSprayAcks> _pendingClientAcks = new Dictionary<string, PendingClientSprayAcks>();
        /// <summary>
        /// Host side: per sender, the earliest time at which its next spray request is accepted.
        /// </summary>
        private readonly Dictionary<knetid, double> _nextAllowedServerSprayByClientId = new Dictionary<knetid, double>();
        /// <summary>
        /// Bumped by ClearLayerState; backend downloads capture the value when requested and skip
        /// spawning if it has changed by the time the bytes arrive.
        /// </summary>
        private int _layerGeneration;

        public SprayNetworkController(SprayVisualController visualController)
        {
            _visualController = visualController;
            _instance = this;
        }

        /// <summary>
        /// Makes the next RegisterHandlersOnce call register every handler at once instead of
        /// waiting for the verify interval, and resets the host compatibility state.
        /// </summary>
        public void ResetRegistration()
        {
            _handlersRegistered = false;
            _nextRegistrationVerifyAt = 0.0;
            CatPatchHostCompatibility.Reset();
        }

        /// <summary>
        /// Advances the download cache and expires timed-out acks; it has to be called regularly
        /// for any ack timeout to fire.
        /// </summary>
        public void Tick()
        {
            _downloadCache.Tick();
            CleanupPendingAcks();
        }

        /// <summary>
        /// Forgets echo keys, pending acks and cooldowns and invalidates in-flight downloads;
        /// sprays already created in the visual controller are not touched here.
        /// </summary>
        public void ClearLayerState()
        {
            _layerGeneration++;
            _localClientSprayKeys.Clear();
            _pendingServerAcks.Clear();
            _pendingClientAcks.Clear();
            _nextAllowedServerSprayByClientId.Clear();
        }

        /// <summary>
        /// When already registered, re-checks the handler tables at most every two seconds and
        /// re-registers only if one is gone; for example, registered at t=10, a call at 11 returns
        /// at once, and a call at 12.5 inspects the seven entries and re-registers everything if
        /// any is missing.
        /// </summary>
        public void RegisterHandlersOnce()
        {
            if (_handlersRegistered)
            {
                double time = Time.realtimeSinceStartupAsDouble;
                if (time < _nextRegistrationVerifyAt)
                {
                    return;
                }

                _nextRegistrationVerifyAt = time + RegistrationVerifyIntervalSeconds;
                if (NetworkHandlersStillRegistered())
                {
                    return;
                }
            }

            // The flag and next check time are set before registering, so a failing
            // RegisterNetReceiver call, which only logs, is retried at the next verify rather than
            // on every call.
            _handlersRegistered = true;
            _nextRegistrationVerifyAt = Time.realtimeSinceStartupAsDouble + RegistrationVerifyIntervalSeconds;

            // Each handler is offered under both method-name spellings; RegisterNetReceiver
            // returns quietly when Net has no method by a given name.
            RegisterNetReceiver("RegisterServerReciever", SpraySpawnMsg, OnServerSprayReceived);
            RegisterNetReceiver("RegisterServerReceiver", SpraySpawnMsg, OnServerSprayReceived);
            RegisterNetReceiver("RegisterServerReciever", SprayClientAckMsg, OnServerSprayClientAckReceived);
            RegisterNetReceiver("RegisterServerReceiver", SprayClientAckMsg, OnServerSprayClientAckReceived);

            // Client-side handlers cover the host's spawn broadcast, server acks, alerts, rejects
            // and moderation clears.
            RegisterNetReceiver("RegisterClientReciever", SpraySpawnMsg, OnClientSprayReceived);
            RegisterNetReceiver("RegisterClientReceiver", SpraySpawnMsg, OnClientSprayReceived);
            RegisterNetReceiver("RegisterClientReciever", SprayServerAckMsg, OnClientSprayServerAckReceived);
            RegisterNetReceiver("RegisterClientReceiver", SprayServerAckMsg, OnClientSprayServerAckReceived);
            RegisterNetReceiver("RegisterClientReciever", SprayAlertMsg, OnClientSprayAlertReceived);
            RegisterNetReceiver("RegisterClientReceiver", SprayAlertMsg, OnClientSprayAlertReceived);
            RegisterNetReceiver("RegisterClientReciever", SprayRejectMsg, OnClientSprayRejectReceived);
            RegisterNetReceiver("RegisterClientReceiver", SprayRejectMsg, OnClientSprayRejectReceived);
            RegisterNetReceiver("RegisterClientReciever", SprayClearMsg, OnClientSprayClearReceived);
            RegisterNetReceiver("RegisterClientReceiver", SprayClearMsg, OnClientSprayClearReceived);
        }

        /// <summary>
        /// Host and client paths differ: the host draws and broadcasts with no round trip, while a
        /// client checks host compatibility, draws locally, remembers the echo key and then sends a
        /// request.
        /// </summary>
        public void SendOrSpawnSpray(string sprayId, byte[] localImageBytes, Vector2 position, string sourceFilePath = "")
        {
            // Normalizing first lets an id with spaces or upper-case hex pass validation and
            // produce the same instance key as the host's echo.
            sprayId = NormalizeSprayId(sprayId);
            if (!IsValidSprayId(sprayId))
            {
                Plugin.Logger.LogWarning("Spray rejected before send: invalid spray id.");
                return;
            }

            if (KrokoshaScavMultiplayer.is_server)
            {
                // Client id 0 is used when there is no local player.
                knetid hostClientId = NetPlayer.LOCAL_PLAYER != null ? NetPlayer.LOCAL_PLAYER.clientId : new knetid((ushort)0);
                // The host broadcasts even if its own local draw failed, so remote players still
                // receive the spray.
                SpawnLocalSprayFromBestSource(sprayId, localImageBytes, position, (ushort)hostClientId, sourceFilePath);
                BroadcastSprayToClients(hostClientId, sprayId, position);
                return;
            }

            // A client whose host fails the compatibility check neither draws nor sends.
            if (!CatPatchHostCompatibility.CanSendHostFeature("Public sprays"))
            {
                return;
            }

            knetid localClientId = NetPlayer.LOCAL_PLAYER != null ? NetPlayer.LOCAL_PLAYER.clientId : new knetid((ushort)0);
            // The echo key is recorded when the spray was placed here, from local image bytes or
            // through the backend download, so the host's echo does not draw it again.
            if (SpawnLocalSprayFromBestSource(sprayId, localImageBytes, position, (ushort)localClientId, sourceFilePath))
            {
                _localClientSprayKeys.Add(BuildSprayInstanceKey(sprayId, position));
            }
            // The request is sent even when the local draw failed, for example with sprays hidden,
            // so the host and others still get it.
            SendSprayToServer(sprayId, position);
        }

        /// <summary>
        /// Registers the pending ack before sending; if neither a server ack nor a reject arrives
        /// within three seconds, CleanupPendingAcks reports the host as missing. The owner field is
        /// written as 0, since the host uses the sender id instead.
        /// </summary>
        private void SendSprayToServer(string sprayId, Vector2 position)
        {
            _pendingServerAcks[BuildSprayInstanceKey(sprayId, position)] = new PendingServerSprayAck
            {
                SprayId = sprayId,
                Position = position,
                ExpiresAt = Time.realtimeSinceStartupAsDouble + ServerAckTimeoutSeconds
            };

            NetDataWriter writer = CreateSprayWriter(sprayId, position, 0);
            DeliveryMethod delivery = DeliveryMethod.ReliableUnordered;
            Net.Client_Send(ref delivery, ref writer);
            Plugin.Logger.LogInfo("Sent spray request to host: " + sprayId);
        }

        /// <summary>
        /// Checks run in order: cooldown, then mute, then acceptance. Only an accepted request sets
        /// the cooldown, so rejected ones never extend it. With a 5 s cooldown and acceptance at
        /// t=100, a request at t=102.3 is rejected with CeilToInt(2.7)=3s remaining.
        /// </summary>
        private static void OnServerSprayReceived(knetid senderClientId, ref NetDataReader reader)
        {
            if (_instance == null)
            {
                return;
            }

            string sprayId;
            Vector2 position;
            if (!TryReadSprayPacket(ref reader, out sprayId, out position))
            {
                return;
            }

            double now = Time.realtimeSinceStartupAsDouble;
            double nextAllowed;
            if (_instance._nextAllowedServerSprayByClientId.TryGetValue(senderClientId, out nextAllowed) && now < nextAllowed)
            {
                int remainingSeconds = Mathf.CeilToInt((float)(nextAllowed - now));
                _instance.SendSprayReject(senderClientId, sprayId, position, "Host spray cooldown: " + remainingSeconds + "s remaining.");
                Plugin.Logger.LogInfo("Rejected spray from client " + senderClientId + " for host cooldown: " + remainingSeconds + "s remaining.");
                return;
            }

            // A muted sender gets a reject with the remaining mute time, and its cooldown is left
            // unchanged.
            int muteRemainingSeconds = CatPatchHostModerationMenu.GetHostSprayMuteRemainingSeconds((ushort)senderClientId);
            if (muteRemainingSeconds > 0)
            {
                _instance.SendSprayReject(senderClientId, sprayId, position, "Your sprays are muted by the host for " + muteRemainingSeconds + "s.");
                Plugin.Logger.LogInfo("Rejected muted spray from client " + senderClientId + ": " + muteRemainingSeconds + "s remaining.");
                return;
            }

            _instance._nextAllowedServerSprayByClientId[senderClientId] = now + CatPatchServerSettings.SprayCooldownSeconds;
            // The host draws from the backend, since it has no image bytes for a client's spray,
            // then acks the sender before broadcasting to all remote clients, the sender included.
            _instance.SpawnLocalSprayFromBackend(sprayId, position, (ushort)senderClientId);
            _instance.SendSprayServerAck(senderClientId, sprayId, position);
            _instance.BroadcastSprayToClients(senderClientId, sprayId, position);
            Plugin.Logger.LogInfo("Host received and broadcast spray from client " + senderClientId + ": " + sprayId);
        }

        /// <summary>
        /// Sends one spawn packet to every remote client and tracks which of them still owe an ack.
        /// Broadcasting the same id and rounded position again before the timeout replaces the
        /// earlier pending entry. With no remote clients nothing is sent or tracked.
        /// </summary>
        private void BroadcastSprayToClients(knetid ownerClientId, string sprayId, Vector2 position)
        {
            IReadOnlyList<knetid> clientIds = GetClientIdsExceptHost();

            if (clientIds == null || clientIds.Count == 0)
            {
                Plugin.Logger.LogInfo("No remote clients available for spray broadcast.");
                return;
            }

            // The owner id is carried in the packet so receivers can stamp it onto the spray for
            // later per-owner clears.
            NetDataWriter writer = CreateSprayWriter(sprayId, position, (ushort)ownerClientId);
            string instanceKey = BuildSprayInstanceKey(sprayId, position);
            PendingClientSprayAcks pending = new PendingClientSprayAcks
            {
                OwnerClientId = ownerClientId,
                SprayId = sprayId,
                ExpiresAt = Time.realtimeSinceStartupAsDouble + ClientAckTimeoutSeconds,
                ExpectedClientIds = new HashSet<knetid>(clientIds)
            };

            DeliveryMethod delivery = DeliveryMethod.ReliableUnordered;
            IEnumerable<knetid> recipients = clientIds;
            Net.Server_SendToClients(ref delivery, ref writer, ref recipients);
            if (pending.ExpectedClientIds.Count > 0)
            {
                _pendingClientAcks[instanceKey] = pending;
            }

            Plugin.Logger.LogInfo("Broadcast spray " + sprayId + " to " + clientIds.Count + " client(s).");
        }

        /// <summary>
        /// Acks before the echo check, so the sender's own echo also counts as acknowledged on the
        /// host, then draws from the backend only if this client did not already place the spray.
        /// </summary>
        private static void OnClientSprayReceived(knetid senderClientId, ref NetDataReader reader)
        {
            if (_instance == null)
            {
                return;
            }

            string sprayId;
            Vector2 position;
            ulong ownerClientId;
            if (!TryReadSprayPacket(ref reader, out sprayId, out position, out ownerClientId))
            {
                return;
            }

            // SendSprayClientAck does nothing on the host, so running this handler on the host
            // sends nothing to itself.
            _instance.SendSprayClientAck(sprayId, position);

            if (_instance.TryConsumeLocalClientSpray(sprayId, position))
            {
                return;
            }

            _instance.SpawnLocalSprayFromBackend(sprayId, position, ownerClientId);
            Plugin.Logger.LogInfo("Client received spray spawn: " + sprayId);
        }

        private static void OnServerSprayClientAckReceived(knetid senderClientId, ref NetDataReader reader)
        {
            if (_instance == null)
            {
                return;
            }

            string sprayId;
            Vector2 position;
            if (!TryReadSprayPacket(ref reader, out sprayId, out position))
            {
                return;
            }

            _instance.HandleSprayClientAck(senderClientId, sprayId, position);
        }

        private static void OnClientSprayServerAckReceived(knetid senderClientId, ref NetDataReader reader)
        {
            if (_instance == null)
            {
                return;
            }

            string sprayId;
            Vector2 position;
            if (!TryReadSprayPacket(ref reader, out sprayId, out position))
            {
                return;
            }

            _instance.HandleSprayServerAck(sprayId, position);
        }

        /// <summary>
        /// Does not need the controller instance; the message is read with the same library
        /// extension and flag that SendSprayAlert writes it with.
        /// </summary>
        private static void OnClientSprayAlertReceived(knetid senderClientId, ref NetDataReader reader)
        {
            try
            {
                string message;
                MyLiteNetLibExtensions.Get(reader, out message, true);
                HugController.ShowLocalMessage(message);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("Failed to read spray alert: " + ex.Message);
            }
        }

        /// <summary>
        /// A reject counts as a host response: it removes the pending server ack and marks the host
        /// responded, so the rejected request is not later reported as a missing host. The locally
        /// drawn sprite and its echo key are removed too.
        /// </summary>
        private static void OnClientSprayRejectReceived(knetid senderClientId, ref NetDataReader reader)
        {
            if (_instance == null)
            {
                return;
            }

            try
            {
                // Layout matches SendSprayReject: id, x, y, message. The id is normalized here but
                // not validated, unlike in TryReadSprayPacket.
                string sprayId = NormalizeSprayId(reader.GetString());
                Vector2 position = new Vector2(reader.GetFloat(), reader.GetFloat());
                string message = reader.GetString();

                _instance.RemoveLocalSpray(sprayId, position);
                _instance.HandleSprayServerAck(sprayId, position);
                if (!string.IsNullOrWhiteSpace(message))
                {
                    HugController.ShowLocalMessage(message);
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("Failed to read spray reject: " + ex.Message);
            }
        }

        /// <summary>
        /// Layout matches BroadcastSprayClear: a flag, then the owner only if the flag is set.
        /// Without an owner, null is passed to ClearActiveSpraysByOwner, the same call the host
        /// makes for its own clear.
        /// </summary>
        private static void OnClientSprayClearReceived(knetid senderClientId, ref NetDataReader reader)
        {
            if (_instance == null)
            {
                return;
            }

            try
            {
                bool hasOwner = reader.GetBool();
                ulong ownerClientId = hasOwner ? reader.GetULong() : 0;
                int cleared = _instance._visualController.ClearActiveSpraysByOwner(hasOwner ? (ulong?)ownerClientId : null);
                Plugin.Logger.LogInfo("Cleared " + cleared + " spray(s) from host moderation clear.");
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("Failed to read spray clear: " + ex.Message);
            }
        }

        /// <summary>
        /// Spawn layout: string id, float x, float y, ulong owner. A null id is written as an empty
        /// string, which receivers reject as invalid.
        /// </summary>
        private static NetDataWriter CreateSprayWriter(string sprayId, Vector2 position, ulong ownerClientId)
        {
            NetDataWriter writer = Net.CreateWriter(SpraySpawnMsg);
            writer.Put(sprayId ?? "");
            writer.Put(position.x);
            writer.Put(position.y);
            writer.Put(ownerClientId);
            return writer;
        }

        /// <summary>
        /// Ack layout is the spawn layout without the owner; TryReadSprayPacket reads both because
        /// the owner field is optional.
        /// </summary>
        private static NetDataWriter CreateSprayAckWriter(ushort messageId, string sprayId, Vector2 position)
        {
            NetDataWriter writer = Net.CreateWriter(messageId);
            writer.Put(sprayId ?? "");
            writer.Put(position.x);
            writer.Put(position.y);
            return writer;
        }

        private static bool TryReadSprayPacket(ref NetDataReader reader, out string sprayId, out Vector2 position)
        {
            ulong ownerClientId;
            return TryReadSprayPacket(ref reader, out sprayId, out position, out ownerClientId);
        }

        /// <summary>
        /// Outputs are set to defaults first, so callers see an empty id, zero position and owner 0
        /// on failure. An invalid id returns false before the position is read, and a read
        /// exception is logged and returns false.
        /// </summary>
        private static bool TryReadSprayPacket(ref NetDataReader reader, out string sprayId, out Vector2 position, out ulong ownerClientId)
        {
            sprayId = "";
            position = Vector2.zero;
            ownerClientId = 0;

            try
            {
                sprayId = NormalizeSprayId(reader.GetString());
                if (!IsValidSprayId(sprayId))
                {
                    return false;
                }

                float x = reader.GetFloat();
                float y = reader.GetFloat();
                position = new Vector2(x, y);
                // The owner is read only when at least 8 bytes remain, so ack packets without the
                // owner parse with owner 0.
                if (!(reader.AvailableBytes < 8))
                {
                    ownerClientId = reader.GetULong();
                }
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("Failed to read spray packet: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Prefers local image bytes and returns the real spawn result. Otherwise it starts a
        /// backend download and returns true, even when ShowSprays is off and nothing will be
        /// drawn, so the caller records the echo key either way.
        /// </summary>
        private bool SpawnLocalSprayFromBestSource(string sprayId, byte[] localImageBytes, Vector2 position, ulong ownerClientId, string sourceFilePath = "")
        {
            if (localImageBytes != null && localImageBytes.Length > 0)
            {
                return SpawnLocalSpray(sprayId, localImageBytes, position, ownerClientId, sourceFilePath);
            }

            SpawnLocalSprayFromBackend(sprayId, position, ownerClientId);
            // The backend download spawns the sprite later, so it counts as placed.
            return true;
        }

        /// <summary>
        /// ShowSprays is checked here before any download starts, and again in SpawnLocalSpray when
        /// the bytes arrive, so the setting is honored if it changes mid-download.
        /// </summary>
        private void SpawnLocalSprayFromBackend(string sprayId, Vector2 position, ulong ownerClientId)
        {
            if (!CatPatchClientSettings.ShowSprays)
            {
                return;
            }

            // Captured by the callback; if ClearLayerState runs before the download completes, the
            // generations differ and the spray is dropped.
            int layerGeneration = _layerGeneration;
            _downloadCache.GetOrRequest(sprayId, delegate(byte[] imageBytes)
            {
                if (layerGeneration != _layerGeneration)
                {
                    return;
                }
                SpawnLocalSpray(sprayId, imageBytes, position, ownerClientId);
            });
        }

        /// <summary>
        /// Returns false when sprays are hidden or the visual controller fails, logging its status
        /// in the latter case. On success, owner and source path are stamped onto the SprayInstance
        /// component when one is present, and a null path becomes empty.
        /// </summary>
        private bool SpawnLocalSpray(string sprayId, byte[] imageBytes, Vector2 position, ulong ownerClientId, string sourceFilePath = "")
        {
            if (!CatPatchClientSettings.ShowSprays)
            {
                return false;
            }

            GameObject spray;
            string status;
            if (!_visualController.TryCreateSpray(sprayId, imageBytes, position, ownerClientId, out spray, out status))
            {
                Plugin.Logger.LogWarning("Failed to spawn spray: " + status);
                return false;
            }

            SprayInstance instance = spray.GetComponent<SprayInstance>();
            if (instance != null)
            {
                instance.OwnerClientId = ownerClientId;
                instance.SourceFilePath = sourceFilePath ?? "";
            }
            return true;
        }

        /// <summary>
        /// Host-only moderation entry point. Returns -1 with a reason when there is no controller
        /// or this is not the host. Otherwise it clears matching sprays locally, sends a clear
        /// packet to remote clients and returns the local count, for example 'Cleared sprays for
        /// client 3: 2'.
        /// </summary>
        internal static int TryHostClearSprays(ulong? ownerClientId, out string message)
        {
            message = "";
            if (_instance == null)
            {
                message = "Spray runtime is unavailable.";
                return -1;
            }

            if (!KrokoshaScavMultiplayer.is_server)
            {
                message = "Host only.";
                return -1;
            }

            int cleared = _instance._visualController.ClearActiveSpraysByOwner(ownerClientId);
            _instance.BroadcastSprayClear(ownerClientId);
            message = ownerClientId.HasValue ? "Cleared sprays for client " + ownerClientId.Value + ": " + cleared : "Cleared sprays: " + cleared;
            return cleared;
        }

        /// <summary>
        /// Each echo consumes its key, so a later spawn with the same id and rounded position is
        /// drawn normally.
        /// </summary>
        private bool TryConsumeLocalClientSpray(string sprayId, Vector2 position)
        {
            string key = BuildSprayInstanceKey(sprayId, position);
            if (!_localClientSprayKeys.Contains(key))
            {
                return false;
            }

            _localClientSprayKeys.Remove(key);
            Plugin.Logger.LogInfo("Ignored echoed spray spawn already placed locally: " + sprayId);
            return true;
        }

        /// <summary>
        /// Drops the echo key so a later echo is not swallowed, then asks the visual controller to
        /// remove the sprite and returns whether it found one.
        /// </summary>
        private bool RemoveLocalSpray(string sprayId, Vector2 position)
        {
            _localClientSprayKeys.Remove(BuildSprayInstanceKey(sprayId, position));
            return _visualController.ClearActiveSpray(sprayId, position);
        }

        /// <summary>
        /// When the destination is the host's own player, the ack is applied in-process rather than
        /// sent over the network.
        /// </summary>
        private void SendSprayServerAck(knetid destinationClientId, string sprayId, Vector2 position)
        {
            if (IsLocalClient(destinationClientId))
            {
                HandleSprayServerAck(sprayId, position);
                return;
            }

            NetDataWriter writer = CreateSprayAckWriter(SprayServerAckMsg, sprayId, position);
            DeliveryMethod delivery = DeliveryMethod.ReliableUnordered;
            IEnumerable<knetid> recipients = new List<knetid> { destinationClientId };
            Net.Server_SendToClients(ref delivery, ref writer, ref recipients);
        }

        /// <summary>
        /// Same local shortcut as the ack: for the host's own player, the sprite is removed and the
        /// message shown directly.
        /// </summary>
        private void SendSprayReject(knetid destinationClientId, string sprayId, Vector2 position, string message)
        {
            if (IsLocalClient(destinationClientId))
            {
                RemoveLocalSpray(sprayId, position);
                HugController.ShowLocalMessage(message);
                return;
            }

            NetDataWriter writer = Net.CreateWriter(SprayRejectMsg);
            writer.Put(sprayId ?? "");
            writer.Put(position.x);
            writer.Put(position.y);
            writer.Put(message ?? "");

            DeliveryMethod delivery = DeliveryMethod.ReliableUnordered;
            IEnumerable<knetid> recipients = new List<knetid> { destinationClientId };
            Net.Server_SendToClients(ref delivery, ref writer, ref recipients);
        }

        /// <summary>
        /// Sends only the optional owner filter; each client clears its own sprays, and nothing is
        /// sent when there are no remote clients.
        /// </summary>
        private void BroadcastSprayClear(ulong? ownerClientId)
        {
            IReadOnlyList<knetid> clientIds = GetClientIdsExceptHost();
            if (clientIds == null || clientIds.Count == 0)
            {
                return;
            }

            NetDataWriter writer = Net.CreateWriter(SprayClearMsg);
            writer.Put(ownerClientId.HasValue);
            if (ownerClientId.HasValue)
            {
                writer.Put(ownerClientId.Value);
            }

            DeliveryMethod delivery = DeliveryMethod.ReliableUnordered;
            IEnumerable<knetid> recipients = clientIds;
            Net.Server_SendToClients(ref delivery, ref writer, ref recipients);
        }

        /// <summary>
        /// Only clients send acks, since the host is never in its own broadcast list.
        /// </summary>
        private void SendSprayClientAck(string sprayId, Vector2 position)
        {
            if (KrokoshaScavMultiplayer.is_server)
            {
                return;
            }

            NetDataWriter writer = CreateSprayAckWriter(SprayClientAckMsg, sprayId, position);
            DeliveryMethod delivery = DeliveryMethod.ReliableUnordered;
            Net.Client_Send(ref delivery, ref writer);
        }

        /// <summary>
        /// Any ack from the host refreshes host compatibility, even one for a request no longer
        /// pending.
        /// </summary>
        private void HandleSprayServerAck(string sprayId, Vector2 position)
        {
            CatPatchHostCompatibility.MarkHostResponded();
            _pendingServerAcks.Remove(BuildSprayInstanceKey(sprayId, position));
        }

        /// <summary>
        /// Acks for unknown keys or from clients not in the expected set are ignored. The entry is
        /// removed once every expected client has acked; otherwise CleanupPendingAcks expires it.
        /// </summary>
        private void HandleSprayClientAck(knetid senderClientId, string sprayId, Vector2 position)
        {
            PendingClientSprayAcks pending;
            string key = BuildSprayInstanceKey(sprayId, position);
            if (!_pendingClientAcks.TryGetValue(key, out pending))
            {
                return;
            }

            pending.ExpectedClientIds.Remove(senderClientId);
            if (pending.ExpectedClientIds.Count == 0)
            {
                _pendingClientAcks.Remove(key);
            }
        }

        /// <summary>
        /// Blank messages are dropped; the host's own player sees the message locally instead of
        /// over the network.
        /// </summary>
        private void SendSprayAlert(knetid destinationClientId, string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            if (IsLocalClient(destinationClientId))
            {
                HugController.ShowLocalMessage(message);
                return;
            }

            NetDataWriter writer = Net.CreateWriter(SprayAlertMsg);
            MyLiteNetLibExtensions.Put(writer, message, true);
            DeliveryMethod delivery = DeliveryMethod.ReliableUnordered;
            IEnumerable<knetid> recipients = new List<knetid> { destinationClientId };
            Net.Server_SendToClients(ref delivery, ref writer, ref recipients);
        }

        /// <summary>
        /// Keys are collected first and removed afterwards, because a Dictionary cannot be modified
        /// while it is enumerated. Each expired server ack calls MarkHostMissing once.
        /// </summary>
        private void CleanupPendingAcks()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            List<string> toRemove = new List<string>();

            foreach (KeyValuePair<string, PendingServerSprayAck> kvp in _pendingServerAcks)
            {
                if (kvp.Value == null || now >= kvp.Value.ExpiresAt)
                {
                    toRemove.Add(kvp.Key);
                }
            }

            for (int i = 0; i < toRemove.Count; i++)
            {
                _pendingServerAcks.Remove(toRemove[i]);
                CatPatchHostCompatibility.MarkHostMissing("Public sprays");
            }

            List<string> clientAckRemove = new List<string>();
            foreach (KeyValuePair<string, PendingClientSprayAcks> kvp in _pendingClientAcks)
            {
                PendingClientSprayAcks pending = kvp.Value;
                if (pending == null || now < pending.ExpiresAt)
                {
                    continue;
                }

                clientAckRemove.Add(kvp.Key);

                // An expired broadcast that still has unacked clients sends one alert to the
                // spray's owner; fully acked entries are already gone through
                // HandleSprayClientAck.
                if (pending.ExpectedClientIds != null && pending.ExpectedClientIds.Count > 0)
                {
                    SendSprayAlert(pending.OwnerClientId, "Some clients did not acknowledge your spray. They may not have CatPatch installed or updated.");
                }
            }

            for (int i = 0; i < clientAckRemove.Count; i++)
            {
                _pendingClientAcks.Remove(clientAckRemove[i]);
            }
        }

        /// <summary>
        /// Null becomes empty, and surrounding whitespace and case are removed; for example ' AB12
        /// ' becomes 'ab12'.
        /// </summary>
        private static string NormalizeSprayId(string sprayId)
        {
            return (sprayId ?? "").Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Accepts 1 to 128 characters, all lower-case hex digits, so ids must go through
        /// NormalizeSprayId before this check.
        /// </summary>
        private static bool IsValidSprayId(string sprayId)
        {
            if (string.IsNullOrWhiteSpace(sprayId) || sprayId.Length > MaxSprayIdLength)
            {
                return false;
            }

            for (int i = 0; i < sprayId.Length; i++)
            {
                char c = sprayId[i];
                bool isHex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f');
                if (!isHex)
                {
                    return false;
                }
            }

            return true;
        }

        private static string BuildSprayInstanceKey(string sprayId, Vector2 position)
        {
            // Positions are rounded to hundredths so that float positions read back from packets
            // map to the same key. For example, id 'ab12' at (1.234, -5.678) gives
            // 'ab12|123|-568'.
            return NormalizeSprayId(sprayId) + "|" + Mathf.RoundToInt(position.x * 100.0f) + "|" + Mathf.RoundToInt(position.y * 100.0f);
        }

        /// <summary>
        /// Any exception while reading the host's client list yields an empty list, which turns the
        /// broadcasts into no-ops.
        /// </summary>
        private static IReadOnlyList<knetid> GetClientIdsExceptHost()
        {
            try
            {
                return ServerMain.AllClientIdsExceptHost;
            }
            catch
            {
                return new List<knetid>();
            }
        }

        /// <summary>
        /// Compares ids as ushort values and returns false when there is no local player.
        /// </summary>
        private static bool IsLocalClient(knetid clientId)
        {
            NetPlayer localPlayer = NetPlayer.LOCAL_PLAYER;
            return localPlayer != null && (ushort)localPlayer.clientId == (ushort)clientId;
        }

        /// <summary>
        /// All seven registrations must be present; a single missing entry makes
        /// RegisterHandlersOnce register every handler again.
        /// </summary>
        private static bool NetworkHandlersStillRegistered()
        {
            return HandlerDictionaryContains("SERVER_MESSAGE_HANDLERS", SpraySpawnMsg)
                && HandlerDictionaryContains("SERVER_MESSAGE_HANDLERS", SprayClientAckMsg)
                && HandlerDictionaryContains("CLIENT_MESSAGE_HANDLERS", SpraySpawnMsg)
                && HandlerDictionaryContains("CLIENT_MESSAGE_HANDLERS", SprayServerAckMsg)
                && HandlerDictionaryContains("CLIENT_MESSAGE_HANDLERS", SprayAlertMsg)
                && HandlerDictionaryContains("CLIENT_MESSAGE_HANDLERS", SprayRejectMsg)
                && HandlerDictionaryContains("CLIENT_MESSAGE_HANDLERS", SprayClearMsg);
        }

        /// <summary>
        /// Reads a static field of Net by reflection; a missing field, an unexpected type or any
        /// exception yields false.
        /// </summary>
        private static bool HandlerDictionaryContains(string fieldName, ushort messageId)
        {
            try
            {
                FieldInfo field = typeof(Net).GetField(fieldName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null)
                {
                    return false;
                }

                object value = field.GetValue(null);
                Dictionary<ushort, KrokoshaScavMultiplayer.KrokoshaHandleNamedMessageDelegate> dictionary = value as Dictionary<ushort, KrokoshaScavMultiplayer.KrokoshaHandleNamedMessageDelegate>;
                return dictionary != null && dictionary.ContainsKey(messageId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Invokes a Net registration method found by name. The handler is rebound to the delegate
        /// type of that method's second parameter. A third argument of false is added when the
        /// method takes three or more parameters. Any failure is logged rather than thrown.
        /// </summary>
        private static void RegisterNetReceiver(string methodName, ushort messageId, KrokoshaScavMultiplayer.KrokoshaHandleNamedMessageDelegate handler)
        {
            try
            {
                MethodInfo method = typeof(Net).GetMethod(methodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (method == null)
                {
                    return;
                }

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length < 2)
                {
                    return;
                }

                // CreateDelegate reuses the handler's target and method, so the registered
                // delegate has the exact type the registration method declares.
                Delegate typedHandler = Delegate.CreateDelegate(parameters[1].ParameterType, handler.Target, handler.Method);
                object[] args = parameters.Length >= 3 ? new object[] { messageId, typedHandler, false } : new object[] { messageId, typedHandler };
                method.Invoke(null, args);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("Could not register " + methodName + " for spray msg " + messageId + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Client-side record in _pendingServerAcks for a request sent to the host.
        /// </summary>
        private sealed class PendingServerSprayAck
        {
            public string SprayId;
            public Vector2 Position;
            public double ExpiresAt;
        }

        /// <summary>
        /// Host-side record for one broadcast; ExpectedClientIds shrinks as acks arrive, and
        /// OwnerClientId receives the alert if it has not emptied by ExpiresAt.
        /// </summary>
        private sealed class PendingClientSprayAcks
        {
            public knetid OwnerClientId;
            public string SprayId;
            public double ExpiresAt;
            public HashSet<knetid> ExpectedClientIds;
        }
    }
}
