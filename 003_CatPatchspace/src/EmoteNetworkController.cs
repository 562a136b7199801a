/*
 * Routes emote requests through the host so that every peer plays the same emote. Offline the
 * emote starts locally, and on the host the request is checked and broadcast. On a client the
 * request is sent to the host, which validates the id and the sender's body, plays the emote, and
 * sends every other client a start message naming the emoting client. A client that receives no
 * start message for itself within three seconds reports the host as missing the feature. The
 * static handlers reach the most recently constructed instance, and handler registration is done
 * by reflection and re-checked periodically.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using KrokoshaCasualtiesMP;
using LiteNetLib.Utils;
using UnityEngine;

namespace CatPatchspace
{
    internal sealed class EmoteNetworkController
    {
        /// <summary>
        /// The request carries only an emote id; the start message carries a client id followed by
        /// an emote id.
        /// </summary>
        private const ushort EmoteRequestMsg = 31080;
        private const ushort EmoteStartMsg = 31081;

        private const int MaxEmoteIdLength = 32;
        /// <summary>
        /// How long a client waits for the host to echo its own emote before treating the host as
        /// lacking the feature.
        /// </summary>
        private const double RequestAckTimeoutSeconds = 3.0;

        // KrokoshaCasualtiesMP stores net handlers in static dictionaries. Because CatPatch
        // can load after other plugins, a static flag alone is not enough if another mod
        // refreshed the dictionaries after our initial registration. Keep a cheap reflection
        // check and re-register only if our two message IDs disappeared.
        private const double RegistrationVerifyIntervalSeconds = 2.0;

        /// <summary>
        /// Set by each constructor; the static network callbacks forward to it and do nothing while
        /// it is null.
        /// </summary>
        private static EmoteNetworkController _instance;
        private static bool _handlersRegistered;
        private static double _nextRegistrationVerifyAt;

        private readonly EmoteVisualController _visualController;
        private PendingClientEmoteRequest _pendingClientRequest;

        public EmoteNetworkController(EmoteVisualController visualController)
        {
            _visualController = visualController;
            _instance = this;
        }

        /// <summary>
        /// The first call registers at once. Later calls return immediately until two seconds have
        /// passed, then ask NetworkHandlersStillRegistered and register again only if either
        /// message id is missing from the handler tables.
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

            _handlersRegistered = true;
            _nextRegistrationVerifyAt = Time.realtimeSinceStartupAsDouble + RegistrationVerifyIntervalSeconds;

            // Both spellings of each registration method are tried; RegisterNetReceiver skips a
            // name that Net lacks without a warning.
            RegisterNetReceiver("RegisterServerReciever", EmoteRequestMsg, OnServerEmoteRequestReceived);
            RegisterNetReceiver("RegisterServerReceiver", EmoteRequestMsg, OnServerEmoteRequestReceived);
            RegisterNetReceiver("RegisterClientReciever", EmoteStartMsg, OnClientEmoteStartReceived);
            RegisterNetReceiver("RegisterClientReceiver", EmoteStartMsg, OnClientEmoteStartReceived);
        }

        /// <summary>
        /// Makes the next RegisterHandlersOnce register without waiting, drops any pending request
        /// and resets the host compatibility state.
        /// </summary>
        public void ResetRegistration()
        {
            _handlersRegistered = false;
            _nextRegistrationVerifyAt = 0d;
            _pendingClientRequest = null;
            CatPatchHostCompatibility.Reset();
        }

        public void Tick()
        {
            CleanupPendingClientRequest();
        }

        public void SendOrStartEmote(string emoteId)
        {
            EmoteDefinition emote;
            if (!EmoteCatalog.TryGet(emoteId, out emote))
                return;

            NetPlayer local = NetPlayer.LOCAL_PLAYER;
            if (local == null)
                return;

            // Offline play skips every check except the catalog lookup, while the host's own
            // request goes through the same validation a remote request gets.
            if (!KrokoshaScavMultiplayer.network_system_is_running)
            {
                ReceiveStartLocal(local.clientId, emote.Id);
                return;
            }

            if (KrokoshaScavMultiplayer.is_server)
            {
                HandleServerEmoteRequest(local.clientId, emote.Id);
                return;
            }

            // Stops here when host compatibility reports the host lacks emotes, so no request is
            // sent.
            if (!CatPatchHostCompatibility.CanSendHostFeature("Emotes"))
                return;

            // The host drops a request its body checks refuse without a reply, so one that the
            // local body already fails is not sent, or its silence would mark the host missing.
            Body localBody;
            if (!TryGetBody(local.clientId, out localBody) || !CanStartEmote(localBody))
                return;

            // Only one request is tracked; a new send replaces the previous one and restarts the
            // three-second timer.
            _pendingClientRequest = new PendingClientEmoteRequest
            {
                EmoteId = emote.Id,
                ExpiresAt = Time.realtimeSinceStartupAsDouble + RequestAckTimeoutSeconds
            };

            NetDataWriter writer = Net.CreateWriter(EmoteRequestMsg);
            // The payload is only the id string; the host takes the emoting client from the sender
            // id, so a client can request emotes only for itself.
            writer.Put(emote.Id ?? "", true);
            LiteNetLib.DeliveryMethod deliveryMethod = DS.RELIABLE;
            Net.Client_Send(ref deliveryMethod, ref writer);
        }

        private static void OnServerEmoteRequestReceived(knetid senderClientId, ref NetDataReader reader)
        {
            if (_instance == null)
                return;

            string emoteId;
            reader.Get(out emoteId, true);
            _instance.HandleServerEmoteRequest(senderClientId, emoteId);
        }

        private static void OnClientEmoteStartReceived(knetid senderClientId, ref NetDataReader reader)
        {
            if (_instance == null)
                return;

            knetid emoteClientId;
            // Fields are read in the order BroadcastEmoteStart writes them: client id, then emote
            // id.
            reader.Get(out emoteClientId);
            string emoteId;
            reader.Get(out emoteId, true);
            _instance.ReceiveStartLocal(emoteClientId, emoteId);
        }

        private void HandleServerEmoteRequest(knetid senderClientId, string emoteId)
        {
            // Normalized first: " Sit " becomes "sit" and passes, while "sit!" or an id longer
            // than 32 characters is dropped without a reply.
            emoteId = NormalizeEmoteId(emoteId);
            if (!IsValidEmoteId(emoteId))
                return;

            EmoteDefinition emote;
            if (!EmoteCatalog.TryGet(emoteId, out emote))
                return;

            Body body;
            // Checked against the sender's body on the host; a refusal sends nothing back.
            if (!TryGetBody(senderClientId, out body) || !CanStartEmote(body))
                return;

            BroadcastEmoteStart(senderClientId, emote.Id);
        }

        private void BroadcastEmoteStart(knetid emoteClientId, string emoteId)
        {
            // The host plays the emote itself before sending, so it is seen on the host even when
            // no other client is connected or the client list cannot be read.
            ReceiveStartLocal(emoteClientId, emoteId);

            IReadOnlyList<knetid> clientIds = GetClientIdsExceptHost();
            if (clientIds == null || clientIds.Count == 0)
                return;

            NetDataWriter writer = Net.CreateWriter(EmoteStartMsg);
            writer.Put((ushort)emoteClientId);
            writer.Put(emoteId ?? "", true);
            LiteNetLib.DeliveryMethod deliveryMethod = DS.RELIABLE;
            IEnumerable<knetid> recipients = clientIds;
            Net.Server_SendToClients(ref deliveryMethod, ref writer, ref recipients);
        }

        private void ReceiveStartLocal(knetid emoteClientId, string emoteId)
        {
            // A start message for the local player is the reply to this client's own request: the
            // pending request is cleared and the host is marked as responding. On the host this
            // also runs for its own emotes.
            if (NetPlayer.LOCAL_PLAYER != null && (ushort)emoteClientId == (ushort)NetPlayer.LOCAL_PLAYER.clientId)
            {
                _pendingClientRequest = null;
                CatPatchHostCompatibility.MarkHostResponded();
            }

            EmoteDefinition emote;
            // An id unknown to this peer's catalog plays nothing, but the acknowledgement above
            // has already been taken.
            if (!EmoteCatalog.TryGet(emoteId, out emote))
                return;

            _visualController.Start(emoteClientId, emote);
        }

        /// <summary>
        /// Called each frame through Tick; once three seconds pass with no start message for the
        /// local player, the request is dropped and the host is marked as missing emotes.
        /// </summary>
        private void CleanupPendingClientRequest()
        {
            if (_pendingClientRequest == null)
                return;

            if (Time.realtimeSinceStartupAsDouble < _pendingClientRequest.ExpiresAt)
                return;

            _pendingClientRequest = null;
            CatPatchHostCompatibility.MarkHostMissing("Emotes");
        }

        /// <summary>
        /// The body must be alive, conscious, awake, standing, off any climbable, with no attack
        /// cooldown left; the same test runs on the client before sending and on the host before
        /// broadcasting.
        /// </summary>
        private static bool CanStartEmote(Body body)
        {
            return body != null
                && body.alive
                && body.conscious
                && !body.sleeping
                && body.standing
                && body.currentClimbable == null
                && body.attackCooldown <= 0f;
        }

        private static bool TryGetBody(knetid clientId, out Body body)
        {
            body = null;
            NetPlayer netPlayer;
            if (!NetPlayer.TryGetNetPlayerAndBodyFromClientId(clientId, out netPlayer, out body))
                return false;

            return body != null;
        }

        private static string NormalizeEmoteId(string emoteId)
        {
            return (emoteId ?? "").Trim().ToLowerInvariant();
        }

        private static bool IsValidEmoteId(string emoteId)
        {
            // Accepts 1 to 32 characters, each a lowercase letter, digit, underscore or hyphen,
            // after NormalizeEmoteId has lowercased the id.
            if (string.IsNullOrWhiteSpace(emoteId) || emoteId.Length > MaxEmoteIdLength)
                return false;

            for (int i = 0; i < emoteId.Length; i++)
            {
                char c = emoteId[i];
                bool isLowerAlpha = c >= 'a' && c <= 'z';
                bool isNumber = c >= '0' && c <= '9';
                bool isSafePunctuation = c == '_' || c == '-';
                if (!isLowerAlpha && !isNumber && !isSafePunctuation)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// If the host's client list cannot be read, the empty list makes BroadcastEmoteStart skip
        /// sending.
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

        private static bool NetworkHandlersStillRegistered()
        {
            return HandlerDictionaryContains("SERVER_MESSAGE_HANDLERS", EmoteRequestMsg)
                && HandlerDictionaryContains("CLIENT_MESSAGE_HANDLERS", EmoteStartMsg);
        }

        /// <summary>
        /// Reads a static handler table on Net by name; a missing field, a different type or any
        /// exception counts as not registered, which leads to re-registration.
        /// </summary>
        private static bool HandlerDictionaryContains(string fieldName, ushort messageId)
        {
            try
            {
                FieldInfo field = typeof(Net).GetField(fieldName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null)
                    return false;

                object value = field.GetValue(null);
                Dictionary<ushort, KrokoshaScavMultiplayer.KrokoshaHandleNamedMessageDelegate> dictionary =
                    value as Dictionary<ushort, KrokoshaScavMultiplayer.KrokoshaHandleNamedMessageDelegate>;
                return dictionary != null && dictionary.ContainsKey(messageId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looks up a static method on Net by name and converts the handler into the delegate type
        /// of its second parameter, since that type may differ from the one given here. When the
        /// method has a third parameter, false is passed for it. Failures are logged as warnings
        /// and do not stop the other registrations.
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

                Delegate typedHandler = Delegate.CreateDelegate(parameters[1].ParameterType, handler.Target, handler.Method);
                object[] args = parameters.Length >= 3
                    ? new object[] { messageId, typedHandler, false }
                    : new object[] { messageId, typedHandler };
                method.Invoke(null, args);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("Could not register " + methodName + " for emote msg " + messageId + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Tracks the single outstanding client request until the host's start message arrives or
        /// it expires.
        /// </summary>
        private sealed class PendingClientEmoteRequest
        {
            public string EmoteId;
            public double ExpiresAt;
        }
    }
}
