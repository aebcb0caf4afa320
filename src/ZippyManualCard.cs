/*
 * Defines a physical manual card. It shows its legacy line instructions only while the V2 rope
 * grip is off and the control mode is Standard. On a fresh spawn it levels itself, turns its
 * forward axis away from the player's head and lifts 0.15 units. It also switches layers in the
 * quickbelt and fixes its pose override before laser retrieval.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace quaternion.MrZippy
{
    public sealed class ZippyManualCard : FVRPhysicalObject
    {
        public const string ItemId = "quaternion_MrZippy_Manual";
        public GameObject LegacyLineInstructions;
        /// <summary>
        /// ConfigureFromFlagDic clears this, so a card configured from flags before Start keeps its
        /// placed pose.
        /// </summary>
        private bool freshSpawn = true;

        private void LateUpdate()
        {
            // Evaluated every frame, so toggling either setting updates the card live.
            bool show = !ZippyRopeGrip.V2Enabled && GM.Options.ControlOptions.CCM == ControlOptions.CoreControlMode.Standard;
            if (LegacyLineInstructions != null && LegacyLineInstructions.activeSelf != show) LegacyLineInstructions.SetActive(show);
        }

        internal void PrepareLaserPose(FVRViveHand hand)
        {
            // Uses the direction from head to hand, falling back to the hand's forward when there
            // is no body or the hand is within about 0.03 units of the head.
            Vector3 away = GM.CurrentPlayerBody != null ? hand.Input.Pos - GM.CurrentPlayerBody.Head.position : hand.Input.Rot * Vector3.forward;
            if (away.sqrMagnitude < .001f) away = hand.Input.Rot * Vector3.forward;
            Quaternion flat = Quaternion.LookRotation(away.normalized, Vector3.up);
            // Stores the hand's rotation relative to that level facing.
            PoseOverride.localRotation = Quaternion.Inverse(flat) * hand.transform.rotation;
        }

        /// <summary>
        /// NoCol while resting in a slot unheld; otherwise NoSelfCol, which the laser helper also
        /// casts against.
        /// </summary>
        public override void SetQuickBeltSlot(FVRQuickBeltSlot slot) { base.SetQuickBeltSlot(slot); gameObject.layer = LayerMask.NameToLayer(slot != null && !IsHeld ? "NoCol" : "NoSelfCol"); }

        public override void Start()
        {
            base.Start();
            if (!freshSpawn || IsHeld || QuickbeltSlot != null) return;
            Vector3 away = GM.CurrentPlayerBody != null ? GM.CurrentPlayerBody.Head.position - transform.position : Vector3.back;
            away = Vector3.ProjectOnPlane(away, Vector3.up);
            Quaternion flat = Quaternion.LookRotation(away.sqrMagnitude > .001f ? -away : Vector3.forward, Vector3.up);
            transform.rotation = flat; transform.position += Vector3.up * .15f;
            // The rigidbody is moved as well, so physics matches the new transform pose.
            RootRigidbody.position = transform.position; RootRigidbody.rotation = flat;
        }

        public override void ConfigureFromFlagDic(Dictionary<string, string> flags) { freshSpawn = false; base.ConfigureFromFlagDic(flags); }
    }
}
