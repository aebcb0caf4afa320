/*
 * Gives a planted hook a grab point that a hand holds like any other interactable, so the game's
 * grab-point movement moves the player instead of the hook. The last hand position is kept in this
 * object's local space, so the grab reference moves with the hook. While this point is held, a
 * held A/X press in streamlined mode, or a downward touchpad or thumbstick press in other modes,
 * hands the hook itself to that hand through Owner.PickUpAttached. Releasing ends the movement
 * manager's grab-point move, and ReleaseClimber lets the owner drop a climber's hold when the hook
 * detaches.
 */
using FistVR;
using UnityEngine;

namespace quaternion.MrZippy
{
    /// <summary>
    /// Interactable on the brim. Follows a hand precisely like any object, so the
    /// existing movement code moves the player.
    /// </summary>
    public sealed class GrippyClimbPoint : FVRInteractiveObject
    {
        public MrGrippy Owner;
        public Collider Volume;
        /// <summary>
        /// Stored in this transform's local space, so GetLastGrabHandPos returns a world point that
        /// follows the hook if its anchor moves.
        /// </summary>
        Vector3 lastHandLocal;
        Core.TimedFaceButton detachButton;

        /// <summary>
        /// Unlike IsInteractable, this does not require the owner to be planted, only that the
        /// owner and the volume are enabled.
        /// </summary>
        public bool TetherAvailable => Owner != null && Owner.isActiveAndEnabled &&
                                        Volume != null && Volume.enabled;

        public override bool IsInteractable()
        {
            return Owner != null && Owner.IsAttached && Owner.isActiveAndEnabled;
        }

        public override bool DoesFunctionAsGrabPoint() => IsInteractable();

        public override Vector3 GetLastGrabHandPos()
        {
            return transform.TransformPoint(lastHandLocal);
        }

        public override void SetLastGrabHandPos(Vector3 point)
        {
            lastHandLocal = transform.InverseTransformPoint(point);
        }

        public override void BeginInteraction(FVRViveHand hand)
        {
            if (!IsInteractable()) return;
            detachButton.Clear();
            SetLastGrabHandPos(hand.Input.Pos);
            GM.CurrentMovementManager.CleanupFlagsForModeSwitch();
            base.BeginInteraction(hand);
            // Polled once at grab start with a freshly cleared timer, so a hold is always timed
            // from this grab.
            PollDetach(hand);
        }

        // Detachment is decided against this object's hand, not the brim.
        internal void PollDetach(FVRViveHand hand)
        {
            // Any failed condition resets the hold timer, so a detach needs one unbroken press
            // while gripping, in neutral streamlined mode, on the hand that holds this point.
            if (!hand.IsInStreamlinedMode ||
                hand.Mode != FVRViveHand.HandMode.Neutral ||
                m_hand != hand ||
                !hand.Input.GripPressed || !IsInteractable())
            {
                detachButton.Clear();
                return;
            }

            Core.FacePress press = detachButton.Update(
                hand.Input.AXButtonDown,
                hand.Input.AXButtonPressed,
                Time.unscaledTime);
            // The A/X flags are cleared after being read, so other code reading this hand's input
            // this frame sees no press.
            hand.Input.AXButtonPressed = hand.Input.AXButtonDown =
                hand.Input.AXButtonUp = false;

            if (press == Core.FacePress.Hold) Owner.PickUpAttached(hand);
        }

        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);
            if (hand.IsInStreamlinedMode) return;

            // Alternate binding: touchpad or thumbstick press downward.
            bool secondary = !hand.Input.TouchpadDown && hand.Input.Secondary2AxisInputDown;
            Vector2 a = secondary ? hand.Input.Secondary2AxisInputAxes :
                                 hand.Input.TouchpadAxes;
            // The stick must point down within 45 degrees of straight down and past half
            // deflection: (0.2, -0.7) passes; (0.6, -0.55) fails because 0.55 < 0.6.
            if ((hand.Input.TouchpadDown || secondary) && a.y < -0.5f && -a.y > Mathf.Abs(a.x) &&
                Owner != null)
            {
                hand.Input.TouchpadDown = hand.Input.Secondary2AxisInputDown = false;
                Owner.PickUpAttached(hand);
            }
        }

        public override void EndInteraction(FVRViveHand hand)
        {
            detachButton.Clear();
            // IsHeld is read before the base call, which ends the hold.
            bool wasHeld = IsHeld;
            base.EndInteraction(hand);
            // Ordering matters here. Clear the interactable before the movement manager
            // runs its end-of-grab path, otherwise that path still sees this object
            // as the current interactable.
            if (wasHeld && GM.CurrentMovementManager != null)
            {
                GM.CurrentMovementManager.CleanupFlagsForModeSwitch();
                GM.CurrentMovementManager.EndGrabPointMove(hand, Vector3.zero);
            }
        }

        /// <summary>
        /// Releases whichever hand holds this point: it clears the hand's interactable if that hand
        /// still points here, and otherwise ends the interaction directly.
        /// </summary>
        internal void ReleaseClimber()
        {
            FVRViveHand hand = m_hand;
            if (hand != null && hand.CurrentInteractable == this)
                hand.ForceSetInteractable(null);
            else if (hand != null) EndInteraction(hand);
        }
    }
}
