/*
 * Runs a request-and-consent handshake for a two-player kiss over the multiplayer layer, with the
 * host deciding each step. A client's request goes to the host, which checks that both players are
 * within 4.5 units, records a pending entry keyed by the target for 8 seconds, and prompts the
 * target. The target's accept, decline or no-key answer comes back to the host, which then either
 * alerts the requester or sends a start to every client, itself included. On the host the same
 * handler methods are called directly instead of sending messages. A static instance routes
 * incoming network messages to the live controller. Tick must run regularly to expire pending
 * entries and to mark the host as lacking the feature when a client's request gets no host reply
 * within 3 seconds.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using KrokoshaCasualtiesMP;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace CatPatchspace
{
    internal sealed class KissNetworkController
    {
        /// <summary>
        /// Static so the static network callbacks can reach the live controller; while it is null,
        /// incoming messages are read and dropped, except alerts, which are still shown.
        /// </summary>
        private static KissNetworkController _instance;
        /// <summary>
        /// Shared by all instances; paired with _nextRegistrationVerifyAt so registration is
        /// rechecked at most once every 2 seconds.
        /// </summary>
        private static bool _handlersRegistered;
        private const double RegistrationVerifyIntervalSeconds = 2.0;
        private static double _nextRegistrationVerifyAt;

        private readonly KissPromptState _promptState;
        private readonly KissVisualController _visualController;
        private readonly KissDialogue _dialogue = new KissDialogue();
        /// <summary>
        /// One pending entry per target: a second request to the same target replaces the first,
        /// and a later response naming the earlier requester then fails the requester match and is
        /// ignored.
        /// </summary>
        private readonly Dictionary<knetid, PendingKissRequest> _pendingRequestsByTarget =
            new Dictionary<knetid, PendingKissRequest>();
        /// <summary>
        /// Client side only: set when a request is sent and cleared by a host reply (a prompt, a
        /// start involving the local player, or an alert); if it outlives its expiry, Tick marks
        /// the host as missing the feature.
        /// </summary>
        private PendingClientKissRequest _pendingClientRequest;

        public KissNetworkController(KissPromptState promptState, KissVisualController visualController)
        {
            _promptState = promptState;
            _visualController = visualController;
        }

        public static void SetInstance(KissNetworkController instance)
        {
            _instance = instance;
        }

        /// <summary>
        /// Call when the session changes: the next RegisterHandlersOnce registers again at once,
        /// and the host-compatibility state starts fresh.
        /// </summary>
        public void ResetRegistration()
        {
            _handlersRegistered = false;
            _nextRegistrationVerifyAt = 0d;
            _pendingClientRequest = null;
            CatPatchHostCompatibility.Reset();
        }

        /// <summary>
        /// Meant to be called often. Once registered, it returns early until the verify time; for
        /// example, registered at t=9, a call at t=10 returns, and a call at t=11.5 checks the
        /// handler tables and schedules the next check for t=13.5, re-registering only if any of
        /// the six ids is gone.
        /// </summary>
        public void RegisterHandlersOnce()
        {
            if (_handlersRegistered)
            {
                double now = Time.realtimeSinceStartupAsDouble;
                if (now < _nextRegistrationVerifyAt)
                    return;

                _nextRegistrationVerifyAt = now + RegistrationVerifyIntervalSeconds;
                if (NetworkHandlersStillRegistered())
                    return;
            }

            // Set before registering, so a failed attempt is not retried until a later verify
            // finds an id missing.
            _handlersRegistered = true;
            _nextRegistrationVerifyAt = Time.realtimeSinceStartupAsDouble + RegistrationVerifyIntervalSeconds;

            // Each receiver is registered under both method-name spellings; a name that Net does
            // not declare is skipped inside RegisterNetReceiver, so only the one present takes
            // effect. Ids 31070, 31072 and 31075 are handled by the host; 31071, 31073 and 31074
            // are handled by clients.
            RegisterNetReceiver("RegisterServerReciever", (ushort)31070, OnServerRequestReceived);
            RegisterNetReceiver("RegisterServerReceiver", (ushort)31070, OnServerRequestReceived);
            RegisterNetReceiver("RegisterServerReciever", (ushort)31072, OnServerResponseReceived);
            RegisterNetReceiver("RegisterServerReceiver", (ushort)31072, OnServerResponseReceived);
            RegisterNetReceiver("RegisterServerReciever", (ushort)31075, OnServerUnavailableReceived);
            RegisterNetReceiver("RegisterServerReceiver", (ushort)31075, OnServerUnavailableReceived);
            RegisterNetReceiver("RegisterClientReciever", (ushort)31071, OnClientPromptReceived);
            RegisterNetReceiver("RegisterClientReceiver", (ushort)31071, OnClientPromptReceived);
            RegisterNetReceiver("RegisterClientReciever", (ushort)31073, OnClientStartReceived);
            RegisterNetReceiver("RegisterClientReceiver", (ushort)31073, OnClientStartReceived);
            RegisterNetReceiver("RegisterClientReciever", (ushort)31074, OnClientAlertReceived);
            RegisterNetReceiver("RegisterClientReceiver", (ushort)31074, OnClientAlertReceived);
        }

        /// <summary>
        /// Host entries are also purged at the start of each host handler, so Tick matters most for
        /// the client's 3-second timeout.
        /// </summary>
        public void Tick()
        {
            CleanupExpiredRequests();
            CleanupPendingClientRequest();
        }

        /// <summary>
        /// The host handles its own request directly; a client sends message 31070 carrying the
        /// target id as a ushort.
        /// </summary>
        public void SendRequest(knetid targetClientId)
        {
            NetPlayer local = NetPlayer.LOCAL_PLAYER;
            if (local == null)
                return;

            if (KrokoshaScavMultiplayer.is_server)
            {
                HandleServerRequest(local.clientId, targetClientId);
            }
            else
            {
                // When host compatibility says the host lacks the feature, nothing is sent and no
                // timeout is armed.
                if (!CatPatchHostCompatibility.CanSendHostFeature("Kisses"))
                    return;

                NetPlayer target = NetPlayer.GetNetPlayerFromClientId(targetClientId);
                // Expires 3 seconds from now; CleanupPendingClientRequest then marks the host as
                // missing the feature unless a host reply has cleared it first.
                _pendingClientRequest = new PendingClientKissRequest
                {
                    TargetClientId = targetClientId,
                    TargetName = SafePlayerName(target),
                    ExpiresAt = Time.realtimeSinceStartupAsDouble + 3.0
                };

                NetDataWriter writer = Net.CreateWriter((ushort)31070);
                writer.Put((ushort)targetClientId);
                DeliveryMethod deliveryMethod = DeliveryMethod.ReliableUnordered;
                Net.Client_Send(ref deliveryMethod, ref writer);
            }
        }

        /// <summary>
        /// Sent by the prompted target; the host takes the sender as the target, so only the player
        /// who was prompted can answer for that requester.
        /// </summary>
        public void SendResponse(knetid requesterClientId, bool accepted)
        {
            NetPlayer local = NetPlayer.LOCAL_PLAYER;
            if (local == null)
                return;

            if (KrokoshaScavMultiplayer.is_server)
            {
                HandleServerResponse(local.clientId, requesterClientId, accepted);
            }
            else
            {
                if (!CatPatchHostCompatibility.CanSendHostFeature("Kisses"))
                    return;

                NetDataWriter writer = Net.CreateWriter((ushort)31072);
                writer.Put((ushort)requesterClientId);
                writer.Put(accepted);
                DeliveryMethod deliveryMethod = DeliveryMethod.ReliableUnordered;
                Net.Client_Send(ref deliveryMethod, ref writer);
            }
        }

        /// <summary>
        /// Static entry points registered with Net; each reads fields in the same order the
        /// matching sender wrote them, then forwards to the live instance.
        /// </summary>
        private static void OnServerRequestReceived(knetid senderClientId, ref NetDataReader reader)
        {
            reader.Get(out knetid targetClientId);
            if (_instance != null)
                _instance.HandleServerRequest(senderClientId, targetClientId);
        }

        private static void OnServerResponseReceived(knetid senderClientId, ref NetDataReader reader)
        {
            reader.Get(out knetid requesterClientId);
            reader.Get(out bool accepted);
            if (_instance != null)
                _instance.HandleServerResponse(senderClientId, requesterClientId, accepted);
        }

        private static void OnServerUnavailableReceived(knetid senderClientId, ref NetDataReader reader)
        {
            reader.Get(out knetid requesterClientId);
            if (_instance != null)
                _instance.HandleServerUnavailable(senderClientId, requesterClientId);
        }

        private static void OnClientPromptReceived(knetid senderClientId, ref NetDataReader reader)
        {
            reader.Get(out knetid requesterClientId);
            // The flag passed to the read matches the one SendPromptToClient passes when writing
            // the name; both sides must agree.
            reader.Get(out string requesterName, true);

            if (_instance != null)
                _instance.ReceivePromptLocal(requesterClientId, requesterName);
        }

        private static void OnClientStartReceived(knetid senderClientId, ref NetDataReader reader)
        {
            reader.Get(out knetid clientA);
            reader.Get(out knetid clientB);
            reader.Get(out float duration);
            reader.Get(out string kissLine, true);

            if (_instance != null)
                _instance.ReceiveStartLocal(clientA, clientB, duration, kissLine);
        }

        private static void OnClientAlertReceived(knetid senderClientId, ref NetDataReader reader)
        {
            reader.Get(out string message, true);
            if (_instance != null)
                _instance._pendingClientRequest = null;
            // Shown even when no instance is set, since it needs no controller state.
            HugController.ShowLocalMessage(message);
        }

        /// <summary>
        /// Host side. On a failed check nothing is sent back, so a remote requester's pending wait
        /// runs out in Tick.
        /// </summary>
        private void HandleServerRequest(knetid requesterClientId, knetid targetClientId)
        {
            CleanupExpiredRequests();

            NetPlayer requester;
            Body requesterBody;
            NetPlayer target;
            Body targetBody;
            if (!HugValidation.CanStartHugWithinDistance(
                    requesterClientId,
                    targetClientId,
                    4.5f,
                    out requester,
                    out requesterBody,
                    out target,
                    out targetBody))
            {
                return;
            }

            // Overwrites any earlier entry for this target; the entry lives 8 seconds, matching
            // the prompt window KissPromptState opens on the target.
            _pendingRequestsByTarget[targetClientId] = new PendingKissRequest
            {
                RequesterClientId = requesterClientId,
                TargetClientId = targetClientId,
                RequesterName = SafePlayerName(requester),
                TargetName = SafePlayerName(target),
                ExpiresAt = Time.realtimeSinceStartupAsDouble + 8.0
            };

            // The requester hears back at once, so its 3-second wait does not take a target that
            // answers later for a host without this feature.
            SendAlertToClient(requesterClientId, "Kiss request sent to " + SafePlayerName(target) + ".");
            // On the host's own player the prompt is shown locally instead of sent.
            SendPromptToClient(targetClientId, requesterClientId, SafePlayerName(requester));
        }

        private void HandleServerResponse(knetid targetClientId, knetid requesterClientId, bool accepted)
        {
            // Purging first means an answer arriving after the 8-second window finds no entry and
            // is dropped.
            CleanupExpiredRequests();

            PendingKissRequest pending;
            if (!_pendingRequestsByTarget.TryGetValue(targetClientId, out pending))
                return;

            // Compared as ushort, the width the ids are written in.
            if ((ushort)pending.RequesterClientId != (ushort)requesterClientId)
                return;

            // Removed before acting, so a repeated answer finds nothing.
            _pendingRequestsByTarget.Remove(targetClientId);

            if (!accepted)
            {
                SendAlertToClient(requesterClientId, pending.TargetName + " declined the bit.");
                return;
            }

            // StartKissOnServer checks the distance again because the players may have moved
            // during the prompt; if they are now too far apart, nothing is sent to either.
            StartKissOnServer(requesterClientId, targetClientId);
        }

        /// <summary>
        /// Reached when the target has no kiss key bound; it removes the entry early so the
        /// requester learns now rather than after the 8-second expiry.
        /// </summary>
        private void HandleServerUnavailable(knetid targetClientId, knetid requesterClientId)
        {
            CleanupExpiredRequests();

            PendingKissRequest pending;
            if (!_pendingRequestsByTarget.TryGetValue(targetClientId, out pending))
                return;

            if ((ushort)pending.RequesterClientId != (ushort)requesterClientId)
                return;

            _pendingRequestsByTarget.Remove(targetClientId);
            SendAlertToClient(requesterClientId, pending.TargetName + " does not have a kiss key bound.");
        }

        /// <summary>
        /// The line is chosen once here, so every client shows the same one; 2.2 is the duration
        /// every client's visual controller receives.
        /// </summary>
        private void StartKissOnServer(knetid clientA, knetid clientB)
        {
            NetPlayer requester;
            Body requesterBody;
            NetPlayer target;
            Body targetBody;
            if (!HugValidation.CanStartHugWithinDistance(
                    clientA,
                    clientB,
                    4.5f,
                    out requester,
                    out requesterBody,
                    out target,
                    out targetBody))
            {
                return;
            }

            string kissLine = _dialogue.ChooseLine();
            SendStartToAllClients(clientA, clientB, 2.2f, kissLine);
        }

        /// <summary>
        /// The host does not send to itself, so its own player gets the prompt through the local
        /// call.
        /// </summary>
        private void SendPromptToClient(knetid destinationClientId, knetid requesterClientId, string requesterName)
        {
            if (IsLocalClient(destinationClientId))
            {
                ReceivePromptLocal(requesterClientId, requesterName);
                return;
            }

            NetDataWriter writer = Net.CreateWriter((ushort)31071);
            writer.Put((ushort)requesterClientId);
            writer.Put(requesterName ?? "", true);

            DeliveryMethod deliveryMethod = DeliveryMethod.ReliableUnordered;
            IEnumerable<knetid> destination = new List<knetid> { destinationClientId };
            Net.Server_SendToClients(ref deliveryMethod, ref writer, ref destination);
        }

        /// <summary>
        /// The host plays the start locally first, then sends it to the other clients; with no
        /// other clients, or if the client list cannot be read, only the local start happens.
        /// </summary>
        private void SendStartToAllClients(knetid clientA, knetid clientB, float duration, string kissLine)
        {
            ReceiveStartLocal(clientA, clientB, duration, kissLine);

            var clientIds = GetClientIdsExceptHost();
            if (clientIds == null || clientIds.Count == 0)
                return;

            NetDataWriter writer = Net.CreateWriter((ushort)31073);
            writer.Put((ushort)clientA);
            writer.Put((ushort)clientB);
            writer.Put(duration);
            writer.Put(kissLine ?? "", true);

            DeliveryMethod deliveryMethod = DeliveryMethod.ReliableUnordered;
            IEnumerable<knetid> destination = clientIds;
            Net.Server_SendToClients(ref deliveryMethod, ref writer, ref destination);
        }

        /// <summary>
        /// Empty or whitespace-only messages are dropped on both the local and network paths.
        /// </summary>
        private void SendAlertToClient(knetid destinationClientId, string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;

            if (IsLocalClient(destinationClientId))
            {
                HugController.ShowLocalMessage(message);
                return;
            }

            NetDataWriter writer = Net.CreateWriter((ushort)31074);
            writer.Put(message, true);

            DeliveryMethod deliveryMethod = DeliveryMethod.ReliableUnordered;
            IEnumerable<knetid> destination = new List<knetid> { destinationClientId };
            Net.Server_SendToClients(ref deliveryMethod, ref writer, ref destination);
        }

        /// <summary>
        /// Any prompt proves the host handles kisses, so compatibility is marked and the client's
        /// own wait cleared. Without a bound kiss key the prompt is not shown and the host is told
        /// instead.
        /// </summary>
        private void ReceivePromptLocal(knetid requesterClientId, string requesterName)
        {
            CatPatchHostCompatibility.MarkHostResponded();
            _pendingClientRequest = null;
            if (!CatPatchKeybinds.IsBound(CatPatchKeybinds.KissAction))
            {
                SendKissUnavailable(requesterClientId);
                return;
            }

            // Opens an 8-second window; the message reads the stored name back, so
            // KissPromptState's "Player" fallback for a blank name also appears here.
            _promptState.Set(requesterClientId, requesterName);

            HugController.ShowLocalMessage(
                _promptState.RequesterName + " wants to kiss. Press " +
                CatPatchKeybinds.GetBindName(CatPatchKeybinds.KissAction, KeyCode.None) +
                " to accept or " +
                CatPatchKeybinds.GetBindName(CatPatchKeybinds.HugRejectAction, CatPatchKeybinds.FallbackHugRejectKey) +
                " to reject.");
        }

        /// <summary>
        /// Mirrors SendRequest: the host handles the case locally, while a client sends message
        /// 31075 with the requester id, gated on host compatibility.
        /// </summary>
        private void SendKissUnavailable(knetid requesterClientId)
        {
            NetPlayer local = NetPlayer.LOCAL_PLAYER;
            if (local == null)
                return;

            if (KrokoshaScavMultiplayer.is_server)
            {
                HandleServerUnavailable(local.clientId, requesterClientId);
                return;
            }

            if (!CatPatchHostCompatibility.CanSendHostFeature("Kisses"))
                return;

            NetDataWriter writer = Net.CreateWriter((ushort)31075);
            writer.Put((ushort)requesterClientId);
            DeliveryMethod deliveryMethod = DeliveryMethod.ReliableUnordered;
            Net.Client_Send(ref deliveryMethod, ref writer);
        }

        /// <summary>
        /// Runs on every client, the host included. A start that involves the local player clears
        /// both its outgoing wait and any open prompt.
        /// </summary>
        private void ReceiveStartLocal(knetid clientA, knetid clientB, float duration, string kissLine)
        {
            // A start also counts as a reply from the host.
            CatPatchHostCompatibility.MarkHostResponded();
            if (IsLocalClient(clientA) || IsLocalClient(clientB))
            {
                _pendingClientRequest = null;
                _promptState.Clear();
            }
            _visualController.Start(clientA, clientB, duration);
            // The line is spoken by clientA, the requester, one second after the visual starts.
            _dialogue.PlayLineDelayed(clientA, kissLine, 1f);
        }

        /// <summary>
        /// Keys are gathered first and removed afterwards because removing from a Dictionary while
        /// enumerating it throws. Null entries are removed along with expired ones.
        /// </summary>
        private void CleanupExpiredRequests()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            List<knetid> expired = new List<knetid>();

            foreach (var pair in _pendingRequestsByTarget)
            {
                if (pair.Value == null || now >= pair.Value.ExpiresAt)
                    expired.Add(pair.Key);
            }

            for (int i = 0; i < expired.Count; i++)
                _pendingRequestsByTarget.Remove(expired[i]);
        }

        /// <summary>
        /// Fires once per request: the field is cleared before the host is marked as missing the
        /// feature.
        /// </summary>
        private void CleanupPendingClientRequest()
        {
            if (_pendingClientRequest == null)
                return;

            if (Time.realtimeSinceStartupAsDouble < _pendingClientRequest.ExpiresAt)
                return;

            _pendingClientRequest = null;
            CatPatchHostCompatibility.MarkHostMissing("Kisses");
        }

        /// <summary>
        /// Compared as ushort to match the width used on the wire; false when there is no local
        /// player.
        /// </summary>
        private static bool IsLocalClient(knetid clientId)
        {
            NetPlayer local = NetPlayer.LOCAL_PLAYER;
            return local != null && (ushort)local.clientId == (ushort)clientId;
        }

        /// <summary>
        /// Any exception reading the host's client list yields an empty list, which
        /// SendStartToAllClients treats as no remote clients.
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
        /// A null player and a blank name both yield "Player", so messages never contain an empty
        /// name.
        /// </summary>
        private static string SafePlayerName(NetPlayer player)
        {
            if (player == null || string.IsNullOrWhiteSpace(player.playername))
                return "Player";

            return player.playername;
        }

        /// <summary>
        /// Host-side record of one outstanding request, stored in the dictionary under its target.
        /// </summary>
        private sealed class PendingKissRequest
        {
            public knetid RequesterClientId;
            public knetid TargetClientId;
            public string RequesterName;
            public string TargetName;
            public double ExpiresAt;
        }

        private sealed class PendingClientKissRequest
        {
            public knetid TargetClientId;
            public string TargetName;
            public double ExpiresAt;
        }

        /// <summary>
        /// All six ids must be present; a single missing id makes RegisterHandlersOnce re-register
        /// every receiver.
        /// </summary>
        private static bool NetworkHandlersStillRegistered()
        {
            return HandlerDictionaryContains("SERVER_MESSAGE_HANDLERS", 31070) &&
                   HandlerDictionaryContains("SERVER_MESSAGE_HANDLERS", 31072) &&
                   HandlerDictionaryContains("SERVER_MESSAGE_HANDLERS", 31075) &&
                   HandlerDictionaryContains("CLIENT_MESSAGE_HANDLERS", 31071) &&
                   HandlerDictionaryContains("CLIENT_MESSAGE_HANDLERS", 31073) &&
                   HandlerDictionaryContains("CLIENT_MESSAGE_HANDLERS", 31074);
        }

        /// <summary>
        /// Reads Net's handler table by reflection. A missing field, a table of another type or any
        /// exception counts as not registered, which then triggers re-registration at every
        /// 2-second verify.
        /// </summary>
        private static bool HandlerDictionaryContains(string fieldName, ushort messageId)
        {
            try
            {
                FieldInfo field = typeof(Net).GetField(
                    fieldName,
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null)
                    return false;

                object raw = field.GetValue(null);
                var dict = raw as Dictionary<ushort, KrokoshaScavMultiplayer.KrokoshaHandleNamedMessageDelegate>;
                return dict != null && dict.ContainsKey(messageId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looks up the registration method by name and converts the handler to the delegate type
        /// of its second parameter, which may differ from the handler's own delegate type. A third
        /// argument of false is added when the method takes three or more parameters. Failures are
        /// logged as warnings rather than thrown, so one failed registration does not stop the
        /// rest.
        /// </summary>
        private static void RegisterNetReceiver(
            string methodName,
            ushort messageId,
            KrokoshaScavMultiplayer.KrokoshaHandleNamedMessageDelegate handler)
        {
            try
            {
                MethodInfo method = typeof(Net).GetMethod(
                    methodName,
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (method == null)
                    return;

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length < 2)
                    return;

                // handler.Target is null for these static handlers, which gives a static delegate.
                Delegate typedHandler = Delegate.CreateDelegate(
                    parameters[1].ParameterType,
                    handler.Target,
                    handler.Method);

                object[] args = parameters.Length >= 3
                    ? new object[] { messageId, typedHandler, false }
                    : new object[] { messageId, typedHandler };

                method.Invoke(null, args);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("Could not register " + methodName + " for kiss msg " + messageId + ": " + ex.Message);
            }
        }
    }

}
