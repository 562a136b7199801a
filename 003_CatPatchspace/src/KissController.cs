/*
 * Unity component that runs the kiss feature each frame while multiplayer networking is up. Awake
 * wires a prompt state and a visual controller into a network controller and publishes it through
 * SetInstance. Update then registers handlers, ticks the network side, refreshes the prompt, reads
 * keys and updates the pose, in that order. When networking stops, registration, prompt and
 * visuals are all reset, so handlers are registered again once it resumes. OnGUI shows the accept
 * or reject prompt while one is pending.
 */
using KrokoshaCasualtiesMP;
using UnityEngine;

namespace CatPatchspace
{
    internal sealed class KissController : MonoBehaviour
    {
        private void Awake()
        {
            CatPatchKeybinds.RegisterDefaultsOnce();
            _promptState = new KissPromptState();
            // _visualController is set by its field initializer, which runs before Awake, so the
            // network controller receives a live instance.
            _networkController = new KissNetworkController(_promptState, _visualController);
            KissNetworkController.SetInstance(_networkController);
        }

        private void Update()
        {
            if (!KrokoshaScavMultiplayer.network_system_is_running)
            {
                _networkController.ResetRegistration();
                _promptState.Clear();
                _visualController.Stop();
                return;
            }

            _networkController.RegisterHandlersOnce();
            _networkController.Tick();
            _promptState.Update();
            HandleInput();
            _visualController.UpdatePose();
        }

        private void LateUpdate()
        {
            // Runs without the networking check made in Update.
            _visualController.UpdateHands();
        }

        private void OnGUI()
        {
            if (!_promptState.HasIncomingPrompt)
            {
                return;
            }

            // The panel is 380 by 62, centered horizontally at 68% of screen height. On a 1920 by
            // 1080 screen it starts at x 770, y 734.4.
            Rect panel = new Rect(Screen.width * 0.5f - 190f, Screen.height * 0.68f, 380f, 62f);
            GUI.Box(panel, "");
            GUI.Label(new Rect(panel.x + 12f, panel.y + 9f, panel.width - 24f, 22f), _promptState.RequesterName + " wants to kiss.");
            GUI.Label(new Rect(panel.x + 12f, panel.y + 32f, panel.width - 24f, 22f), "Press " + CatPatchKeybinds.GetBindName(CatPatchKeybinds.KissAction, KeyCode.None) + " to accept, or " + CatPatchKeybinds.GetBindName(CatPatchKeybinds.HugRejectAction, CatPatchKeybinds.FallbackHugRejectKey) + " to reject.");
        }

        private void HandleInput()
        {
            if (CatPatchConsoleGuard.IsGameInputUiActive())
            {
                return;
            }

            // While a prompt is pending, the kiss key accepts instead of requesting, and accept is
            // tried before reject. The return keeps the same press from also starting a request.
            if (_promptState.HasIncomingPrompt)
            {
                if (CatPatchKeybinds.GetKeyDown(CatPatchKeybinds.KissAction, KeyCode.None))
                {
                    AcceptIncomingKiss();
                }

                if (CatPatchKeybinds.GetKeyDown(CatPatchKeybinds.HugRejectAction, CatPatchKeybinds.FallbackHugRejectKey))
                {
                    RejectIncomingKiss();
                }

                return;
            }

            if (!CatPatchKeybinds.IsBound(CatPatchKeybinds.KissAction))
            {
                return;
            }

            if (!CatPatchKeybinds.GetKeyDown(CatPatchKeybinds.KissAction, KeyCode.None))
            {
                return;
            }

            TrySendKissRequest();
        }

        private void TrySendKissRequest()
        {
            // One-second cooldown on the real-time clock. It is set only once a target is found,
            // so presses with nobody nearby use no cooldown.
            if (Time.realtimeSinceStartupAsDouble < _nextAllowedRequestAt)
            {
                return;
            }

            NetPlayer localPlayer = NetPlayer.LOCAL_PLAYER;
            Body localBody = localPlayer != null ? localPlayer.body : null;
            if (!HugValidation.IsBodyHuggable(localBody))
            {
                return;
            }

            NetPlayer target = _targetFinder.FindNearestHuggableTarget(localPlayer, localBody.transform.position);
            if (target == null)
            {
                return;
            }

            _nextAllowedRequestAt = Time.realtimeSinceStartupAsDouble + 1.0;
            _networkController.SendRequest(target.clientId);
        }

        private void AcceptIncomingKiss()
        {
            if (!_promptState.HasIncomingPrompt)
            {
                return;
            }

            // The requester id is copied before the prompt is cleared, and the reply goes to that
            // id.
            knetid requester = _promptState.RequesterClientId;
            _promptState.Clear();
            _networkController.SendResponse(requester, true);
        }

        private void RejectIncomingKiss()
        {
            if (!_promptState.HasIncomingPrompt)
            {
                return;
            }

            knetid requester = _promptState.RequesterClientId;
            _promptState.Clear();
            _networkController.SendResponse(requester, false);
        }

        private KissNetworkController _networkController;
        private KissPromptState _promptState;

        private readonly HugTargetFinder _targetFinder = new HugTargetFinder();
        private readonly KissVisualController _visualController = new KissVisualController();

        /// <summary>
        /// Starts at 0, so the first request is never held back.
        /// </summary>
        private double _nextAllowedRequestAt;
    }
}
