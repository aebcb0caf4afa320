/*
 * Provides a grabbable point on the player's body that carries the harness controls. Ensure builds
 * one trigger sphere for each player body, parented to it, and borrows its visual and status
 * display from the first player-carried harness. Each LateUpdate moves it to the head plus a saved
 * offset in a yaw-only torso frame and hides it while no player-carried harness is enabled.
 * ControlInput handles grab and release, then turns touchpad gestures (classic) or face-button
 * taps and holds (streamlined) into lock, brake and detach calls on ZippyHarness.Carried. A
 * grip-trigger-click chord makes the point follow the hand until either is released, and then
 * saves the new offset.
 */
using FistVR;
using UnityEngine;
using quaternion.MrZippy.Core;

namespace quaternion.MrZippy
{
    public sealed class PlayerHarnessPoint : FVRInteractiveObject
    {
        /// <summary>
        /// Used both as the trigger sphere radius and as the distance limit in Near, the fallback
        /// pickup test.
        /// </summary>
        public const float InteractionRadius = 0.08f;
        /// <summary>
        /// There is one at a time; Ensure destroys the previous one when the player body changes.
        /// </summary>
        public static PlayerHarnessPoint Instance;
        public FVRPlayerBody Body;
        private GameObject visual; private Collider volume; private TimedFaceButton lockButton, brakeButton; private FVRViveHand gestureHand; private Transform controllerVisual;
        internal Vector3 CollisionOffset;
        private readonly BeltControls controls = new BeltControls();
        public FVRViveHand EditingHand { get; private set; }
        public bool IsAdjusting => EditingHand != null;
        public ZippyStatusDisplay Display { get; private set; }
        /// <summary>
        /// An override counts as active while the belt gesture state holds one or while the
        /// streamlined lock button reports Active.
        /// </summary>
        public bool HasLockOverride => controls.HasLockOverride || lockButton.Active;
        /// <summary>
        /// Returns null when there is no player body and reuses the instance for the same body.
        /// Otherwise it builds a new one as a GrabToggle with EndInteractionIfDistant off, so
        /// holding is never ended by distance; release is decided by ControlInput and LateUpdate
        /// instead.
        /// </summary>
        public static PlayerHarnessPoint Ensure()
        {
            FVRPlayerBody body = GM.CurrentPlayerBody;
            if (body == null) return null;
            if (Instance != null && Instance.Body == body) return Instance;
            if (Instance != null) Destroy(Instance.gameObject);

            GameObject go = new GameObject("Mr.Zippy Harness Point");
            go.layer = LayerMask.NameToLayer("Interactable");
            go.transform.SetParent(body.transform, false);
            SphereCollider c = go.AddComponent<SphereCollider>(); c.isTrigger = true; c.radius = InteractionRadius;
            PlayerHarnessPoint p = go.AddComponent<PlayerHarnessPoint>(); p.Body = body; p.volume = c;
            p.IsSimpleInteract = false; p.ControlType = FVRInteractionControlType.GrabToggle; p.EndInteractionIfDistant = false;
            // Only the first player-carried harness with a prefab supplies the visual. If none
            // qualifies, there is no visual, Display stays null and Refresh skips the display
            // update.
            foreach (ZippyHarness harness in ZippyHarness.Instances)
            {
                if (harness == null || !harness.PlayerCarried || harness.HarnessPointPrefab == null) continue;
                p.visual = Instantiate(harness.HarnessPointPrefab);
                p.visual.transform.SetParent(go.transform, false);
                p.Display = p.visual.GetComponent<ZippyStatusDisplay>();
                break;
            }
            // Refresh places the point at once instead of waiting for the next LateUpdate.
            Instance = p; p.Refresh(); return p;
        }
        internal Quaternion FrameRotation
        {
            get
            {
                // Yaw-only frame. For example, a torso pitched 30 degrees down while facing north
                // flattens to plain north. If the flattened forward has a squared length of 0.001
                // or less, meaning it points within about 1.8 degrees of vertical, world forward
                // is used instead.
                Transform torso = Body.TorsoTransform != null ? Body.TorsoTransform : Body.Torso;
                Vector3 flat = Vector3.ProjectOnPlane(torso != null ? torso.forward : Body.Head.forward, Vector3.up);
                return Quaternion.LookRotation(flat.sqrMagnitude > 0.001f ? flat : Vector3.forward, Vector3.up);
            }
        }
        public Vector3 SavedLocalOffset => new Vector3(MrZippyPlugin.HarnessX?.Value ?? 0.001974964f, MrZippyPlugin.HarnessY?.Value ?? -0.4597312f, MrZippyPlugin.HarnessZ?.Value ?? 0.1787724f);
        public Vector3 Position => UnconstrainedPosition + CollisionOffset;
        /// <summary>
        /// While adjusting, the point follows the editing hand, so the user sees exactly where it
        /// will be saved.
        /// </summary>
        internal Vector3 UnconstrainedPosition => !IsAdjusting ? Body.Head.position + FrameRotation * SavedLocalOffset : EditingHand.Input.Pos;

        public override bool IsInteractable()
        {
            // True when any listed harness is non-null, active, enabled and player-carried.
            foreach (ZippyHarness h in ZippyHarness.Instances) if (h != null && h.isActiveAndEnabled && h.PlayerCarried) return true;
            return false;
        }
        internal bool Near(FVRViveHand hand) { return Vector3.Distance(hand.Input.Pos, Position) <= InteractionRadius; }
        /// <summary>
        /// Grip and trigger must be held, plus a click on this frame: touchpad or secondary stick
        /// in classic mode, BY in streamlined mode.
        /// </summary>
        internal static bool AdjustChord(FVRViveHand hand) { return hand.Input.GripPressed && hand.Input.TriggerPressed && (!hand.IsInStreamlinedMode ? (hand.Input.TouchpadDown || hand.Input.Secondary2AxisInputDown) : hand.Input.BYButtonDown); }
        /// <summary>
        /// In streamlined mode the chord also needs the hand to already hold this point, or to be
        /// empty and starting a grab while the point is free, so that BY presses meant for other
        /// held items are left alone.
        /// </summary>
        internal bool CanStartAdjustment(FVRViveHand hand) { if (!AdjustChord(hand)) return false; if (!hand.IsInStreamlinedMode) return true; return hand.CurrentInteractable == this || (!base.IsHeld && hand.CurrentInteractable == null && (hand.Input.GripDown || hand.Input.IsGrabDown)); }
        /// <summary>
        /// Consume runs after the grab so the game never sees the chord's click or grab edges.
        /// </summary>
        internal void BeginAdjustment(FVRViveHand hand) { hand.ForceSetInteractable(this); EditingHand = hand; BeginInteraction(hand); Consume(hand); Refresh(); }
        /// <summary>
        /// Runs while adjusting. Releasing either grip or trigger saves the offset, and input stays
        /// consumed throughout.
        /// </summary>
        internal void InputTick(FVRViveHand hand) { if (!hand.Input.GripPressed || !hand.Input.TriggerPressed) FinishAdjustment(true); Consume(hand); }
        public override void BeginInteraction(FVRViveHand hand)
        {
            base.BeginInteraction(hand);
            // The carried harness is rebased on both grab and release of the point.
            if (ZippyHarness.Carried != null) ZippyHarness.Carried.RebaseAfterTurn();
            if (IsAdjusting) return;
            // Hides the controller model while the point is held normally; adjustment leaves it
            // visible.
            if (hand.Display_Controller != null) { controllerVisual = hand.Display_Controller.transform; controllerVisual.gameObject.SetActive(false); }
        }

        /// <summary>
        /// Returns true when this hand's input was claimed and consumed by the harness point on
        /// this call.
        /// </summary>
        internal bool ControlInput(FVRViveHand hand)
        {
            bool holding = IsHeld && m_hand == hand && !IsAdjusting;
            // GrabToggle would otherwise keep holding; releasing grip drops the point here.
            if (holding && !hand.Input.GripPressed)
            {
                hand.ForceSetInteractable(null);
                Consume(hand);
                return true;
            }
            // Fallback pickup when the sphere trigger does not register a grip transition.
            bool wanted = IsInteractable() && !IsAdjusting && (holding || (!IsHeld && hand.CurrentInteractable == null && Near(hand)));
            // Fallback pickup needs a grip or grab edge this frame, an empty hand within
            // InteractionRadius and the point not held by anyone.
            if (wanted && !holding && hand.Input.GripPressed && (hand.Input.IsGrabDown || hand.Input.GripDown))
            {
                hand.ForceSetInteractable(this);
                BeginInteraction(hand);
                holding = true;
            }
            if (hand.IsInStreamlinedMode)
            {
                // Classic gesture state owned by this hand is dropped when the hand is in
                // streamlined mode.
                if (gestureHand == hand) ClearControls();
                if (!holding || !wanted) return false;
                StreamlinedInput(hand);
                Consume(hand);
                return true;
            }
            // Face-button state left over from streamlined mode is cleared once classic input
            // drives a held point.
            if (holding) if (lockButton.Active || brakeButton.Active) ClearControls();
            // Another hand owns the current gesture, so this hand only reports whether it holds
            // the point.
            if (gestureHand != null && gestureHand != hand) return holding;
            // Read before controls.Update so RopeLockOverrideChanged can compare the lock state
            // before and after.
            bool wasLocked = ZippyHarness.Carried != null && ZippyHarness.Carried.EffectiveLineLocked;
            bool buttonDown = hand.Input.TouchpadDown || hand.Input.Secondary2AxisInputDown;
            BeltGesture gesture = controls.Update(wanted, new BeltPad(hand.Input.TouchpadAxes.x, hand.Input.TouchpadAxes.y, hand.Input.TouchpadDown, hand.Input.TouchpadPressed), new BeltPad(hand.Input.Secondary2AxisInputAxes.x, hand.Input.Secondary2AxisInputAxes.y, hand.Input.Secondary2AxisInputDown, hand.Input.Secondary2AxisInputPressed));
            bool armed = hand.Input.TouchpadPressed || hand.Input.Secondary2AxisInputPressed;
            // A pad click this frame makes this hand the gesture owner. It keeps ownership while
            // either pad stays pressed, and loses it when both are released or the point is no
            // longer wanted.
            gestureHand = wanted && armed && (buttonDown || gestureHand == hand) ? hand : null;
            ZippyHarness harness = ZippyHarness.Carried;
            if (harness != null)
            {
                // Gestures map to lock, slide brake and detach; any other result only reports a
                // possible change in override lock.
                if (gesture == BeltGesture.ToggleLock) harness.ToggleLineLock(); else if (gesture == BeltGesture.ToggleSlide) harness.ToggleBrake(); else if (gesture == BeltGesture.Detach) harness.ReleaseAttachment(); else harness.RopeLockOverrideChanged(wasLocked);
            }
            // Input is claimed while holding, or while a pad is clicked or held near the free
            // point.
            if (holding || (wanted && (buttonDown || armed))) { Consume(hand); return true; }
            return false;
        }
        private void StreamlinedInput(FVRViveHand hand)
        {
            ZippyHarness harness = ZippyHarness.Carried;
            if (harness == null) return;
            bool wasLocked = harness.EffectiveLineLocked;
            float now = Time.unscaledTime;
            // BY and AX are timed so a tap and a hold can mean different things; only the AX hold
            // (detach) is acted on as a hold here.
            FacePress lockPress = lockButton.Update(hand.Input.BYButtonDown, hand.Input.BYButtonPressed, now);
            FacePress brakePress = brakeButton.Update(hand.Input.AXButtonDown, hand.Input.AXButtonPressed, now);
            if (lockPress == FacePress.Tap) harness.ChangeSavedLock(false);
            // Called every tick, because holding BY can change HasLockOverride through lockButton
            // without any tap.
            harness.RopeLockOverrideChanged(wasLocked);
            if (brakePress == FacePress.Hold) harness.ReleaseAttachment(); else if (brakePress == FacePress.Tap) harness.ToggleBrake();
        }
        /// <summary>
        /// The lock state is read before clearing so the harness is told if dropping an override
        /// unlocks it.
        /// </summary>
        private void ClearControls() { ZippyHarness harness = ZippyHarness.Carried; bool wasLocked = harness != null && harness.EffectiveLineLocked; controls.Clear(); gestureHand = null; lockButton.Clear(); brakeButton.Clear(); if (harness != null) harness.RopeLockOverrideChanged(wasLocked); }

        /// <summary>
        /// Clears this frame's trigger, grab and grip edges so the game's own hand logic does not
        /// also react. In streamlined mode face buttons are cleared including their held state;
        /// otherwise every touchpad and secondary-axis edge, direction and axis is zeroed.
        /// </summary>
        internal static void Consume(FVRViveHand hand)
        {
            hand.Input.TriggerUp = hand.Input.TriggerDown = hand.Input.IsGrabUp = hand.Input.IsGrabDown = hand.Input.GripUp = hand.Input.GripDown = false;
            if (hand.IsInStreamlinedMode)
            {
                hand.Input.AXButtonUp = hand.Input.AXButtonDown = hand.Input.AXButtonPressed = false;
                hand.Input.BYButtonUp = hand.Input.BYButtonDown = hand.Input.BYButtonPressed = false;
            }
            else
            {
                hand.Input.TouchpadDown = hand.Input.Secondary2AxisInputDown = false;
                hand.Input.TouchpadAxes = hand.Input.Secondary2AxisInputAxes = Vector2.zero;
                hand.Input.TouchpadNorthDown = hand.Input.TouchpadSouthDown = hand.Input.TouchpadEastDown = hand.Input.TouchpadWestDown = hand.Input.TouchpadCenterDown = false;
                hand.Input.TouchpadNorthUp = hand.Input.TouchpadSouthUp = hand.Input.TouchpadEastUp = hand.Input.TouchpadWestUp = hand.Input.TouchpadCenterUp = false;
                hand.Input.TouchpadNorthPressed = hand.Input.TouchpadSouthPressed = hand.Input.TouchpadEastPressed = hand.Input.TouchpadWestPressed = hand.Input.TouchpadCenterPressed = false;
                hand.Input.Secondary2AxisNorthDown = hand.Input.Secondary2AxisSouthDown = hand.Input.Secondary2AxisEastDown = hand.Input.Secondary2AxisWestDown = hand.Input.Secondary2AxisCenterDown = false;
                hand.Input.Secondary2AxisNorthUp = hand.Input.Secondary2AxisSouthUp = hand.Input.Secondary2AxisEastUp = hand.Input.Secondary2AxisWestUp = hand.Input.Secondary2AxisCenterUp = false;
                hand.Input.Secondary2AxisNorthPressed = hand.Input.Secondary2AxisSouthPressed = hand.Input.Secondary2AxisEastPressed = hand.Input.Secondary2AxisWestPressed = hand.Input.Secondary2AxisCenterPressed = false;
            }
        }
        internal void FinishAdjustment(bool save)
        {
            FVRViveHand hand = EditingHand;
            if (hand == null) return;
            if (save)
            {
                // The hand offset from the head is expressed in the yaw-only frame. Example: with
                // the torso facing world +x and the hand at head + (0.2, -0.5, 0), the inverse
                // rotation gives local (0, -0.5, 0.2).
                Vector3 local = Quaternion.Inverse(FrameRotation) * (hand.Input.Pos - Body.Head.position);
                // Clamped to plus or minus 2 m, the same range the config entries accept.
                local = new Vector3(Mathf.Clamp(local.x, -2f, 2f), Mathf.Clamp(local.y, -2f, 2f), Mathf.Clamp(local.z, -2f, 2f));
                MrZippyPlugin.SaveHarnessOffset(local);
            }
            // Cleared first, so IsAdjusting is already false and Position is back on the saved
            // offset when the release runs.
            EditingHand = null;
            if (hand.CurrentInteractable == this) hand.ForceSetInteractable(null);
            else if (m_hand == hand) EndInteraction(hand);
        }
        public override void EndInteraction(FVRViveHand hand)
        {
            ClearControls();
            // The controller model reappears only if the hand now holds nothing or the option to
            // hide controller geometry while holding is off.
            if (controllerVisual != null) { controllerVisual.gameObject.SetActive(hand.CurrentInteractable == null || !GM.Options.QuickbeltOptions.HideControllerGeoWhenObjectHeld); controllerVisual = null; }
            EditingHand = null; base.EndInteraction(hand);
            if (ZippyHarness.Carried != null) ZippyHarness.Carried.RebaseAfterTurn();
        }
        public void Refresh()
        {
            bool show = IsInteractable();
            // Losing the harness abandons an edit without saving, drops the point and clears any
            // button state.
            if (!show && IsAdjusting) FinishAdjustment(false);
            if (!show)
            {
                ClearControls();
                if (IsHeld && m_hand != null) m_hand.ForceSetInteractable(null);
            }
            transform.position = Position; transform.rotation = FrameRotation;
            if (visual != null) visual.SetActive(show);
            if (volume != null) volume.enabled = show;
            ZippyHarness h = ZippyHarness.Carried;
            bool attached = h != null && h.State == HarnessState.Attached;
            if (Display != null)
            {
                // The line is reported as locked when there is no carried harness.
                Display.Refresh(show, attached, h == null || h.LineLocked, h != null && h.BrakeOn, attached && h.CanSlide, h != null && h.HasLockOverride);
                Display.Highlight(IsHovered || IsAdjusting || IsHeld);
            }
        }
        void LateUpdate()
        {
            // Backup to ControlInput: the point is dropped once the hand leaves neutral mode or
            // lets go of grip.
            if (IsHeld && !IsAdjusting && m_hand != null && (m_hand.Mode != FVRViveHand.HandMode.Neutral || !m_hand.Input.GripPressed)) m_hand.ForceSetInteractable(null);
            // A gesture ends when its hand leaves neutral mode or releases both pads.
            if (gestureHand != null && (gestureHand.Mode != FVRViveHand.HandMode.Neutral || (!gestureHand.Input.TouchpadPressed && !gestureHand.Input.Secondary2AxisInputPressed))) ClearControls();
            Refresh();
            // Runs after Refresh, and hides the controller model again on every frame while the
            // point is held.
            if (IsHeld && !IsAdjusting && controllerVisual != null) { controllerVisual.gameObject.SetActive(false); }
        }
        /// <summary>
        /// Disabling or destroying abandons any edit without saving and releases the holding hand.
        /// </summary>
        void OnDisable() { FinishAdjustment(false); if (IsHeld && m_hand != null) m_hand.ForceSetInteractable(null); ClearControls(); }
        public override void OnDestroy() { FinishAdjustment(false); if (IsHeld && m_hand != null) m_hand.ForceSetInteractable(null); ClearControls(); if (Instance == this) Instance = null; base.OnDestroy(); }
    }
}
