/*
 * Drives the emote wheel for the local player. Pressing the bound key opens a ring of emote slots
 * around the cursor position at press time, and releasing it over a slot asks the network
 * controller to play that emote. Each frame it first lets the network controller expire stale
 * requests and re-check its handlers, then reads input. Late in the frame it advances the emote
 * visuals, and it stops them all when destroyed. One geometry function places slots for both
 * drawing and hit testing, so the highlighted slot is the one a release selects.
 */
using KrokoshaCasualtiesMP;
using System;
using UnityEngine;

namespace CatPatchspace
{
    internal sealed class EmoteController : MonoBehaviour
    {
        private const float WheelRadius = 86f;
        private const float SlotWidth = 84f;
        private const float SlotHeight = 38f;

        private readonly EmoteVisualController _visualController = new EmoteVisualController();
        private EmoteNetworkController _networkController;
        private bool _wheelOpen;
        private Vector2 _wheelAnchorScreen;

        private void Awake()
        {
            // The network controller shares this visual controller, so emotes started locally and
            // from the network are animated by the same object.
            _networkController = new EmoteNetworkController(_visualController);
            _networkController.RegisterHandlersOnce();
        }

        private void Update()
        {
            _networkController.Tick();
            // Called every frame but throttled inside, so after the first registration the handler
            // tables are checked at most every two seconds.
            _networkController.RegisterHandlersOnce();
            HandleInput();
        }

        private void LateUpdate()
        {
            _visualController.LateTick();
        }

        private void OnDestroy()
        {
            _visualController.StopAll();
        }

        private void OnGUI()
        {
            if (_wheelOpen)
                DrawWheel();
        }

        private void HandleInput()
        {
            // While a console or text UI has focus, the wheel closes and the key is ignored.
            if (CatPatchConsoleGuard.IsGameInputUiActive())
            {
                CancelWheel();
                return;
            }

            KeyCode key = CatPatchKeybinds.GetKeyCode(CatPatchKeybinds.EmoteWheelAction, KeyCode.None);
            if (key == KeyCode.None)
            {
                CancelWheel();
                return;
            }

            // Pressing the key opens the wheel and fixes its centre at the cursor's screen
            // position for as long as it stays open.
            if (Input.GetKeyDown(key))
            {
                _wheelOpen = true;
                _wheelAnchorScreen = Input.mousePosition;
                return;
            }

            if (!_wheelOpen)
                return;

            if (!Input.GetKeyUp(key))
                return;

            EmoteDefinition hovered;
            // Releasing outside every slot selects nothing but still closes the wheel.
            if (TryGetHoveredEmote(out hovered))
                _networkController.SendOrStartEmote(hovered.Id);

            CancelWheel();
        }

        private void CancelWheel()
        {
            _wheelOpen = false;
        }

        private void DrawWheel()
        {
            EmoteDefinition[] emotes = EmoteCatalog.All;
            if (emotes == null || emotes.Length == 0)
                return;

            Vector2 center = ToGuiPoint(_wheelAnchorScreen);
            EmoteDefinition hovered;
            TryGetHoveredEmote(out hovered);

            // The title box is as wide as a slot and centred on the anchor, in the middle of the
            // ring.
            GUI.Box(new Rect(center.x - 42f, center.y - 17f, SlotWidth, 34f), "Emotes");
            for (int i = 0; i < emotes.Length; i++)
            {
                Rect rect = GetEmoteRect(center, i, emotes.Length);
                Color previous = GUI.color;
                if (ReferenceEquals(hovered, emotes[i]))
                    GUI.color = new Color(1f, 0.95f, 0.55f, 1f);
                GUI.Box(rect, emotes[i].Label);
                GUI.color = previous;
            }
        }

        private bool TryGetHoveredEmote(out EmoteDefinition emote)
        {
            emote = null;
            EmoteDefinition[] emotes = EmoteCatalog.All;
            if (emotes == null || emotes.Length == 0)
                return false;

            Vector2 center = ToGuiPoint(_wheelAnchorScreen);
            Vector2 mouse = ToGuiPoint(Input.mousePosition);

            for (int i = 0; i < emotes.Length; i++)
            {
                if (!GetEmoteRect(center, i, emotes.Length).Contains(mouse))
                    continue;

                emote = emotes[i];
                return true;
            }

            return false;
        }

        /// <summary>
        /// Spaces slots evenly on a circle of WheelRadius starting straight up, since GUI y grows
        /// downward and -90 degrees gives a negative y offset. With three emotes, index 0 at -90
        /// degrees sits at (0, -86) above centre, index 1 at 30 degrees at about (74.5, 43) lower
        /// right, and index 2 at 150 degrees at about (-74.5, 43) lower left; each rect is centred
        /// on its point.
        /// </summary>
        private static Rect GetEmoteRect(Vector2 center, int index, int count)
        {
            float angleDegrees = (index / Mathf.Max(1f, count) * 360f) - 90f;
            float angle = angleDegrees * Mathf.Deg2Rad;
            Vector2 offset = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * WheelRadius;
            return new Rect(center.x + offset.x - (SlotWidth * 0.5f), center.y + offset.y - (SlotHeight * 0.5f), SlotWidth, SlotHeight);
        }

        /// <summary>
        /// Input.mousePosition has its origin at the bottom left while IMGUI uses the top left, so
        /// y is flipped by the screen height.
        /// </summary>
        private static Vector2 ToGuiPoint(Vector2 screenPoint)
        {
            return new Vector2(screenPoint.x, Screen.height - screenPoint.y);
        }

    }
}
