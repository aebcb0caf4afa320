// Stand-in for the game (FistVR): interactive objects, hands, player body, quickbelt slots and movement.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public enum FVRInteractionControlType { Hold, GrabToggle }

    public class FVRInteractiveObject : MonoBehaviour
    {
        [NonSerialized] public FVRViveHand m_hand;
        public bool IsHeld { get; protected set; }
        public bool IsHovered { get; internal set; }
        public Transform PoseOverride;
        public FVRInteractionControlType ControlType;
        public bool IsSimpleInteract = true;
        public bool EndInteractionIfDistant = true;
        private Vector3 m_lastGrabHandPos;

        public virtual void Awake() { }
        public virtual void Start() { }
        public virtual void OnDestroy() { }
        private void Update() { FVRUpdate(); }
        private void FixedUpdate() { FVRFixedUpdate(); }
        public virtual void FVRUpdate() { }
        public virtual void FVRFixedUpdate() { }
        public virtual bool IsInteractable() => true;
        public virtual bool DoesFunctionAsGrabPoint() => false;
        // Taken by another hand, the object leaves the hand that held it.
        public virtual void BeginInteraction(FVRViveHand hand)
        {
            if (IsHeld && m_hand != null && m_hand != hand && m_hand.CurrentInteractable == this) m_hand.ForceSetInteractable(null);
            m_hand = hand; IsHeld = true; SetLastGrabHandPos(hand.Input.Pos);
        }
        public virtual void UpdateInteraction(FVRViveHand hand) { }
        public virtual void EndInteraction(FVRViveHand hand) { m_hand = null; IsHeld = false; }
        public virtual Vector3 GetLastGrabHandPos() => m_lastGrabHandPos;
        public virtual void SetLastGrabHandPos(Vector3 p) { m_lastGrabHandPos = p; }
    }

    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public enum FVRPhysicalObjectSize { Small, Medium, Large, Massive, CantCarryBig }
        public Rigidbody RootRigidbody;
        public FVRQuickBeltSlot QuickbeltSlot { get; private set; }
        public FVRQuickBeltSlot.QuickbeltSlotType QBSlotType;
        public Transform QBPoseOverride;
        public FVRPhysicalObjectSize Size;
        public bool IsKinematicLocked, UsesGravity = true, IsAltHeld, DoesDirectParent, IsPivotLocked;
        public FVRObject ObjectWrapper;

        private Rigidbody Rb => RootRigidbody != null ? RootRigidbody : (RootRigidbody = GetComponent<Rigidbody>());
        internal Transform HandRef => PoseOverride != null ? PoseOverride : transform;
        private Transform GrabRef => QuickbeltSlot != null && QBPoseOverride != null ? QBPoseOverride : HandRef;
        private Transform SlotRef => QuickbeltSlot.PoseOverride != null ? QuickbeltSlot.PoseOverride : QuickbeltSlot.transform;

        public override void Awake() { base.Awake(); RootRigidbody = GetComponent<Rigidbody>(); }

        public Vector3 GetGrabPos() => GrabRef.position;
        public Quaternion GetGrabRot() => GrabRef.rotation;
        public Vector3 GetPosTarget() => IsHeld && m_hand != null ? m_hand.Input.Pos : QuickbeltSlot != null ? SlotRef.position : GetGrabPos();
        public Quaternion GetRotTarget() => IsHeld && m_hand != null ? m_hand.Input.Rot : QuickbeltSlot != null ? SlotRef.rotation : GetGrabRot();

        // Moves the object so that its grab reference sits at the given pose.
        internal void MoveGrabTo(Transform grab, Vector3 pos, Quaternion rot)
        {
            Quaternion inv = Quaternion.Inverse(transform.rotation);
            Quaternion rel = inv * grab.rotation;
            Vector3 offset = inv * (grab.position - transform.position);
            Quaternion r = rot * Quaternion.Inverse(rel);
            transform.SetPositionAndRotation(pos - r * offset, r);
        }

        public override void FVRUpdate()
        {
            base.FVRUpdate();
            if (QuickbeltSlot == null || IsHeld) return;
            MoveGrabTo(GrabRef, SlotRef.position, SlotRef.rotation);
            if (Rb != null) Rb.isKinematic = true;
        }

        public override void BeginInteraction(FVRViveHand hand)
        {
            if (QuickbeltSlot != null) SetQuickBeltSlot(null);
            base.BeginInteraction(hand);
        }

        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);
            MoveGrabTo(GrabRef, hand.Input.Pos, hand.Input.Rot);
            if (Rb != null) { Rb.velocity = hand.Input.VelLinearWorld; Rb.angularVelocity = Vector3.zero; }
        }

        public override void EndInteraction(FVRViveHand hand)
        {
            base.EndInteraction(hand);
            if (QuickbeltSlot != null || Rb == null) return;
            Rb.isKinematic = IsKinematicLocked;
            Rb.velocity = hand != null ? hand.Input.VelLinearWorld : Vector3.zero;
        }

        public virtual void SetQuickBeltSlot(FVRQuickBeltSlot slot)
        {
            if (QuickbeltSlot != null && QuickbeltSlot.CurObject == this) QuickbeltSlot.CurObject = null;
            QuickbeltSlot = slot;
            if (slot != null) slot.CurObject = this;
            if (Rb != null) Rb.isKinematic = slot != null || IsKinematicLocked;
            if (slot != null && !IsHeld) MoveGrabTo(GrabRef, SlotRef.position, SlotRef.rotation);
        }

        public virtual void EndInteractionIntoInventorySlot(FVRViveHand hand, FVRQuickBeltSlot slot) { EndInteraction(hand); SetQuickBeltSlot(slot); }

        public virtual Dictionary<string, string> GetFlagDic() =>
            new Dictionary<string, string> { { "IsKinematicLocked", IsKinematicLocked.ToString() } };

        public virtual void ConfigureFromFlagDic(Dictionary<string, string> f)
        {
            if (f != null && f.TryGetValue("IsKinematicLocked", out string s) && bool.TryParse(s, out bool b)) IsKinematicLocked = b;
            if (Rb != null) Rb.isKinematic = IsKinematicLocked || QuickbeltSlot != null;
        }

        public virtual GameObject DuplicateFromSpawnLock(FVRViveHand hand)
        {
            GameObject copy = Instantiate(ObjectWrapper != null ? ObjectWrapper.Prefab : gameObject);
            copy.transform.SetPositionAndRotation(transform.position, transform.rotation);
            FVRPhysicalObject o = copy.GetComponent<FVRPhysicalObject>();
            if (o != null && o.Rb != null) o.Rb.isKinematic = o.IsKinematicLocked;
            return copy;
        }

        public virtual void OnCollisionEnter(Collision col) { }
    }

    public class PlayerBackPack : FVRPhysicalObject
    {
        public FVRQuickBeltSlot[] Slots;

        public void RegisterQuickbeltSlots()
        {
            FVRPlayerBody body = GM.CurrentPlayerBody;
            if (body == null || Slots == null) return;
            foreach (FVRQuickBeltSlot s in Slots) if (s != null && !body.QuickbeltSlots.Contains(s)) body.QuickbeltSlots.Add(s);
        }

        public void DeRegisterQuickbeltSlots()
        {
            FVRPlayerBody body = GM.CurrentPlayerBody;
            if (body == null || Slots == null) return;
            foreach (FVRQuickBeltSlot s in Slots) body.QuickbeltSlots.Remove(s);
        }
    }

    public class FVRQuickBeltSlot : MonoBehaviour
    {
        public enum QuickbeltSlotShape { Sphere, Rectangle }
        public enum QuickbeltSlotType { Standard, Small, Backpack }
        public FVRPhysicalObject.FVRPhysicalObjectSize SizeLimit;
        public QuickbeltSlotShape Shape;
        public QuickbeltSlotType Type;
        public bool IsPlayer;
        public FVRPhysicalObject CurObject, HeldObject;
        public bool IsHovered;
        public bool IsSelectable = true;
        public Transform PoseOverride;
        public GameObject HoverGeo;
        [SerializeField] private FVRPhysicalObject m_affixedTo;

        public void SetAffixedTo(FVRPhysicalObject obj) { m_affixedTo = obj; }
        public FVRPhysicalObject GetAffixedTo() => m_affixedTo;
        public void SetBaseRotation(Quaternion rot) { if (PoseOverride != null) PoseOverride.localRotation = rot; }
    }

    public class FVRPlayerBody : MonoBehaviour
    {
        public Transform Head, Torso, TorsoTransform, NeckJointTransform;
        public List<FVRQuickBeltSlot> QBSlots_Internal = new List<FVRQuickBeltSlot>();
        public List<FVRQuickBeltSlot> QuickbeltSlots = new List<FVRQuickBeltSlot>();

        private void Start() { foreach (FVRQuickBeltSlot s in QBSlots_Internal) if (!QuickbeltSlots.Contains(s)) QuickbeltSlots.Add(s); }
        private void Update() { UpdatePlayerBodyPositions(); }

        public void UpdatePlayerBodyPositions()
        {
            if (Head == null) return;
            Vector3 f = Head.forward;
            if (f.x * f.x + f.z * f.z < 1e-6f) f = f.y < 0f ? Head.up : -Head.up;
            f.y = 0f;
            Quaternion level = Quaternion.LookRotation(f.normalized, Vector3.up);
            Vector3 neck = Head.position + Vector3.down * 0.12f;
            if (NeckJointTransform != null) NeckJointTransform.SetPositionAndRotation(neck, level);
            if (TorsoTransform != null) TorsoTransform.SetPositionAndRotation(neck + Vector3.down * 0.25f, level);
            if (Torso != null) Torso.SetPositionAndRotation(neck + Vector3.down * 0.25f, level);
        }

        public void MoveQuickbeltContents(Vector3 dir)
        {
            foreach (FVRQuickBeltSlot s in QuickbeltSlots) if (s != null && s.CurObject != null) s.CurObject.transform.position += dir;
        }

        public bool IsSlotInternal(FVRQuickBeltSlot slot) => QBSlots_Internal.Contains(slot);
        /// <summary>
        /// Always 0 in this stub, unlike the game, where the player's IFF can be changed at run
        /// time and this returns the current value.
        /// </summary>
        public int GetPlayerIFF() => 0;
    }

    public class FVRHandGrabPoint : FVRInteractiveObject
    {
        public bool CanSlideOn;
        public Transform SlidePoint0, SlidePoint1;
        public FVRHandGrabPoint ConnectedGrabPoint_Base, ConnectedGrabPoint_End;
        public override bool DoesFunctionAsGrabPoint() => true;
    }

    public class HandInput
    {
        public Vector3 Pos, VelLinearWorld;
        public Quaternion Rot = Quaternion.identity;
        public bool IsGrabDown, IsGrabUp, GripPressed, GripDown, GripUp, TriggerPressed, TriggerDown, TriggerUp;
        public bool AXButtonPressed, AXButtonDown, AXButtonUp, BYButtonPressed, BYButtonDown, BYButtonUp;
        public Vector2 TouchpadAxes, Secondary2AxisInputAxes;
        public bool TouchpadPressed, TouchpadDown, TouchpadUp;
        public bool TouchpadNorthPressed, TouchpadNorthDown, TouchpadNorthUp, TouchpadSouthPressed, TouchpadSouthDown, TouchpadSouthUp;
        public bool TouchpadEastPressed, TouchpadEastDown, TouchpadEastUp, TouchpadWestPressed, TouchpadWestDown, TouchpadWestUp;
        public bool TouchpadCenterPressed, TouchpadCenterDown, TouchpadCenterUp;
        public bool Secondary2AxisInputPressed, Secondary2AxisInputDown, Secondary2AxisInputUp;
        public bool Secondary2AxisNorthPressed, Secondary2AxisNorthDown, Secondary2AxisNorthUp, Secondary2AxisSouthPressed, Secondary2AxisSouthDown, Secondary2AxisSouthUp;
        public bool Secondary2AxisEastPressed, Secondary2AxisEastDown, Secondary2AxisEastUp, Secondary2AxisWestPressed, Secondary2AxisWestDown, Secondary2AxisWestUp;
        public bool Secondary2AxisCenterPressed, Secondary2AxisCenterDown, Secondary2AxisCenterUp;
    }

    public class FVRViveHand : MonoBehaviour
    {
        public enum HandMode { Normal = 0, Neutral = 0, Menu = 1 }
        // Stand-in only: the raw controller state the host's part sets, as a player would.
        public class Controls { public bool Grip, Trigger, Touchpad, Thumbstick, AX, BY; public Vector2 TouchpadAxes, ThumbstickAxes; }

        [NonSerialized] public HandInput Input = new HandInput();
        [NonSerialized] public Controls Pressed = new Controls();
        public HandMode Mode;
        public GameObject Display_Controller;
        public FVRViveHand OtherHand;
        public int LaserMask = LayerMask.GetMask("Default", "Interactable");
        [NonSerialized] public Collider LaserHit;
        [NonSerialized] public FVRQuickBeltSlot CurrentHoveredQuickbeltSlot;
        public FVRInteractiveObject CurrentInteractable { get; private set; }
        public FVRInteractiveObject ClosestPossibleInteractable { get; private set; }
        public bool IsInStreamlinedMode => GM.Options.ControlOptions.CCM == ControlOptions.CoreControlMode.Streamlined;

        private readonly bool[] m_was = new bool[16];
        private Vector3 m_lastPos;
        private bool m_hasLast;

        private static void Edge(bool now, ref bool was, out bool pressed, out bool down, out bool up)
        {
            pressed = now; down = now && !was; up = !now && was; was = now;
        }

        // 0 = none, 1 = center, 2 = north, 3 = south, 4 = east, 5 = west.
        private static int Dir(bool pressed, Vector2 a)
        {
            if (!pressed) return 0;
            if (Mathf.Abs(a.y) >= 0.5f && Mathf.Abs(a.y) >= Mathf.Abs(a.x)) return a.y > 0f ? 2 : 3;
            if (Mathf.Abs(a.x) >= 0.5f) return a.x > 0f ? 4 : 5;
            return 1;
        }

        public void PollInput()
        {
            Vector3 pos = transform.position;
            Input.Pos = pos;
            Input.Rot = transform.rotation;
            Input.VelLinearWorld = m_hasLast && Time.deltaTime > 0f ? (pos - m_lastPos) / Time.deltaTime : Vector3.zero;
            m_lastPos = pos; m_hasLast = true;

            Controls p = Pressed; HandInput i = Input; bool[] w = m_was;
            Edge(p.Grip, ref w[0], out i.GripPressed, out i.GripDown, out i.GripUp);
            i.IsGrabDown = i.GripDown; i.IsGrabUp = i.GripUp;
            Edge(p.Trigger, ref w[1], out i.TriggerPressed, out i.TriggerDown, out i.TriggerUp);
            Edge(p.AX, ref w[2], out i.AXButtonPressed, out i.AXButtonDown, out i.AXButtonUp);
            Edge(p.BY, ref w[3], out i.BYButtonPressed, out i.BYButtonDown, out i.BYButtonUp);
            i.TouchpadAxes = p.TouchpadAxes;
            Edge(p.Touchpad, ref w[4], out i.TouchpadPressed, out i.TouchpadDown, out i.TouchpadUp);
            int d = Dir(p.Touchpad, p.TouchpadAxes);
            Edge(d == 1, ref w[5], out i.TouchpadCenterPressed, out i.TouchpadCenterDown, out i.TouchpadCenterUp);
            Edge(d == 2, ref w[6], out i.TouchpadNorthPressed, out i.TouchpadNorthDown, out i.TouchpadNorthUp);
            Edge(d == 3, ref w[7], out i.TouchpadSouthPressed, out i.TouchpadSouthDown, out i.TouchpadSouthUp);
            Edge(d == 4, ref w[8], out i.TouchpadEastPressed, out i.TouchpadEastDown, out i.TouchpadEastUp);
            Edge(d == 5, ref w[9], out i.TouchpadWestPressed, out i.TouchpadWestDown, out i.TouchpadWestUp);
            i.Secondary2AxisInputAxes = p.ThumbstickAxes;
            Edge(p.Thumbstick, ref w[10], out i.Secondary2AxisInputPressed, out i.Secondary2AxisInputDown, out i.Secondary2AxisInputUp);
            d = Dir(p.Thumbstick, p.ThumbstickAxes);
            Edge(d == 1, ref w[11], out i.Secondary2AxisCenterPressed, out i.Secondary2AxisCenterDown, out i.Secondary2AxisCenterUp);
            Edge(d == 2, ref w[12], out i.Secondary2AxisNorthPressed, out i.Secondary2AxisNorthDown, out i.Secondary2AxisNorthUp);
            Edge(d == 3, ref w[13], out i.Secondary2AxisSouthPressed, out i.Secondary2AxisSouthDown, out i.Secondary2AxisSouthUp);
            Edge(d == 4, ref w[14], out i.Secondary2AxisEastPressed, out i.Secondary2AxisEastDown, out i.Secondary2AxisEastUp);
            Edge(d == 5, ref w[15], out i.Secondary2AxisWestPressed, out i.Secondary2AxisWestDown, out i.Secondary2AxisWestUp);

            FVRInteractiveObject best = null;
            float bestDist = 0.06f;
            foreach (Collider c in EngineLoop.Live<Collider>())
            {
                if (!c.enabled || !c.gameObject.activeInHierarchy) continue;
                float dist = Vector3.Distance(c.ClosestPoint(pos), pos);
                if (dist > bestDist) continue;
                FVRInteractiveObject o = c.GetComponentInParent<FVRInteractiveObject>();
                if (o == null || !o.isActiveAndEnabled || !o.IsInteractable() || o == CurrentInteractable) continue;
                best = o; bestDist = dist;
            }
            if (ClosestPossibleInteractable != null && ClosestPossibleInteractable != best) ClosestPossibleInteractable.IsHovered = false;
            if (best != null) best.IsHovered = true;
            ClosestPossibleInteractable = best;
        }

        private void Update()
        {
            PollInput();
            FVRInteractiveObject cur = CurrentInteractable;
            if (cur == null)
            {
                CurrentInteractable = null;
                if (Input.IsGrabDown && ClosestPossibleInteractable != null)
                {
                    CurrentInteractable = ClosestPossibleInteractable;
                    CurrentInteractable.BeginInteraction(this);
                }
                else if (ClosestPossibleInteractable == null)
                {
                    // The laser sees trigger volumes too, as interactables' grab volumes are triggers.
                    LaserHit = null;
                    if (Physics.Raycast(transform.position, transform.forward, out RaycastHit hit, 10f, LaserMask, QueryTriggerInteraction.Collide))
                    {
                        LaserHit = hit.collider;
                        FVRPhysicalObject obj = Input.IsGrabDown ? hit.collider.GetComponentInParent<FVRPhysicalObject>() : null;
                        if (obj != null) RetrieveObject(obj);
                    }
                }
                return;
            }
            if (cur is FVRPhysicalObject) TestQuickBeltDistances();
            bool release = cur.ControlType == FVRInteractionControlType.GrabToggle ? Input.IsGrabDown : Input.IsGrabUp;
            if (!release) { cur.UpdateInteraction(this); return; }
            CurrentInteractable = null;
            FVRQuickBeltSlot slot = CurrentHoveredQuickbeltSlot;
            CurrentHoveredQuickbeltSlot = null;
            if (cur is FVRPhysicalObject p && slot != null) p.EndInteractionIntoInventorySlot(this, slot);
            else cur.EndInteraction(this);
        }

        private void TestQuickBeltDistances()
        {
            CurrentHoveredQuickbeltSlot = null;
            FVRPhysicalObject obj = CurrentInteractable as FVRPhysicalObject;
            FVRPlayerBody body = GM.CurrentPlayerBody;
            if (obj == null || body == null) return;
            float best = 0.15f;
            foreach (FVRQuickBeltSlot s in body.QuickbeltSlots)
            {
                // A slot on the held object itself (a backpack's own slots) is never a target.
                if (s == null || !s.isActiveAndEnabled || s.CurObject != null || s.SizeLimit < obj.Size || s.transform.IsChildOf(obj.transform)) continue;
                float d = Vector3.Distance(s.transform.position, obj.transform.position);
                if (d <= best) { best = d; CurrentHoveredQuickbeltSlot = s; }
            }
        }

        public void RetrieveObject(FVRPhysicalObject obj)
        {
            obj.MoveGrabTo(obj.HandRef, Input.Pos, Input.Rot);
            ForceSetInteractable(obj);
            obj.BeginInteraction(this);
        }

        public void ForceSetInteractable(FVRInteractiveObject o)
        {
            FVRInteractiveObject old = CurrentInteractable;
            CurrentInteractable = o;
            if (old != null && old != o && old.m_hand == this) old.EndInteraction(this);
        }

        public void FlushFilter()
        {
            Input.VelLinearWorld = Vector3.zero;
            m_lastPos = transform.position; m_hasLast = true;
        }
    }

    public class FVRMovementManager : MonoBehaviour
    {
        public enum MovementMode { Teleport, SingleTwoAxis, TwinStick, SlideToTarget, Dash, Armswinger }
        public delegate void SmoothLocoRestrictor(ref Vector3 velocity, ref bool grounded, ref bool changed);
        public MovementMode Mode;
        public FVRViveHand[] Hands;
        public FVRPlayerBody Body;
        public LayerMask LM_TeleCast;
        private bool m_isGrounded;
        private Vector3 m_smoothLocoVelocity;
        private readonly List<SmoothLocoRestrictor> m_restrictors = new List<SmoothLocoRestrictor>();

        public void RegisterSmoothLocoRestrictor(SmoothLocoRestrictor r) { m_restrictors.Add(r); }
        public void DeregisterSmoothLocoRestrictor(SmoothLocoRestrictor r) { m_restrictors.Remove(r); }
        public void CleanupFlagsForModeSwitch() { }
        public void EndGrabPointMove(FVRViveHand hand, Vector3 vel) { m_smoothLocoVelocity = vel; }
        public void ResetNeckPoses() { if (Body != null) Body.UpdatePlayerBodyPositions(); }

        private void Update() { FU(); }

        /// <summary>
        /// Mode is never read here: every mode gets the same grab-point climbing, gravity and
        /// ground snapping, unlike the game, which runs a different locomotion scheme for teleport,
        /// twin-stick, armswinger and the other modes.
        /// </summary>
        private void FU()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            FVRViveHand climb = null;
            if (Hands != null)
                foreach (FVRViveHand h in Hands)
                    if (h != null && h.CurrentInteractable != null && h.CurrentInteractable.DoesFunctionAsGrabPoint()) { climb = h; break; }
            if (climb != null)
            {
                Vector3 move = climb.CurrentInteractable.GetLastGrabHandPos() - climb.Input.Pos;
                transform.position += move;
                m_smoothLocoVelocity = move / dt;
                m_isGrounded = false;
            }
            else
            {
                if (!m_isGrounded) m_smoothLocoVelocity += Physics.gravity * dt;
                bool changed = false;
                foreach (SmoothLocoRestrictor r in m_restrictors.ToArray()) r(ref m_smoothLocoVelocity, ref m_isGrounded, ref changed);
                transform.position += m_smoothLocoVelocity * dt;
                Vector3 rig = transform.position;
                Vector3 head = Body != null && Body.Head != null ? Body.Head.position : rig;
                float length = 0.5f + Mathf.Max(0f, -m_smoothLocoVelocity.y * dt) + 0.02f;
                if (Physics.Raycast(new Vector3(head.x, rig.y + 0.5f, head.z), Vector3.down, out RaycastHit hit, length, LM_TeleCast, QueryTriggerInteraction.Ignore))
                {
                    if (m_smoothLocoVelocity.y <= 0f)
                    {
                        rig.y = hit.point.y; transform.position = rig;
                        m_isGrounded = true; m_smoothLocoVelocity.y = 0f;
                    }
                }
                else m_isGrounded = false;
            }
            if (Body != null) Body.UpdatePlayerBodyPositions();
        }

        public void TeleportToPoint(Vector3 point, bool isAbsolute, Vector3 lookDir)
        {
            if (isAbsolute) transform.position = point;
            else
            {
                Transform head = Body != null && Body.Head != null ? Body.Head : transform;
                Vector3 f = head.forward;
                if (f.x * f.x + f.z * f.z > 1e-8f && lookDir.x * lookDir.x + lookDir.z * lookDir.z > 1e-8f)
                {
                    float angle = (Mathf.Atan2(lookDir.x, lookDir.z) - Mathf.Atan2(f.x, f.z)) * Mathf.Rad2Deg;
                    Quaternion turn = Quaternion.AngleAxis(angle, Vector3.up);
                    Vector3 pivot = head.position;
                    transform.SetPositionAndRotation(pivot + turn * (transform.position - pivot), turn * transform.rotation);
                }
                Vector3 hp = head.position, rig = transform.position;
                transform.position = new Vector3(rig.x + point.x - hp.x, point.y, rig.z + point.z - hp.z);
            }
            if (Body != null) Body.UpdatePlayerBodyPositions();
        }
    }
}
