/*
 * A per-frame MonoBehaviour that drives hugs while multiplayer networking runs. Update registers
 * the network handlers once, ticks the network controller and the prompt state, reads the hug
 * keys, then poses bodies, and LateUpdate adjusts the arms. The prompt state and visual controller
 * are shared with the network controller, so prompts and poses the network sets are the ones read
 * here. Notices are held in static fields, so any code can post one, and OnGUI draws the latest
 * one until it expires.
 */
using KrokoshaCasualtiesMP;
using UnityEngine;

namespace CatPatchspace
{
    /// <summary>
    /// Per-frame driver for hug requests, as KissController is for kisses, and the one place that
    /// shows CatPatch's notices on screen.
    /// </summary>
    internal sealed class HugController : MonoBehaviour
    {
        /// <summary>
        /// How long a notice stays on screen.
        /// </summary>
        private const double MessageSeconds = 4.0;

        /// <summary>
        /// Static, so ShowLocalMessage works without an instance; a new notice overwrites the old
        /// one and restarts its timer.
        /// </summary>
        private static string _message = "";
        private static double _messageUntil;

        private HugNetworkController _networkController;
        private HugPromptState _promptState;
        private readonly HugTargetFinder _targetFinder = new HugTargetFinder();
        private readonly HugVisualController _visualController = new HugVisualController();
        /// <summary>
        /// Real time before which a new request is ignored, giving at most one request per second.
        /// </summary>
        private double _nextAllowedRequestAt;

        /// <summary>
        /// Shows the notice for a few seconds, replacing the one before, and logs it.
        /// </summary>
        public static void ShowLocalMessage(string message)
        {
            if (string.IsNullOrEmpty(message))
                return;

            _message = message;
            _messageUntil = Time.realtimeSinceStartupAsDouble + MessageSeconds;
            Plugin.Logger?.LogInfo(message);
        }

        private void Awake()
        {
            CatPatchKeybinds.RegisterDefaultsOnce();
            _promptState = new HugPromptState();
            _networkController = new HugNetworkController(_promptState, _visualController);
            // Published so other code can reach this network controller.
            HugNetworkController.SetInstance(_networkController);
        }

        private void Update()
        {
            if (!KrokoshaScavMultiplayer.network_system_is_running)
            {
                // Clearing registration lets the handlers register again once the network is back;
                // prompts and poses are dropped at the same time.
                _networkController.ResetRegistration();
                _promptState.Clear();
                _visualController.Stop();
                return;
            }

            _networkController.RegisterHandlersOnce();
            // The network tick and the prompt update run before input, so a key press acts on the
            // latest prompt.
            _networkController.Tick();
            _promptState.Update();
            HandleInput();
            _visualController.UpdatePose();
        }

        private void LateUpdate()
        {
            // LateUpdate runs after the Animator has updated, so arm changes made here are not
            // overwritten this frame.
            _visualController.UpdateArms();
        }

        private void OnGUI()
        {
            if (string.IsNullOrEmpty(_message) || Time.realtimeSinceStartupAsDouble >= _messageUntil)
                return;

            GUIStyle style = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.MiddleCenter, fontSize = 16, wordWrap = true };
            // A 460 × 54 box centred horizontally and placed 12% down the screen.
            GUI.Box(new Rect(Screen.width * 0.5f - 230f, Screen.height * 0.12f, 460f, 54f), _message, style);
        }

        private void HandleInput()
        {
            // Keys are ignored while a game text UI such as the console is taking input.
            if (CatPatchConsoleGuard.IsGameInputUiActive())
                return;

            // While a prompt is open the hug key accepts it instead of asking someone else.
            if (_promptState.HasIncomingPrompt)
            {
                if (CatPatchKeybinds.GetKeyDown(CatPatchKeybinds.HugAction, KeyCode.H))
                    AnswerIncomingHug(true);
                else if (CatPatchKeybinds.GetKeyDown(CatPatchKeybinds.HugRejectAction, CatPatchKeybinds.FallbackHugRejectKey))
                    AnswerIncomingHug(false);
                // Returning here stops the same press from also sending a new request.
                return;
            }

            if (CatPatchKeybinds.GetKeyDown(CatPatchKeybinds.HugAction, KeyCode.H))
                TrySendHugRequest();
        }

        private void TrySendHugRequest()
        {
            if (Time.realtimeSinceStartupAsDouble < _nextAllowedRequestAt)
                return;

            NetPlayer localPlayer = NetPlayer.LOCAL_PLAYER;
            Body localBody = localPlayer != null ? localPlayer.body : null;
            if (!HugValidation.IsBodyHuggable(localBody))
                return;

            NetPlayer target = _targetFinder.FindNearestHuggableTarget(localPlayer, localBody.transform.position);
            if (target == null)
                return;

            // The cooldown starts only once a target is found, so presses with no one nearby do
            // not delay the next try.
            _nextAllowedRequestAt = Time.realtimeSinceStartupAsDouble + 1.0;
            _networkController.SendRequest(target.clientId);
        }

        private void AnswerIncomingHug(bool accepted)
        {
            // The requester is read before the prompt is cleared.
            knetid requester = _promptState.RequesterClientId;
            _promptState.Clear();
            _networkController.SendResponse(requester, accepted);
        }
    }
}
