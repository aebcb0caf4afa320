/*
 * Lets the player grab a harness rope in VR and haul or reel along it. ZippyRopeGrip picks one of
 * two modes at grab time: a trigger mode where hand motion along the rope adjusts it directly, and
 * a grip mode where grip plus trigger captures the line, after which ReelStep moves the length
 * toward a target that QueueAdjustment changes. InputTick maps buttons and pads to gestures, lock
 * overrides and detach. Refresh fits trigger capsules over the rope's current points and tints the
 * rope while hovered; its segment volumes lead back to this grip through Resolve. RopeEdge and
 * RopeRest follow a point on a collider edge and estimate its velocity between frames.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;
using quaternion.MrZippy.Core;

namespace quaternion.MrZippy
{
    public sealed class ZippyRopeGrip : FVRInteractiveObject
    {
        public ZippyHarness Harness;
        public CapsuleCollider GrabVolume;
        public ZippyRopeSegment UpperVolume;
        public float GrabRadius = 0.07f;
        /// <summary>
        /// Reads the touchpad and secondary-axis gestures outside streamlined mode; it is cleared
        /// in streamlined mode so a stale lock override cannot linger.
        /// </summary>
        private readonly BeltControls lineControls = new BeltControls();
        private readonly List<Vector3> visiblePoints = new List<Vector3>();
        /// <summary>
        /// Capsules for rope segments beyond the first two, created as needed by Refresh; they are
        /// never destroyed, only disabled when the rope has fewer points.
        /// </summary>
        private readonly List<ZippyRopeSegment> extraVolumes = new List<ZippyRopeSegment>();
        public bool Highlighted {get;private set;}
        public bool ForceCaptured {get;private set;}
        public bool HasLockOverride
        {
            get {return IsHeld && (lineControls.HasLockOverride||reverseButton.Active);}
        }
        public bool ManualActive
        {
            // In trigger mode holding is enough; in grip mode hand motion only moves the rope
            // while the line is force captured and effectively locked.
            get {return IsHeld &&(!beganV2||(ForceCaptured&&Harness.EffectiveLineLocked));}
        }
        internal static bool V2Enabled
        {
            // A missing config entry counts as enabled, so grip mode is the default.
            get {return MrZippyPlugin.LineGrabV2==null||MrZippyPlugin.LineGrabV2.Value;}
        }
        internal static bool UsesGrip(FVRViveHand hand)
        {
            return hand.IsInStreamlinedMode||V2Enabled;
        }
        internal bool UsesHandReel {get {return IsHeld&&beganV2;}}
        internal static ZippyRopeGrip Resolve(FVRInteractiveObject value)
        {
            var grip=value as ZippyRopeGrip;
            var segment=value as ZippyRopeSegment;
            // Lets a hover or grab on any segment volume be treated as a grab on the grip that
            // owns it.
            return grip!=null?grip:(segment!=null?segment.Owner:null);
        }
        public override bool IsInteractable()
        {
            return Harness!=null&&Harness.State==HarnessState.Attached&&Harness.PlayerCarried;
        }
        public override void BeginInteraction(FVRViveHand hand)
        {
            // In grip mode a grab without the grip button held is ignored, so a trigger press
            // alone cannot pick up the rope.
            if(!IsInteractable()||(UsesGrip(hand)&&!hand.Input.GripPressed)) return;
            // Hand-off from the other hand: its hidden controller is restored and its controls and
            // force state are dropped before this hand takes over.
            if(IsHeld&&m_hand!=hand)
            {
                RestoreController(m_hand); ClearControls(); EndForce();
            }
            base.BeginInteraction(hand);
            // Keeps the hold alive however far the hand moves from the rope volume.
            EndInteractionIfDistant=false;
            // The mode is fixed here; LateUpdate releases the grab if UsesGrip later disagrees.
            beganV2=UsesGrip(hand);
            if(!beganV2) Harness.CutSlack();
            else if(hand.Display_Controller!=null)
            {
                controller=hand.Display_Controller.transform;
                controllerLocalPosition=controller.localPosition;
                controllerLocalRotation=controller.localRotation;
                // Offsets are stored in hand-input space so LateUpdate can place the controller
                // model on the rope while keeping its pose relative to the hand.
                controllerOffset=Quaternion.Inverse(hand.Input.Rot)*(controller.position-hand.Input.Pos);
                controllerRotationOffset=Quaternion.Inverse(hand.Input.Rot)*controller.rotation;
                controller.gameObject.SetActive(false);
            }
            // Resets the hand reference so the first UpdateInteraction sees zero motion instead of
            // a jump.
            RebaseHand();
            UpdateInteraction(hand);
            Refresh();
        }
        private void BeginForce()
        {
            // Starts the reel target at the current locked length with zero speed, so capturing
            // the line does not yank it.
            Harness.CutSlack(); ForceCaptured=true; desiredLength=Harness.LockedLength;
            reelSpeed=0f; RebaseHand(); Harness.RopeForceChanged();
        }
        private void EndForce()
        {
            if(!ForceCaptured) return; ForceCaptured=false;
            if(Harness!=null) Harness.RopeForceChanged();
            RebaseHand();
        }
        internal void ReleaseForce() {EndForce();}
        internal void RebaseHand()
        {
            if(m_hand==null||GM.CurrentMovementManager==null) return;
            var origin=GM.CurrentMovementManager.transform;
            // Hand position is stored relative to the movement manager, so player locomotion is
            // not read as hand motion.
            lastHandLocal=origin.InverseTransformPoint(m_hand.Input.Pos);
        }
        internal void QueueAdjustment(float amount)
        {
            desiredLength=TetherMath.AdjustLength(desiredLength,amount,Harness.MaximumLength);
        }
        internal float ReelStep(float dt,float mass)
        {
            var force=MrZippyPlugin.MaximumHandForce!=null?MrZippyPlugin.MaximumHandForce.Value:1100f;
            // Frames with no time, or with a long stall above 0.15 s, reset the reel speed and
            // keep the length, which stops a hitch from turning into a large jump.
            if(!ManualActive||!beganV2||dt<=0f||dt>0.15f)
            {reelSpeed=0f;return Harness.LockedLength;}
            var error=desiredLength-Harness.LockedLength;
            if(Mathf.Abs(error)<1e-5f)
            {reelSpeed=0f;return Harness.LockedLength;}
            var toward=Harness.TowardRope;
            var speed=MrZippyPlugin.MaximumHaulSpeed!=null?MrZippyPlugin.MaximumHaulSpeed.Value:1.2f;
            // The last argument before dt is gravity's component along the pull direction, so a
            // positive dot means gravity pulls toward the rope.
            var step=HandReel.Step(Harness.LockedLength,desiredLength,reelSpeed,mass,force,
                speed,Vector3.Dot(Physics.gravity,toward),dt);
            reelSpeed=step.Speed;
            // The result stays between 5 cm and the harness maximum whatever the reel step
            // returns.
            return Mathf.Clamp(step.Length,0.05f,Harness.MaximumLength);
        }
        internal void InputTick(FVRViveHand hand)
        {
            var wasLocked=Harness.EffectiveLineLocked;
            // Reel only counts in grip mode with the grip held.
            var reel=beganV2&hand.Input.GripPressed;
            var force=reel||HasLockOverride;
            BeltGesture gesture;
            if(hand.IsInStreamlinedMode)
            {
                // In streamlined mode letting go of the grip ends the hold at once and the input
                // is consumed.
                if(!reel) {ReleaseHand(); PlayerHarnessPoint.Consume(hand); return;}
                lineControls.Clear();
                gesture=BeltGesture.None;
                var now=Time.unscaledTime;
                reverseButton.Update(hand.Input.BYButtonDown,hand.Input.BYButtonPressed,now);
                // Only a held A/X press detaches; a short press does nothing here.
                if(retrieveButton.Update(hand.Input.AXButtonDown,hand.Input.AXButtonPressed,now)==FacePress.Hold)
                    gesture=BeltGesture.Detach;
            }
            else
            {
                reverseButton.Clear(); retrieveButton.Clear();
                gesture=lineControls.Update(reel,new BeltPad(hand.Input.TouchpadAxes.x,
                    hand.Input.TouchpadAxes.y,hand.Input.TouchpadDown,hand.Input.TouchpadPressed),new BeltPad(hand.Input.Secondary2AxisInputAxes.x,
                    hand.Input.Secondary2AxisInputAxes.y,hand.Input.Secondary2AxisInputDown,hand.Input.Secondary2AxisInputPressed));
            }
            if(gesture==BeltGesture.Detach)
            {
                Harness.ReleaseAttachment(); PlayerHarnessPoint.Consume(hand); return;
            }
            // Grip mode ends on grip release; trigger mode ends on trigger release or when the
            // trigger is no longer pressed.
            if(beganV2?(!hand.Input.GripPressed):(hand.Input.TriggerUp||!hand.Input.TriggerPressed))
                ReleaseHand();
            else UpdateInteraction(hand);
            Harness.RopeLockOverrideChanged(wasLocked);
            // While reeling or overriding the lock, the hand's input is consumed; otherwise only
            // the grip and trigger edge flags are cleared so other handlers see no fresh press or
            // release.
            if(force)
            {
                PlayerHarnessPoint.Consume(hand);
            }
            else
            {
                hand.Input.GripUp=hand.Input.GripDown=hand.Input.IsGrabUp=hand.Input.IsGrabDown=false;
                hand.Input.TriggerUp=hand.Input.TriggerDown=false;
            }
        }
        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);
            if(!IsInteractable()) {ReleaseHand(); return;}
            if(beganV2)
            {
                // Capture needs grip and trigger together, is blocked when the harness has forces
                // unlocked, and is blocked when a lock override is active on a locked line.
                var force=hand.Input.GripPressed&hand.Input.TriggerPressed&&!Harness.GrippyForcesUnlocked&&
                    (!Harness.HasLockOverride||!Harness.LineLocked);
                if(force&&!ForceCaptured) BeginForce();
                else if(!force) EndForce();
            }
            var origin=GM.CurrentMovementManager.transform;
            var local=origin.InverseTransformPoint(hand.Input.Pos);
            // The local delta is turned back into a world vector, so only motion relative to the
            // player rig counts.
            var delta=origin.TransformVector(local-lastHandLocal);
            lastHandLocal=local;
            if(ManualActive)
            {
                var inward=Harness.TowardRope;
                // Only the part of the motion along the pull direction adjusts the rope; in grip
                // mode a jump over 0.5 m in one frame is discarded and the hand reference reset.
                if(!beganV2||delta.magnitude<=0.5f) Harness.AdjustRope(Vector3.Dot(delta,inward));
                else RebaseHand();
            }
        }
        public override void EndInteraction(FVRViveHand hand)
        {
            // Lock state and override are read before cleanup, because clearing the controls and
            // the force changes both.
            var locked=Harness!=null&&Harness.EffectiveLineLocked;
            var hadOverride=HasLockOverride;
            ClearControls(); RestoreController(hand); EndForce();
            base.EndInteraction(hand); Refresh();
            if(hadOverride&&Harness!=null) Harness.RopeLockOverrideChanged(locked);
        }
        private void ClearControls() {lineControls.Clear(); reverseButton.Clear(); retrieveButton.Clear();}
        private void RestoreController(FVRViveHand hand)
        {
            if(controller==null) return;
            controller.localPosition=controllerLocalPosition;
            controller.localRotation=controllerLocalRotation;
            // The controller model is shown again unless the hand still holds something and the
            // options hide controller geometry while holding.
            controller.gameObject.SetActive(hand!=null&&(hand.CurrentInteractable==null||
                !GM.Options.QuickbeltOptions.HideControllerGeoWhenObjectHeld));
            controller=null;
        }
        internal void ReleaseHand()
        {
            var hand=m_hand; if(hand==null) return;
            // If the hand still points at this grip, the hand is cleared through
            // ForceSetInteractable; otherwise EndInteraction is called directly.
            if(hand.CurrentInteractable==this) hand.ForceSetInteractable(null);
            else EndInteraction(hand);
        }
        static Vector3 Closest(Vector3 p,Vector3 a,Vector3 b)
        {
            var d=b-a;
            // Projects p onto segment a–b and clamps to the ends; a segment shorter than 1 mm
            // returns a.
            return a+d*Mathf.Clamp01(d.sqrMagnitude<=1e-6f?0f:Vector3.Dot(p-a,d)/d.sqrMagnitude);
        }
        private void Fit(CapsuleCollider collider,Vector3 a,Vector3 b,float trimA,float trimB)
        {
            if(collider==null) return;
            var d=b-a; var length=d.magnitude;
            if(length>1e-5f)
            {
                // Each end is trimmed by at most a quarter of the length, so at least half the
                // segment remains; for a 0.3 m segment with 0.1 m trims, each end loses 0.075 m,
                // leaving 0.15 m.
                a+=d/length*Mathf.Min(trimA,length*.25f);
                b-=d/length*Mathf.Min(trimB,length*.25f);
            }
            collider.transform.position=(a+b)*.5f;
            if((b-a).sqrMagnitude>1e-6f) collider.transform.rotation=Quaternion.LookRotation(b-a);
            // Direction 2 makes the capsule run along local Z, which LookRotation aligns with the
            // segment.
            collider.direction=2; collider.center=Vector3.zero;
            collider.radius=GrabRadius;
            // Capsule height includes both end caps, so it is never less than the diameter; with a
            // 0.07 radius the minimum is 0.14.
            collider.height=Mathf.Max(GrabRadius*2f,Vector3.Distance(a,b));
        }
        public void Refresh()
        {
            var ready=IsInteractable();
            if(!ready&&IsHeld) ReleaseHand();
            if(ready) Harness.GetRopePoints(visiblePoints); else visiblePoints.Clear();
            if(GrabVolume!=null)
            {
                GrabVolume.enabled=ready;
                // The first segment covers points 0–1 and is trimmed at the hand end, and at the
                // far end too when the rope has only two points.
                if(ready) Fit(GrabVolume,visiblePoints[0],visiblePoints[1],.1f,visiblePoints.Count==2?.1f:0f);
            }
            if(UpperVolume!=null)
            {
                UpperVolume.Volume.enabled=ready&&visiblePoints.Count>2;
                if(ready&&visiblePoints.Count>2) Fit(UpperVolume.Volume,visiblePoints[1],visiblePoints[2],0f,visiblePoints.Count==3?.1f:0f);
            }
            // Grab and upper volumes cover the first two segments, so n points need n − 3 extra
            // volumes; 5 points give 2, covering points 2–3 and 3–4.
            var needed=Mathf.Max(0,visiblePoints.Count-3);
            while(extraVolumes.Count<needed)
            {
                // New volumes share this object's layer and parent, so hand raycasts and hovering
                // treat them like the built-in volumes.
                var child=new GameObject("Rope rest interaction "+extraVolumes.Count);
                child.layer=gameObject.layer;
                child.transform.SetParent(transform,false);
                var collider=child.AddComponent<CapsuleCollider>();
                collider.isTrigger=true;
                var segment=child.AddComponent<ZippyRopeSegment>();
                segment.Owner=this; segment.Volume=collider;
                extraVolumes.Add(segment);
            }
            for(int i=0;i<extraVolumes.Count;i++)
            {
                extraVolumes[i].Volume.enabled=ready&&i<needed;
                if(ready&&i<needed) Fit(extraVolumes[i].Volume,visiblePoints[i+2],visiblePoints[i+3],0f,i==needed-1?.1f:0f);
            }
            Highlighted=ready&&(IsHovered||IsHeld||(UpperVolume!=null&&UpperVolume.IsHovered));
            // Hovering any enabled extra segment also highlights the whole rope.
            foreach(var segment in extraVolumes) if(segment.Volume.enabled&&segment.IsHovered) Highlighted=true;
            if(Harness==null||Harness.Rope==null) return;
            // The property block is reused between calls and read from the renderer first, so
            // other per-renderer values are kept while color and hover change.
            if(properties==null) properties=new MaterialPropertyBlock();
            Harness.Rope.GetPropertyBlock(properties);
            var normal=Harness.Rope.sharedMaterial!=null?Harness.Rope.sharedMaterial.color:Color.white;
            properties.SetColor("_Color",Highlighted?HoverColor:normal);
            properties.SetFloat("_Hover",Highlighted?1f:0f);
            Harness.Rope.SetPropertyBlock(properties);
            // The rope is drawn slightly wider while highlighted.
            Harness.Rope.startWidth=Harness.Rope.endWidth=Highlighted?.012f:.009f;
        }
        private static readonly Color HoverColor=new Color(.15f,.65f,1f,1f);
        private bool beganV2;
        private TimedFaceButton reverseButton,retrieveButton;
        private Vector3 lastHandLocal;
        private float desiredLength,reelSpeed;
        private Transform controller;
        private Vector3 controllerLocalPosition,controllerOffset;
        private Quaternion controllerLocalRotation,controllerRotationOffset;
        private MaterialPropertyBlock properties;

        private void LateUpdate()
        {
            if(!IsHeld) return;
            // The grab ends if the hand leaves neutral mode, the harness is no longer grabbable,
            // the grab mode no longer matches the hand, or the grip is released in grip mode.
            if(m_hand==null||m_hand.Mode!=FVRViveHand.HandMode.Neutral||!IsInteractable()||
                beganV2!=UsesGrip(m_hand)||(beganV2&&!m_hand.Input.GripPressed)) {ReleaseHand(); return;}
            if(controller==null) return;
            controller.gameObject.SetActive(true);
            // Holding the trigger shows the controller in its own pose; otherwise it is snapped to
            // the nearest rope point with the offset captured at grab time.
            if(m_hand.Input.TriggerPressed)
            {
                controller.localPosition=controllerLocalPosition;
                controller.localRotation=controllerLocalRotation;
            }
            else
            {
                float distance;
                var point=Harness.ClosestLinePoint(m_hand.Input.Pos,out distance,false);
                controller.position=point+m_hand.Input.Rot*controllerOffset;
                controller.rotation=m_hand.Input.Rot*controllerRotationOffset;
            }
        }
        private void OnDisable() {ReleaseHand();}
        public override void OnDestroy()
        {
            ReleaseHand(); base.OnDestroy();
        }
    }

    internal sealed class RopeEdge
    {
        internal Collider Collider;
        internal Vector3 A,B;
        internal Vector3 NormalA;
        /// <summary>
        /// A and B are in the collider's local space, so the world point follows the collider as it
        /// moves.
        /// </summary>
        internal Vector3 World(float t)
        {
            return Collider.transform.TransformPoint(Vector3.Lerp(A,B,t));
        }
    }

    internal sealed class RopeRest
    {
        internal RopeEdge Edge;
        internal float T,ClearTime;
        internal Vector3 Velocity;
        private Vector3 lastWorld;
        private bool tracked;
        /// <summary>
        /// Falls back to the last remembered position once the collider is destroyed.
        /// </summary>
        internal Vector3 Point {get {return Edge.Collider!=null?Edge.World(T):lastWorld;}}
        internal Rigidbody Body {get {return Edge.Collider!=null?Edge.Collider.attachedRigidbody:null;}}
        internal void Track(float dt)
        {
            // Velocity is the distance moved since Remember divided by dt, for example 0.02 m over
            // 0.02 s gives 1 m/s; the first call or a dt outside (0, 0.15] gives zero.
            Velocity=tracked&&dt>0f&&dt<=.15f?(Point-lastWorld)/dt:Vector3.zero;
            tracked=true;
        }
        /// <summary>
        /// Must be called after Track each step, so the next Track measures motion from this point.
        /// </summary>
        internal void Remember() {lastWorld=Point;}
    }
}
