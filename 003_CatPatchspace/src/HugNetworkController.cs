/*
 * Runs a hug handshake over the game's named network messages. A client's SendRequest reaches the
 * server as message 31060. The server checks that both players are within 5 units, stores a
 * pending request keyed by target and prompts the target with 31061. The target acknowledges with
 * 31065 and later answers with 31062. On acceptance the server checks distance again, applies the
 * mood reward and broadcasts start message 31063, and alerts travel as 31064. Static receivers
 * forward to the instance given to SetInstance, and Tick must be called regularly because all
 * timeouts are applied only there or at the start of server handling.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using LiteNetLib;
using LiteNetLib.Utils;
using KrokoshaCasualtiesMP;

namespace CatPatchspace
{
    internal sealed class HugNetworkController
    {
        /// <summary>
        /// How long RegisterHandlersOnce waits between checks that its handlers are still present
        /// in the Net handler dictionaries.
        /// </summary>
        private const double RegistrationVerifyIntervalSeconds = 2.0;
        /// <summary>
        /// Text sent back to any client that still uses the older request message 30990.
        /// </summary>
        private const string LegacyUpdateMessage = "This server uses a newer CatPatch version. Please update CatPatch to use hugs here.";

        /// <summary>
        /// Every static receiver forwards to this instance; while it is null, incoming hug messages
        /// are dropped, and the client-side ones log a warning.
        /// </summary>
        private static HugNetworkController _instance;
        /// <summary>
        /// Registration state is static, so it is shared by all instances and survives replacing
        /// the instance through SetInstance.
        /// </summary>
        private static bool _handlersRegistered;
        private static double _nextRegistrationVerifyAt;

        private readonly HugPromptState _promptState;
        private readonly HugVisualController _visualController;
        private readonly HugPositiveEffects _positiveEffects = new HugPositiveEffects();
        private readonly TalkerCatPatch _talkerCatPatch = new TalkerCatPatch();
        /// <summary>
        /// Server side: at most one pending request per target, so a second request to the same
        /// target overwrites the first without telling the earlier requester.
        /// </summary>
        private readonly Dictionary<knetid, PendingServerRequest> _pendingRequestsByTarget = new Dictionary<knetid, PendingServerRequest>();
        /// <summary>
        /// Client side: the request this machine sent. It is cleared by any alert or hug start, and
        /// if it is still set 3 seconds after sending, CleanupPendingClientRequest reports the host
        /// as lacking hugs.
        /// </summary>
        private PendingClientRequest _pendingClientRequest;

        /// <summary>
        /// Server record of one request: ExpiresAt allows 10 seconds for an answer, while
        /// PromptAckExpiresAt allows only 2.5 seconds for the target's client to confirm that it
        /// got the prompt.
        /// </summary>
        private sealed class PendingServerRequest
        {
            public knetid RequesterClientId;
            public knetid TargetClientId;
            public string RequesterName;
            public string TargetName;
            public double ExpiresAt;
            public double PromptAckExpiresAt;
            public bool PromptAcknowledged;
        }

        private sealed class PendingClientRequest
        {
            public knetid TargetClientId;
            public string TargetName;
            public double ExpiresAt;
        }

        public HugNetworkController(HugPromptState promptState, HugVisualController visualController)
        {
            _promptState = promptState;
            _visualController = visualController;
        }

        public static void SetInstance(HugNetworkController instance)
        {
            _instance = instance;
        }

        /// <summary>
        /// Forces the next RegisterHandlersOnce call to register everything again, drops any
        /// outgoing request and resets host compatibility tracking.
        /// </summary>
        public void ResetRegistration()
        {
            _handlersRegistered = false;
            _nextRegistrationVerifyAt = 0.0;
            ClearPendingClientRequest();
            CatPatchHostCompatibility.Reset();
        }

        /// <summary>
        /// The first call registers all receivers. Later calls return at once until 2 seconds have
        /// passed, then check the handler dictionaries and register everything again only if one of
        /// the six hug IDs is gone. Each ID is tried under both spellings of the registration
        /// method, and RegisterNetReceiver quietly skips a name that Net lacks.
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

            // The flag and the next check time are set before registering, so a failed
            // registration is retried only at the next periodic check and not on every call.
            _handlersRegistered = true;
            _nextRegistrationVerifyAt = Time.realtimeSinceStartupAsDouble + RegistrationVerifyIntervalSeconds;

            RegisterNetReceiver("RegisterServerReciever", 31060, OnServerRequestReceived);
            RegisterNetReceiver("RegisterServerReceiver", 31060, OnServerRequestReceived);

            RegisterNetReceiver("RegisterServerReciever", 31062, OnServerResponseReceived);
            RegisterNetReceiver("RegisterServerReceiver", 31062, OnServerResponseReceived);

            RegisterNetReceiver("RegisterServerReciever", 31065, OnServerPromptAckReceived);
            RegisterNetReceiver("RegisterServerReceiver", 31065, OnServerPromptAckReceived);

            TryRegisterLegacyWarningHandler();

            RegisterNetReceiver("RegisterClientReciever", 31061, OnClientPromptReceived);
            RegisterNetReceiver("RegisterClientReceiver", 31061, OnClientPromptReceived);

            RegisterNetReceiver("RegisterClientReciever", 31063, OnClientStartReceived);
            RegisterNetReceiver("RegisterClientReceiver", 31063, OnClientStartReceived);

            RegisterNetReceiver("RegisterClientReciever", 31064, OnClientAlertReceived);
            RegisterNetReceiver("RegisterClientReceiver", 31064, OnClientAlertReceived);
        }

        /// <summary>
        /// True only when all six hug IDs are found. A field that cannot be read counts as missing,
        /// which makes the next check register everything again.
        /// </summary>
        private static bool NetworkHandlersStillRegistered()
        {
            return HandlerDictionaryContains("SERVER_MESSAGE_HANDLERS", 31060)
                && HandlerDictionaryContains("SERVER_MESSAGE_HANDLERS", 31062)
                && HandlerDictionaryContains("SERVER_MESSAGE_HANDLERS", 31065)
                && HandlerDictionaryContains("CLIENT_MESSAGE_HANDLERS", 31061)
                && HandlerDictionaryContains("CLIENT_MESSAGE_HANDLERS", 31063)
                && HandlerDictionaryContains("CLIENT_MESSAGE_HANDLERS", 31064);
        }

        /// <summary>
        /// Reads a static handler dictionary on Net by reflection. A missing field, a value of
        /// another type or any exception gives false.
        /// </summary>
        private static bool HandlerDictionaryContains(string fieldName, ushort messageId)
        {
            try
            {
                FieldInfo field = typeof(Net).GetField(fieldName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null)
                    return false;

                object value = field.GetValue(null);
                Dictionary<ushort, KrokoshaScavMultiplayer.KrokoshaHandleNamedMessageDelegate> handlers = value as Dictionary<ushort, KrokoshaScavMultiplayer.KrokoshaHandleNamedMessageDelegate>;
                return handlers != null && handlers.ContainsKey(messageId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// When this machine is the server, the request is handled in place with the local player
        /// as requester. Otherwise it is sent only if host compatibility allows "Hugs", and a
        /// 3-second client record is kept so that a silent host can be detected.
        /// </summary>
        public void SendRequest(knetid targetClientId)
        {
            NetPlayer localPlayer = NetPlayer.LOCAL_PLAYER;
            if (localPlayer == null)
                return;

            if (KrokoshaScavMultiplayer.is_server)
            {
                HandleServerRequest(localPlayer.clientId, targetClientId);
                return;
            }

            if (!CatPatchHostCompatibility.CanSendHostFeature("Hugs"))
                return;

            NetPlayer target = NetPlayer.GetNetPlayerFromClientId(targetClientId);
            _pendingClientRequest = new PendingClientRequest
            {
                TargetClientId = targetClientId,
                TargetName = SafePlayerName(target),
                ExpiresAt = Time.realtimeSinceStartupAsDouble + 3.0
            };

            NetDataWriter writer = Net.CreateWriter(31060);
            // The target id is written as a ushort, and the server reads it back into a knetid in
            // OnServerRequestReceived.
            writer.Put((ushort)targetClientId);

            DeliveryMethod deliveryMethod = DeliveryMethod.ReliableOrdered;
            Net.Client_Send(ref deliveryMethod, ref writer);
        }

        /// <summary>
        /// Sends the local player's accept or reject for a prompt from requesterClientId. The
        /// server handles its own answer directly, with the local player as target.
        /// </summary>
        public void SendResponse(knetid requesterClientId, bool accepted)
        {
            NetPlayer localPlayer = NetPlayer.LOCAL_PLAYER;
            if (localPlayer == null)
                return;

            if (KrokoshaScavMultiplayer.is_server)
            {
                HandleServerResponse(localPlayer.clientId, requesterClientId, accepted);
                return;
            }

            if (!CatPatchHostCompatibility.CanSendHostFeature("Hugs"))
                return;

            NetDataWriter writer = Net.CreateWriter(31062);
            writer.Put((ushort)requesterClientId);
            writer.Put(accepted);

            DeliveryMethod deliveryMethod = DeliveryMethod.ReliableOrdered;
            Net.Client_Send(ref deliveryMethod, ref writer);
        }

        /// <summary>
        /// Calls a registration method on Net found by name. It builds a delegate of the exact type
        /// that method's second parameter declares from the handler's method, and adds false as a
        /// third argument when the method takes three or more parameters. A missing method or one
        /// with fewer than two parameters is skipped silently, and exceptions are only logged.
        /// </summary>
        private static void RegisterNetReceiver(string methodName, ushort messageId, KrokoshaScavMultiplayer.KrokoshaHandleNamedMessageDelegate handler)
        {
            try
            {
                MethodInfo method = typeof(Net).GetMethod(methodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (method == null)
                    return;

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length < 2)
                    return;

                // The handler's method is rebound rather than passed as is, because the
                // parameter's delegate type may differ from KrokoshaHandleNamedMessageDelegate
                // even when the signatures match.
                System.Delegate typedDelegate = System.Delegate.CreateDelegate(parameters[1].ParameterType, handler.Target, handler.Method);

                object[] args = parameters.Length >= 3
                    ? new object[] { messageId, typedDelegate, false }
                    : new object[] { messageId, typedDelegate };

                method.Invoke(null, args);
            }
            catch (System.Exception e)
            {
                Plugin.Logger.LogWarning("Could not register " + methodName + " for msg " + messageId + ": " + e.Message);
            }
        }
        /// <summary>
        /// If any handler already owns ID 30990, it is left in place and nothing is registered for
        /// it.
        /// </summary>
        private static void TryRegisterLegacyWarningHandler()
        {
            // ID 30990 was the old hug request; answering it lets older clients see an update hint.
            if (HandlerDictionaryContains("SERVER_MESSAGE_HANDLERS", 30990))
                return;

            RegisterNetReceiver("RegisterServerReciever", 30990, OnServerLegacyHugRequestReceived);
            RegisterNetReceiver("RegisterServerReceiver", 30990, OnServerLegacyHugRequestReceived);
        }


        /// <summary>
        /// The sender is taken as the requester, and the message carries only the target id.
        /// </summary>
        private static void OnServerRequestReceived(knetid senderClientId, ref NetDataReader reader)
        {
            reader.Get(out knetid targetClientId);
            if (_instance != null)
                _instance.HandleServerRequest(senderClientId, targetClientId);
        }

        private static void OnServerLegacyHugRequestReceived(knetid senderClientId, ref NetDataReader reader)
        {
            if (_instance != null)
                _instance.SendLegacyUpdateAlertToClient(senderClientId);
        }

        private static void OnServerResponseReceived(knetid senderClientId, ref NetDataReader reader)
        {
            reader.Get(out knetid requesterClientId);
            reader.Get(out bool accepted);

            if (_instance != null)
                _instance.HandleServerResponse(senderClientId, requesterClientId, accepted);
        }

        private static void OnServerPromptAckReceived(knetid senderClientId, ref NetDataReader reader)
        {
            reader.Get(out knetid requesterClientId);
            if (_instance != null)
                _instance.HandleServerPromptAck(senderClientId, requesterClientId);
        }

        /// <summary>
        /// Reads the requester id and then the name, which is the order SendPromptToClient writes
        /// them. A malformed message is logged and goes no further.
        /// </summary>
        private static void OnClientPromptReceived(knetid senderClientId, ref NetDataReader reader)
        {
            try
            {
                reader.Get(out knetid requesterClientId);
                reader.Get(out string requesterName, true);



                if (_instance != null)
                    _instance.ReceivePromptLocal(requesterClientId, requesterName);
                else
                    Plugin.Logger.LogWarning("Received hug prompt, but HugNetworkController instance is null.");
            }
            catch (System.Exception e)
            {
                Plugin.Logger.LogError("OnClientPromptReceived failed: " + e);
            }
        }

        /// <summary>
        /// Fields are read in the order SendStartToAllClients writes them: the two participants,
        /// the duration, then the line to speak.
        /// </summary>
        private static void OnClientStartReceived(knetid senderClientId, ref NetDataReader reader)
        {
            try
            {
                reader.Get(out knetid clientA);
                reader.Get(out knetid clientB);
                reader.Get(out float duration);
                reader.Get(out string hugLine, true);



                if (_instance != null)
                    _instance.ReceiveStartLocal(clientA, clientB, duration, hugLine);
                else
                    Plugin.Logger.LogWarning("Received hug start, but HugNetworkController instance is null.");
            }
            catch (System.Exception e)
            {
                Plugin.Logger.LogError("OnClientStartReceived failed: " + e);
            }
        }

        /// <summary>
        /// Any alert counts as a server reply, so the outgoing request is cleared. This keeps the
        /// 3-second timeout from wrongly reporting the host as missing after a rejection or a
        /// distance failure.
        /// </summary>
        private static void OnClientAlertReceived(knetid senderClientId, ref NetDataReader reader)
        {
            try
            {
                reader.Get(out string message, true);
                if (_instance != null)
                    _instance.ClearPendingClientRequest();
                HugController.ShowLocalMessage(message);
            }
            catch (System.Exception e)
            {
                Plugin.Logger.LogError("OnClientAlertReceived failed: " + e);
            }
        }

        /// <summary>
        /// Runs on the server for remote requests and for the server's own. It clears the server
        /// player's outgoing record, since the request has now been handled, and it refuses with an
        /// alert unless both players pass the 5-unit check.
        /// </summary>
        private void HandleServerRequest(knetid requesterClientId, knetid targetClientId)
        {
            CleanupExpiredServerRequests();
            ClearPendingClientRequest();

            if (!HugValidation.CanStartHugWithinDistance(requesterClientId, targetClientId, 5f, out NetPlayer requester, out Body requesterBody, out NetPlayer target, out Body targetBody))
            {
                SendAlertToClient(requesterClientId, "Cannot hug that player right now. Move closer and try again.");
                return;
            }

            // The stored name falls back to "Player <id>" for blank names. The prompt below passes
            // the raw name, and HugPromptState.Set applies its own fallback on the receiving side.
            _pendingRequestsByTarget[targetClientId] = new PendingServerRequest
            {
                RequesterClientId = requesterClientId,
                TargetClientId = targetClientId,
                RequesterName = string.IsNullOrWhiteSpace(requester.playername) ? "Player " + requesterClientId : requester.playername,
                TargetName = SafePlayerName(target),
                ExpiresAt = Time.realtimeSinceStartupAsDouble + 10.0,
                PromptAckExpiresAt = Time.realtimeSinceStartupAsDouble + 2.5
            };

            SendPromptToClient(targetClientId, requesterClientId, requester.playername);
        }

        /// <summary>
        /// targetClientId is the player who answered. With no pending entry for them, they are told
        /// it expired, and an answer naming a different requester is ignored while the entry is
        /// kept.
        /// </summary>
        private void HandleServerResponse(knetid targetClientId, knetid requesterClientId, bool accepted)
        {
            CleanupExpiredServerRequests();
            ClearPendingClientRequest();

            if (!_pendingRequestsByTarget.TryGetValue(targetClientId, out PendingServerRequest pending))
            {
                SendAlertToClient(targetClientId, "That hug request expired.");
                return;
            }

            if ((ushort)pending.RequesterClientId != (ushort)requesterClientId)
                return;

            // The entry is removed before acting on it, so a repeated answer finds nothing and
            // gets the expired alert.
            _pendingRequestsByTarget.Remove(targetClientId);

            if (!accepted)
            {
                NetPlayer target = NetPlayer.GetNetPlayerFromClientId(targetClientId);
                SendAlertToClient(requesterClientId, SafePlayerName(target) + " rejected your hug.");
                return;
            }

            StartHugOnServer(requesterClientId, targetClientId);
        }

        /// <summary>
        /// Distance is checked again because the players may have moved while the prompt was open;
        /// a failure alerts both of them. The reward and the line are chosen here, and only the
        /// server does this.
        /// </summary>
        private void StartHugOnServer(knetid clientA, knetid clientB)
        {
            if (!HugValidation.CanStartHugWithinDistance(clientA, clientB, 5f, out NetPlayer playerA, out Body bodyA, out NetPlayer playerB, out Body bodyB))
            {
                SendAlertToClient(clientA, "Cannot start hug. You are too far apart.");
                SendAlertToClient(clientB, "Cannot start hug. You are too far apart.");
                return;
            }

            _positiveEffects.TryApplyHugMoodReward(clientA, bodyA, clientB, bodyB);
            string hugLine = _talkerCatPatch.ChooseHugAcceptedLine(bodyA, bodyB);

            SendStartToAllClients(clientA, clientB, 3f, hugLine);
        }

        /// <summary>
        /// When the target is the server's own player, the prompt is shown in place and
        /// acknowledged directly, because SendPromptAck sends nothing on the server.
        /// </summary>
        private void SendPromptToClient(knetid destinationClientId, knetid requesterClientId, string requesterName)
        {
            if (IsLocalClient(destinationClientId))
            {
                ReceivePromptLocal(requesterClientId, requesterName);
                HandleServerPromptAck(destinationClientId, requesterClientId);
                return;
            }

            NetDataWriter writer = Net.CreateWriter(31061);
            writer.Put((ushort)requesterClientId);
            writer.Put(requesterName ?? "", true);

            DeliveryMethod deliveryMethod = DeliveryMethod.ReliableOrdered;
            IEnumerable<knetid> destinations = new List<knetid> { destinationClientId };
            Net.Server_SendToClients(ref deliveryMethod, ref writer, ref destinations);
        }

        /// <summary>
        /// The hug starts on the server's own machine first, then on every other client. When no
        /// other clients exist, the early return comes after the local start, so a hug on the
        /// server still plays.
        /// </summary>
        private void SendStartToAllClients(knetid clientA, knetid clientB, float duration, string hugLine)
        {
            ReceiveStartLocal(clientA, clientB, duration, hugLine);

            NetDataWriter writer = Net.CreateWriter(31063);
            writer.Put((ushort)clientA);
            writer.Put((ushort)clientB);
            writer.Put(duration);
            writer.Put(hugLine ?? "", true);

            IReadOnlyList<knetid> destinationClientIds = GetClientIdsExceptHost();
            if (destinationClientIds == null || destinationClientIds.Count == 0)
                return;

            DeliveryMethod deliveryMethod = DeliveryMethod.ReliableOrdered;
            IEnumerable<knetid> destinations = destinationClientIds;
            Net.Server_SendToClients(ref deliveryMethod, ref writer, ref destinations);
        }

        /// <summary>
        /// Blank messages are dropped. A message for the server's own player is shown in place
        /// instead of being sent.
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

            NetDataWriter writer = Net.CreateWriter(31064);
            writer.Put(message, true);

            DeliveryMethod deliveryMethod = DeliveryMethod.ReliableOrdered;
            IEnumerable<knetid> destinations = new List<knetid> { destinationClientId };
            Net.Server_SendToClients(ref deliveryMethod, ref writer, ref destinations);
        }

        /// <summary>
        /// The reply goes out as message 30994, not 31064, with the fixed update text.
        /// </summary>
        private void SendLegacyUpdateAlertToClient(knetid destinationClientId)
        {
            if (IsLocalClient(destinationClientId))
            {
                HugController.ShowLocalMessage(LegacyUpdateMessage);
                return;
            }

            NetDataWriter writer = Net.CreateWriter(30994);
            writer.Put(LegacyUpdateMessage, true);

            DeliveryMethod deliveryMethod = DeliveryMethod.ReliableOrdered;
            IEnumerable<knetid> destinations = new List<knetid> { destinationClientId };
            Net.Server_SendToClients(ref deliveryMethod, ref writer, ref destinations);
        }

        /// <summary>
        /// Receiving a prompt marks the host as responsive and stores it for 10 seconds. The
        /// acknowledgement goes out before the message is shown.
        /// </summary>
        private void ReceivePromptLocal(knetid requesterClientId, string requesterName)
        {
            CatPatchHostCompatibility.MarkHostResponded();
            _promptState.Set(requesterClientId, requesterName);
            SendPromptAck(requesterClientId);
            // The stored name is used rather than the parameter, so a blank sender name reads as
            // "Player <id>". Key names come from the bindings, falling back to H for accept.
            HugController.ShowLocalMessage(_promptState.RequesterName + " wants to hug. Press " + CatPatchKeybinds.GetBindName(CatPatchKeybinds.HugAction, KeyCode.H) + " to accept or " + CatPatchKeybinds.GetBindName(CatPatchKeybinds.HugRejectAction, CatPatchKeybinds.FallbackHugRejectKey) + " to reject.");
        }

        /// <summary>
        /// Runs on every machine that gets a start. Only the two participants clear their prompt
        /// and outgoing request; everyone plays the visuals, and the line is played for clientA.
        /// </summary>
        private void ReceiveStartLocal(knetid clientA, knetid clientB, float duration, string hugLine)
        {
            CatPatchHostCompatibility.MarkHostResponded();
            if (IsLocalClient(clientA) || IsLocalClient(clientB))
            {
                ClearPendingClientRequest();
                _promptState.Clear();
            }
            _visualController.Start(clientA, clientB, duration);
            _talkerCatPatch.PlayHugAcceptedLine(clientA, hugLine);
        }


        /// <summary>
        /// Must be called every frame or on a regular schedule. Without it, unacknowledged prompts
        /// never time out and a missing host is never detected.
        /// </summary>
        public void Tick()
        {
            CleanupExpiredServerRequests();
            CleanupPendingClientRequest();
        }

        /// <summary>
        /// Only a remote client sends this; the server's own acknowledgement happens in
        /// SendPromptToClient.
        /// </summary>
        private void SendPromptAck(knetid requesterClientId)
        {
            NetPlayer local = NetPlayer.LOCAL_PLAYER;
            if (local == null || KrokoshaScavMultiplayer.is_server)
                return;

            NetDataWriter writer = Net.CreateWriter(31065);
            writer.Put((ushort)requesterClientId);

            DeliveryMethod deliveryMethod = DeliveryMethod.ReliableOrdered;
            Net.Client_Send(ref deliveryMethod, ref writer);
        }

        /// <summary>
        /// Ignores unknown targets, a mismatched requester and repeats, so the "delivered" alert
        /// reaches the requester only once per request.
        /// </summary>
        private void HandleServerPromptAck(knetid targetClientId, knetid requesterClientId)
        {
            if (!_pendingRequestsByTarget.TryGetValue(targetClientId, out PendingServerRequest pending))
                return;

            if ((ushort)pending.RequesterClientId != (ushort)requesterClientId || pending.PromptAcknowledged)
                return;

            pending.PromptAcknowledged = true;
            SendAlertToClient(requesterClientId, "Hug request delivered to " + pending.TargetName + ".");
        }

        private void ClearPendingClientRequest()
        {
            _pendingClientRequest = null;
        }


        /// <summary>
        /// Example: a request sent at t=100 gets neither an alert nor a start by t=103, so the next
        /// Tick clears it and marks "Hugs" as missing on the host.
        /// </summary>
        private void CleanupPendingClientRequest()
        {
            if (_pendingClientRequest == null)
                return;

            if (Time.realtimeSinceStartupAsDouble < _pendingClientRequest.ExpiresAt)
                return;

            _pendingClientRequest = null;

            CatPatchHostCompatibility.MarkHostMissing("Hugs");
        }

        /// <summary>
        /// Ids are compared as ushort, the same width used on the wire.
        /// </summary>
        private static bool IsLocalClient(knetid clientId)
        {
            NetPlayer local = NetPlayer.LOCAL_PLAYER;
            return local != null && (ushort)local.clientId == (ushort)clientId;
        }

        /// <summary>
        /// Any exception while reading the list gives an empty list, which SendStartToAllClients
        /// treats as having no one to send to.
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

        private static string SafePlayerName(NetPlayer player)
        {
            if (player == null || string.IsNullOrWhiteSpace(player.playername))
                return "Player";
            return player.playername;
        }

        /// <summary>
        /// Example: a request stored at t=50 and acknowledged at t=51 lasts until t=60. Without an
        /// acknowledgement, the first cleanup at or after t=52.5 alerts the requester and drops it
        /// early. Expired keys are gathered first and removed after the loop, because removing from
        /// a dictionary while enumerating it throws.
        /// </summary>
        private void CleanupExpiredServerRequests()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            List<knetid> expired = null;
            foreach (KeyValuePair<knetid, PendingServerRequest> pair in _pendingRequestsByTarget)
            {
                PendingServerRequest pending = pair.Value;
                if (pending == null)
                {
                    (expired ?? (expired = new List<knetid>())).Add(pair.Key);
                    continue;
                }

                if (!pending.PromptAcknowledged && now >= pending.PromptAckExpiresAt)
                {
                    SendAlertToClient(pending.RequesterClientId, "No hug response from " + pending.TargetName + ". Encourage them to get Catpatch :)");
                    (expired ?? (expired = new List<knetid>())).Add(pair.Key);
                    continue;
                }

                if (now >= pending.ExpiresAt)
                    (expired ?? (expired = new List<knetid>())).Add(pair.Key);
            }

            if (expired == null)
                return;
            for (int i = 0; i < expired.Count; i++)
                _pendingRequestsByTarget.Remove(expired[i]);
        }
    }
}
