/*
 * Ties the player to a grabbable anchor with a rope worn in a backpack slot, and reshapes
 * smooth-locomotion velocity so the player can swing, hang, reel or slide along a rail. The
 * carabiner moves through five states: docked, placing (held in a hand), flying (stepped in
 * FixedUpdate), attached, and returning (pulled home in LateUpdate). While attached,
 * BeforeMovement takes a snapshot of the anchor, belt contacts and arm motion. RestrictVelocity,
 * registered as a smooth-loco restrictor, rewrites the velocity, and AfterMovement pulls the body
 * back inside the allowed length and updates LockedLength. The static Active and Placing fields
 * keep a second harness from attaching or placing while one is in use.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;
using quaternion.MrZippy.Core;

namespace quaternion.MrZippy
{
    public sealed class ZippyHarness : PlayerBackPack
    {
        /// <summary>
        /// Radius in metres of the small sphere swept and overlapped around the player harness
        /// point to keep the belt out of level geometry.
        /// </summary>
        private const float BeltRadius = 0.045f;
        public const string ItemId = "quaternion_MrZippy";
        /// <summary>
        /// Feed point of the rope on the kit itself; KitFeedOrigin maps it through TargetPoint, and
        /// both CanAttach and LateUpdate do nothing useful without it.
        /// </summary>
        public Transform RopeExit;
        /// <summary>
        /// Parent and pose for the docked carabiner when the harness is not carried, and the
        /// RestPosition in that case.
        /// </summary>
        public Transform Dock;
        public Transform RetrievalPoint;
        public GameObject HarnessPointPrefab;
        public ZippyCarabiner Carabiner;
        /// <summary>
        /// Drawn each LateUpdate from GetRopePoints: harness point, any rope rests, then the
        /// carabiner rope position.
        /// </summary>
        public LineRenderer Rope;
        /// <summary>
        /// Two-point line from KitFeedOrigin to the harness display feed; its texture offset
        /// continues from the main rope's offset.
        /// </summary>
        public LineRenderer FeedRope;
        public ZippyRopeGrip RopeGrip;
        public ZippyAudio Audio;
        /// <summary>
        /// The harness's own grab box, and its authored center and size, cached in Awake so
        /// FVRUpdate can move it while worn and restore it afterwards.
        /// </summary>
        private BoxCollider bodyGrabVolume;
        private Vector3 bodyGrabCenter;
        private Vector3 bodyGrabSize;

        /// <summary>
        /// Harness whose carabiner is attached; set in TryAttach and cleared in Disconnect.
        /// CanAttach and CanExtract refuse while another harness holds it.
        /// </summary>
        internal static ZippyHarness Active;
        /// <summary>
        /// Harness whose carabiner is in a hand; set in Extract and cleared by
        /// ReleasePlacementHand.
        /// </summary>
        internal static ZippyHarness Placing;

        /// <summary>
        /// Attached object and its grab collider; the attach point and carabiner rotation are
        /// stored in the anchor's local space so they follow a moving anchor.
        /// </summary>
        private FVRInteractiveObject anchor;
        private Collider anchorVolume;
        private Vector3 anchorLocalPoint;
        private Quaternion anchorLocalRotation;
        /// <summary>
        /// Anchor world point at the previous sample; BeforeMovement finite-differences it into
        /// anchorVelocity.
        /// </summary>
        private Vector3 lastAnchor;
        private Vector3 anchorVelocity;
        /// <summary>
        /// Snapshot taken in BeforeMovement and read by RestrictVelocity and the breakaway test in
        /// AfterMovement.
        /// </summary>
        private Vector3 beforePoint;
        private Vector3 beforeAnchor;
        private float beforeRoutedLength;
        /// <summary>
        /// True only between BeforeMovement and AfterMovement of the same step; RestrictVelocity
        /// ignores calls outside that window.
        /// </summary>
        private bool movementPrepared;
        private Vector3 throwVelocity;
        private float airborneTime;
        /// <summary>
        /// Per-step flags: a hand is on another grab point, the player is grounded, and the hands
        /// are pulling away from the rope.
        /// </summary>
        private bool usingOtherGrab;
        private bool stepGrounded;
        private bool climbingOutward;
        private float lastArmTime;
        private float retrieveSpeed;
        private Vector3 retrieveOffset;
        /// <summary>
        /// Last rope length seen while placing, so LateUpdate can report only the change to the
        /// audio.
        /// </summary>
        private float heldRopeLength;
        private bool lastGrippyUnlocked;
        /// <summary>
        /// Time accumulated while a flying support shell pulls against a blocked belt; reaching
        /// 0.15 s breaks the tether.
        /// </summary>
        private float blockedShellSeconds;
        /// <summary>
        /// Rope path with its rests; created lazily by EnsureRoutes, so every reader calls that
        /// first.
        /// </summary>
        private ZippyRopeRoute upperRoute;
        /// <summary>
        /// Set when a solver already ran in RestrictVelocity, so AfterMovement does not solve the
        /// same step twice.
        /// </summary>
        private bool routedSolved;
        private float slideSpeed;
        private bool slideSolved;
        private readonly ArmMomentum arms = new ArmMomentum();
        /// <summary>
        /// Frame number of the last arm sample; -1 means there is no previous sample, so the next
        /// one uses Time.deltaTime.
        /// </summary>
        private int lastArmFrame = -1;
        private readonly List<Vector3> ropePoints = new List<Vector3>();
        /// <summary>
        /// Velocity degrees for the routed solver. Indices 0 to 2 are the player's translation,
        /// then an optional rail degree, then six per dynamic body (three linear, three angular).
        /// </summary>
        private readonly List<RopeDegree> ropeDegrees = new List<RopeDegree>();

        /// <summary>
        /// Harness point position after the last collision pass; the next pass sweeps from here.
        /// </summary>
        private Vector3 lastSafeBelt;
        private Vector3 beltNormal;
        private Vector3 beltContact;
        private Collider beltCollider;
        private bool beltTracked;
        /// <summary>
        /// Distinct belt contacts from the latest collision pass, consumed by ResolveBeltVelocity
        /// and BeltBlocksPull.
        /// </summary>
        private readonly List<BeltContact> beltContacts = new List<BeltContact>();
        /// <summary>
        /// Impulse gathered from held-gun collisions, the time of the last one, and a window during
        /// which new ones are ignored.
        /// </summary>
        private Vector3 pendingGunImpulse;
        private float gunReactionTime;
        private float ignoreGunUntil;
        internal int GunContactImpulses { get; private set; }

        /// <summary>
        /// Skips a contact when the same collider already has a normal within about 18 degrees (dot
        /// above 0.95), so one surface is not counted twice in the velocity passes.
        /// </summary>
        private void BeltContactAt(Collider collider, Vector3 normal, Vector3 point)
        {
            for (int i = 0; i < beltContacts.Count; i++)
                if (beltContacts[i].Collider == collider && Vector3.Dot(beltContacts[i].Normal, normal) > 0.95f) return;
            beltContacts.Add(new BeltContact { Collider = collider, Normal = normal, Point = point });
        }

        /// <summary>
        /// Clearing beltTracked makes the next ResolveBeltCollision skip the sweep and start from
        /// the current point instead of the old safe point.
        /// </summary>
        private void ResetBeltCollision()
        {
            beltTracked = false;
            beltCollider = null;
            beltNormal = Vector3.zero;
            beltContacts.Clear();
            if (PlayerHarnessPoint.Instance != null) PlayerHarnessPoint.Instance.CollisionOffset = Vector3.zero;
        }

        /// <summary>
        /// Two phases: first sweep the belt sphere from the last safe point to the current
        /// unconstrained point, sliding along at most three surfaces; then push it out of overlaps
        /// in up to three passes. The rig is moved by the resulting correction, limited by a body
        /// capsule cast, and any remainder is stored as the harness point's CollisionOffset.
        /// </summary>
        internal void ResolveBeltCollision(FVRMovementManager manager)
        {
            PlayerHarnessPoint point = PlayerHarnessPoint.Instance;
            // While the harness point is being adjusted, all collision state is dropped and no
            // correction is applied.
            if (point == null || point.IsAdjusting) { ResetBeltCollision(); return; }
            EnsureRoutes();
            Vector3 before = point.UnconstrainedPosition;
            Vector3 safe = before;
            beltCollider = null;
            beltNormal = Vector3.zero;
            beltContacts.Clear();

            Vector3 pathOffset = before - lastSafeBelt;
            // The sweep runs only for moves under 2 m with a nonzero length. A jump of 2 m or more
            // goes straight to depenetration from the new point.
            if (beltTracked && pathOffset.magnitude < 2f && pathOffset.sqrMagnitude > 1e-08f)
            {
                Vector3 source = lastSafeBelt;
                Vector3 target = before;
                for (int iterations = 0; iterations < 3; iterations++)
                {
                    Vector3 delta = target - source;
                    if (delta.sqrMagnitude < 1e-8f) break;
                    float distance = delta.magnitude;
                    Collider hit = null; Vector3 contactNormal = Vector3.zero; Vector3 contactPoint = Vector3.zero;
                    // Of all hits, only the nearest eligible one whose normal faces against the
                    // motion is kept; back faces and surfaces being left are skipped.
                    int count = upperRoute.SphereCast(source, BeltRadius, delta.normalized, delta.magnitude);
                    for (int i = 0; i < count; i++)
                    {
                        RaycastHit h = upperRoute.Hits[i];
                        if (h.distance >= distance || Vector3.Dot(delta, h.normal) >= 0f || !upperRoute.Eligible(h.collider)) continue;
                        // Stops 3 mm short of the surface so the next cast does not start in
                        // contact.
                        distance = Mathf.Max(0f, h.distance - 0.003f);
                        contactNormal = h.normal;
                        hit = h.collider;
                        contactPoint = h.point;
                    }
                    // With no hit the rest of the move is free. If all three iterations hit, the
                    // belt stays at the last contact and the leftover motion is dropped.
                    if (hit == null) { source = target; break; }
                    beltCollider = hit; beltNormal = contactNormal; beltContact = contactPoint;
                    BeltContactAt(hit, contactNormal, contactPoint);
                    // Slide step: move to the contact, then project what is left of the motion
                    // onto the contact plane. Example: moving 1 m straight into a wall hit at 0.4
                    // m advances 0.397 m. The remaining 0.603 m is fully along the normal and
                    // projects to zero, so the next iteration breaks.
                    source += delta.normalized * distance;
                    target = source + Vector3.ProjectOnPlane(target - source, contactNormal);
                }
                safe = source;
            }

            // The overlap radius includes an 8 mm margin, so surfaces just touching are recorded
            // as contacts even when they cause no push.
            for (int iterations = 0; iterations < 3; iterations++)
            {
                bool moved = false;
                int overlapCount = upperRoute.OverlapSphere(safe, BeltRadius + 0.008f);
                for (int i = 0; i < overlapCount; i++)
                {
                    Collider c = upperRoute.Overlaps[i];
                    if (!upperRoute.Eligible(c) || !BeltPenetration(c, safe, out Vector3 correction, out Vector3 normal, out Vector3 contact)) continue;
                    safe += correction;
                    beltCollider = c; beltNormal = normal; beltContact = contact;
                    // A contact inside the margin gives a zero correction, so it is recorded but
                    // does not count as movement for repeating the pass.
                    moved |= correction.sqrMagnitude > 1e-9f;
                    BeltContactAt(c, normal, contact);
                }
                if (!moved) break;
            }

            Vector3 move = safe - before;
            if (move.sqrMagnitude > 1e-8f)
            {
                // The body capsule may shorten the move; the belt correction is then only partly
                // applied to the rig.
                Vector3 safeMove = SafeBeltCorrection(manager, move);
                manager.transform.position += safeMove;
                manager.Body.UpdatePlayerBodyPositions();
                manager.ResetNeckPoses();
                // Read after the rig and body have been updated, so the offset is measured from
                // the harness point's updated unconstrained position.
                point.CollisionOffset = safe - point.UnconstrainedPosition;
            }
            else point.CollisionOffset = Vector3.zero;
            // Taken after the offset is set, so the next sweep starts from where the belt was
            // finally placed.
            lastSafeBelt = point.Position;
            beltTracked = true;
        }

        /// <summary>
        /// Casts a 0.15 m capsule from the neck down to 0.25 m above the rig origin along the move.
        /// The move is shortened to 5 mm before the nearest eligible surface that faces against it.
        /// </summary>
        private Vector3 SafeBeltCorrection(FVRMovementManager manager, Vector3 move)
        {
            float distance = move.magnitude;
            if (distance < 1e-5f) return move;
            Vector3 neck = manager.Body.NeckJointTransform.position;
            Vector3 feet = new Vector3(neck.x, manager.transform.position.y + 0.25f, neck.z);
            int count = upperRoute.CapsuleCast(neck, feet, 0.15f, move / distance, distance + 0.005f);
            for (int i = 0; i < count; i++)
            {
                RaycastHit h = upperRoute.Hits[i];
                if (Vector3.Dot(h.normal, move) >= 0f || !upperRoute.Eligible(h.collider)) continue;
                // A zero-distance hit means the capsule already overlaps. It is ignored when the
                // penetration direction points along the move, so a body already in contact can
                // still move away from it.
                if (h.distance <= 1e-5f && LeavingCapsuleContact(h.collider, neck, feet, move)) continue;
                distance = Mathf.Min(distance, Mathf.Max(0f, h.distance - 0.005f));
            }
            // The direction is kept and only the length changes; with no blocking hit the full
            // move comes back.
            return move.normalized * distance;
        }

        /// <summary>
        /// Rebuilds the cast capsule as a trigger with a 0.155 m radius and its height padded by
        /// two radii, so the cap centres sit at neck and feet. It is oriented from up to the
        /// neck-feet axis, and the method reports whether the separation direction agrees with the
        /// move.
        /// </summary>
        private bool LeavingCapsuleContact(Collider c, Vector3 neck, Vector3 feet, Vector3 move)
        {
            EnsureCollisionQuery();
            collisionCapsule.radius = 0.155f;
            collisionCapsule.height = Vector3.Distance(neck, feet) + 0.31f;
            collisionCapsule.direction = 1;
            return Physics.ComputePenetration(collisionCapsule, (neck + feet) * 0.5f, Quaternion.FromToRotation(Vector3.up, neck - feet),
                c, c.transform.position, c.transform.rotation, out Vector3 direction, out float _) && Vector3.Dot(direction, move) > 0f;
        }

        /// <summary>
        /// Belt sphere test with an 8 mm proximity margin; see SpherePenetration for how the margin
        /// is removed from the correction.
        /// </summary>
        private bool BeltPenetration(Collider c, Vector3 center, out Vector3 correction, out Vector3 normal, out Vector3 contact)
        {
            return SpherePenetration(c, center, BeltRadius, 0.008f, out correction, out normal, out contact);
        }

        /// <summary>
        /// Three Gauss-Seidel passes over all belt contacts remove approaching velocity. Each pass
        /// can also push dynamic bodies, so calling it changes those bodies too.
        /// </summary>
        internal Vector3 ResolveBeltVelocity(Vector3 velocity)
        {
            for (int i = 0; i < 3; i++) foreach (BeltContact contact in beltContacts) velocity = ResolveSurfaceVelocity(velocity, contact, TotalSimulatedMass);
            return velocity;
        }

        /// <summary>
        /// True when any contact normal opposes the given direction with a dot below -0.2, meaning
        /// a surface is in the way of the pull.
        /// </summary>
        private bool BeltBlocksPull(Vector3 toward)
        {
            foreach (BeltContact contact in beltContacts) if (contact.Collider != null && Vector3.Dot(contact.Normal, toward) < -0.2f) return true;
            return false;
        }

        /// <summary>
        /// Impulse-based contact response. It takes the velocity relative to the surface point
        /// along the normal, and if that is approaching, applies lambda = -vn / (1/m + body inverse
        /// mass) as equal and opposite impulses. Example: with 82 kg, a static wall and vn = -1
        /// m/s, lambda is 82, so the player gains 1 m/s along n and the normal speed becomes zero.
        /// </summary>
        private Vector3 ResolveSurfaceVelocity(Vector3 velocity, BeltContact contact, float mass)
        {
            Collider c = contact.Collider;
            Vector3 n = contact.Normal;
            Vector3 point = contact.Point;
            // Normals shorter than about 0.7 are treated as missing, and the velocity is returned
            // unchanged.
            if (c == null || n.sqrMagnitude < 0.5f) return velocity;
            Rigidbody body = c.attachedRigidbody;
            Vector3 surface = body != null ? body.GetPointVelocity(point) : Vector3.zero;
            float pointNormal = Vector3.Dot(velocity - surface, n);
            if (pointNormal >= 0f) return velocity;
            float response = 1f / mass;
            float inverse = response;
            Vector3 radius = Vector3.zero, angular = Vector3.zero, translation = Vector3.zero;
            Quaternion axes = Quaternion.identity;
            if (body != null && !body.isKinematic)
            {
                // The principal inertia frame in world space; the lever arm term is expressed in
                // it so the diagonal inertiaTensor can be applied axis by axis.
                axes = body.rotation * body.inertiaTensorRotation;
                radius = point - body.worldCenterOfMass;
                Vector3 local = Quaternion.Inverse(axes) * Vector3.Cross(radius, n), tensor = body.inertiaTensor;
                // Any rotation-freeze bit removes all angular response, not just the frozen axis.
                bool exactAngles = (body.constraints & RigidbodyConstraints.FreezeRotation) == 0;
                for (int axis = 0; axis < 3; axis++)
                {
                    angular[axis] = exactAngles && tensor[axis] > 1e-7f ? local[axis] / tensor[axis] : 0f;
                    RigidbodyConstraints freeze = axis == 0 ? RigidbodyConstraints.FreezePositionX : axis == 1 ? RigidbodyConstraints.FreezePositionY : RigidbodyConstraints.FreezePositionZ;
                    // A frozen position axis takes no impulse; the body mass is floored at 1 g to
                    // avoid dividing by zero.
                    translation[axis] = (body.constraints & freeze) != 0 ? 0f : n[axis] / Mathf.Max(0.001f, body.mass);
                }
                // Adds the body's effective inverse mass along n (linear plus angular) to the
                // player's own.
                inverse += Vector3.Dot(n, translation) + Vector3.Dot(local, angular);
            }
            float lambda = -pointNormal / inverse;
            if (body != null && !body.isKinematic)
            {
                body.velocity -= translation * lambda;
                body.angularVelocity -= axes * angular * lambda;
                body.WakeUp();
            }
            // A kinematic body keeps its point velocity as the surface velocity but receives no
            // impulse; the player takes the full correction.
            return velocity + n * (lambda * response);
        }

        /// <summary>
        /// Puts a ZippyGunContact on the root rigidbody of each held physical object other than
        /// this harness, reusing an existing one. Its collisions then report to GunContact with
        /// this harness as owner.
        /// </summary>
        private void TrackHeldGuns(FVRMovementManager manager)
        {
            if (MrZippyPlugin.GunWallReaction != null && !MrZippyPlugin.GunWallReaction.Value) return;
            foreach (FVRViveHand hand in manager.Hands)
            {
                FVRInteractiveObject held = hand != null ? hand.CurrentInteractable : null;
                FVRPhysicalObject firearm = held != null ? held.GetComponentInParent<FVRPhysicalObject>() : null;
                if (firearm == null || firearm.RootRigidbody == null || (!firearm.IsHeld && !firearm.IsAltHeld) || firearm is ZippyHarness) continue;
                GameObject body = firearm.RootRigidbody.gameObject;
                ZippyGunContact track = body.GetComponent<ZippyGunContact>();
                if (track == null) track = body.AddComponent<ZippyGunContact>();
                track.HeldObject = firearm;
                track.Owner = this;
            }
        }

        /// <summary>
        /// Accepts a held-object collision only while attached, carried, airborne, not on another
        /// grab point, past the ignore window, and with the setting on. The other collider must be
        /// solid, not part of the held object, static or kinematic, and on the teleport layer mask.
        /// </summary>
        internal void GunContact(FVRPhysicalObject firearm, Collision collision)
        {
            FVRMovementManager manager = GM.CurrentMovementManager;
            if (State != HarnessState.Attached || !PlayerCarried || !Supported(manager) || firearm == null || (!firearm.IsHeld && !firearm.IsAltHeld) || Time.time < ignoreGunUntil || NativeMovement.IsGrounded(manager) || usingOtherGrab || (MrZippyPlugin.GunWallReaction != null && !MrZippyPlugin.GunWallReaction.Value)) return;
            Collider c = collision.collider;
            if (c == null || c.isTrigger || c.attachedRigidbody == firearm.RootRigidbody || (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic) || (manager.LM_TeleCast.value & (1 << c.gameObject.layer)) == 0) return;
            float load = TotalSimulatedMass;
            Vector3 impulse = collision.impulse;
            Vector3 normal = Vector3.zero;
            // The impulse is flipped to point along the summed contact normals, so it always
            // pushes the player away from the surface.
            foreach (ContactPoint point in collision.contacts) normal += point.normal;
            if (normal.sqrMagnitude < 1e-8f) return;
            if (Vector3.Dot(impulse, normal) < 0f) impulse = -impulse;
            // Rejects non-finite, negligible, or very large impulses; at the default 82 kg the cap
            // is 656 N·s.
            if (!Core(impulse).Finite || impulse.sqrMagnitude < 1e-8f || impulse.magnitude > load * 8f) return;
            // Impulses closer than 0.15 s apart add up; an older leftover is discarded first. The
            // sum is capped at the same 8 × mass.
            if (Time.time - gunReactionTime > 0.15f) pendingGunImpulse = Vector3.zero;
            pendingGunImpulse = Vector3.ClampMagnitude(pendingGunImpulse + impulse, TotalSimulatedMass * 8f);
            gunReactionTime = Time.time;
            GunContactImpulses++;
        }

        /// <summary>
        /// Turns the pending impulse into a one-time velocity change by dividing by the simulated
        /// mass. Example: 41 N·s at 82 kg gives 0.5 m/s. It is zero when stale, grounded or on
        /// another grab, and the pending value is always cleared.
        /// </summary>
        private Vector3 TakeGunReaction()
        {
            Vector3 impulse = Time.time - gunReactionTime <= 0.15f && !stepGrounded && !usingOtherGrab ? pendingGunImpulse : Vector3.zero;
            pendingGunImpulse = Vector3.zero;
            return MrZippyPlugin.GunWallReaction != null && !MrZippyPlugin.GunWallReaction.Value ? Vector3.zero : impulse / TotalSimulatedMass;
        }

        /// <summary>
        /// Also opens a 0.12 s window in which GunContact ignores new impulses.
        /// </summary>
        private void ResetGunReaction()
        {
            pendingGunImpulse = Vector3.zero;
            ignoreGunUntil = Time.time + 0.12f;
        }
        /// <summary>
        /// Prefers the attached harness, then the placing one, then the first carried and enabled
        /// harness in Instances; null when none is carried.
        /// </summary>
        internal static ZippyHarness Carried
        {
            get
            {
                if (Active != null && Active.PlayerCarried && Active.isActiveAndEnabled) return Active;
                if (Placing != null && Placing.PlayerCarried && Placing.isActiveAndEnabled) return Placing;
                foreach (ZippyHarness harness in Instances) if (harness != null && harness.PlayerCarried && harness.isActiveAndEnabled) return harness;
                return null;
            }
        }
        /// <summary>
        /// Every live harness; added in Awake and removed in OnDestroy.
        /// </summary>
        internal static readonly List<ZippyHarness> Instances = new List<ZippyHarness>();
        public HarnessState State { get; private set; }
        public bool LineLocked { get; private set; }
        /// <summary>
        /// True while attached to a grippy point whose owner is not attached, or to a shell that is
        /// not planted. The line then behaves as unlocked whatever the lock settings.
        /// </summary>
        public bool GrippyForcesUnlocked
        {
            get
            {
                GrippyClimbPoint grippy = anchor as GrippyClimbPoint;
                SupportShellAnchor shell = anchor as SupportShellAnchor;
                return State == HarnessState.Attached &&
                    ((grippy != null && grippy.Owner != null && !grippy.Owner.IsAttached) ||
                     (shell != null && !shell.Planted));
            }
        }
        public bool HasLockOverride
        {
            get { return (RopeGrip != null && RopeGrip.HasLockOverride) ||
                    (PlayerHarnessPoint.Instance != null && PlayerHarnessPoint.Instance.HasLockOverride); }
        }
        /// <summary>
        /// Without an override, the line is locked if the rope grip holds a captured force or
        /// LineLocked is set. With an override, the saved LineLocked is inverted and capture is
        /// ignored. Example: LineLocked true plus an override gives unlocked. A grippy-forced
        /// unlock wins over both.
        /// </summary>
        public bool EffectiveLineLocked
        {
            get
            {
                return !GrippyForcesUnlocked && (!HasLockOverride ? (RopeGrip != null && RopeGrip.ForceCaptured) || LineLocked : !LineLocked);
            }
        }
        /// <summary>
        /// Where the docked or returning carabiner rests: the harness point when carried, else the
        /// dock.
        /// </summary>
        public Vector3 RestPosition { get { return PlayerCarried ? TetherOrigin : Dock.position; } }
        public float LockedLength { get; private set; }
        public FVRViveHand PlacementHand { get; private set; }
        private Vector3 armReaction;
        /// <summary>
        /// The player harness point when carried, otherwise the kit's own feed point; every rope
        /// length is measured from here.
        /// </summary>
        public Vector3 TetherOrigin
        {
            get
            {
                PlayerHarnessPoint point = PlayerCarried ? PlayerHarnessPoint.Ensure() : null;
                return point != null ? point.Position : KitFeedOrigin;
            }
        }
        public Vector3 KitFeedOrigin
        {
            get { return RopeExit != null ? TargetPoint(RopeExit) : transform.position; }
        }
        /// <summary>
        /// Frame the retrieval offset is stored in, so a returning carabiner follows the player's
        /// turning.
        /// </summary>
        private Quaternion RetrieveFrameRotation { get { return PlayerCarried ? PlayerHarnessPoint.Ensure().FrameRotation : Dock.rotation; } }
        internal bool UsesAnchor(FVRInteractiveObject target) { return State == HarnessState.Attached && anchor == target; }
        /// <summary>
        /// Rope limit in metres; 30 when the config entry is absent.
        /// </summary>
        internal float MaximumLength { get { return MrZippyPlugin.MaximumLength != null ? MrZippyPlugin.MaximumLength.Value : 30f; } }
        /// <summary>
        /// Held in a hand, or sitting in a usable backpack slot that belongs to the current player
        /// body.
        /// </summary>
        internal bool PlayerCarried
        {
            get
            {
                return IsHeld || (QuickbeltSlot != null && CanUseSlot(QuickbeltSlot) &&
                    GM.CurrentPlayerBody != null && GM.CurrentPlayerBody.IsSlotInternal(QuickbeltSlot));
            }
        }
        /// <summary>
        /// Only these three smooth-locomotion modes are handled; any other mode makes
        /// ValidAttachment fail, and the carabiner is retrieved.
        /// </summary>
        internal static bool Supported(FVRMovementManager manager)
        {
            return manager != null && (manager.Mode == FVRMovementManager.MovementMode.TwinStick ||
                manager.Mode == FVRMovementManager.MovementMode.SingleTwoAxis ||
                manager.Mode == FVRMovementManager.MovementMode.SlideToTarget);
        }
        /// <summary>
        /// Starts docked, brake released and line locked, and registers in Instances before any
        /// other member runs.
        /// </summary>
        public override void Awake()
        {
            base.Awake();
            State = HarnessState.Docked;
            BrakeOn = false;
            LineLocked = true;
            Instances.Add(this);
            if (Carabiner != null) Carabiner.Harness = this;
            bodyGrabVolume = GetComponent<BoxCollider>();
            if (bodyGrabVolume != null) { bodyGrabCenter = bodyGrabVolume.center; bodyGrabSize = bodyGrabVolume.size; }
        }

        /// <summary>
        /// While worn and not in a hand, the grab box is moved to the quickbelt pose and shrunk to
        /// 16 × 18 × 16 cm; otherwise the authored box is restored.
        /// </summary>
        public override void FVRUpdate()
        {
            base.FVRUpdate();
            if (bodyGrabVolume == null) return;
            bool worn = !IsHeld && PlayerCarried && QuickbeltSlot != null;
            bodyGrabVolume.center = worn ? transform.InverseTransformPoint(QBPoseOverride.position) : bodyGrabCenter;
            bodyGrabVolume.size = worn ? new Vector3(0.16f, 0.18f, 0.16f) : bodyGrabSize;
        }

        /// <summary>
        /// Pull-out is allowed only from the dock while carried, with the hand within the carabiner
        /// pickup radius (9 cm by default), and with no other harness placing or attached.
        /// </summary>
        internal bool CanExtract(FVRViveHand hand)
        {
            float radius = Carabiner != null ? Carabiner.PickupRadius : 0.09f;
            return isActiveAndEnabled && State == HarnessState.Docked && PlayerCarried && Carabiner != null && Dock != null &&
                (Placing == null || Placing == this) && (Active == null || Active == this) &&
                Vector3.Distance(hand.Input.Pos, Carabiner.PickupPosition) < radius;
        }
        internal bool NearAttachedCarabiner(FVRViveHand hand)
        {
            float radius = Carabiner != null ? Carabiner.PickupRadius : 0.09f;
            return State == HarnessState.Attached && Carabiner != null && Vector3.Distance(hand.Input.Pos, Carabiner.PickupPosition) < radius;
        }
        /// <summary>
        /// Only backpack-type slots of at least Large size qualify, and never a slot affixed to
        /// this harness.
        /// </summary>
        internal bool CanUseSlot(FVRQuickBeltSlot slot)
        {
            return slot != null && slot.GetAffixedTo() != this && slot.SizeLimit >= FVRPhysicalObject.FVRPhysicalObjectSize.Large &&
                slot.Type == FVRQuickBeltSlot.QuickbeltSlotType.Backpack;
        }
        /// <summary>
        /// Unsuitable slots are refused without changing anything; a null slot, meaning removal,
        /// always passes.
        /// </summary>
        public override void SetQuickBeltSlot(FVRQuickBeltSlot slot)
        {
            if (slot != null && !CanUseSlot(slot)) return;
            QBSlotType = FVRQuickBeltSlot.QuickbeltSlotType.Backpack;
            base.SetQuickBeltSlot(slot);
        }
        /// <summary>
        /// When carried, maps the point by the offset and rotation between the current grab pose
        /// and the target pose, giving its position at the pose target rather than the current
        /// transform.
        /// </summary>
        private Vector3 TargetPoint(Transform point)
        {
            if (!PlayerCarried) return point.position;
            Quaternion deltaRotation = GetRotTarget() * Quaternion.Inverse(GetGrabRot());
            return GetPosTarget() + deltaRotation * (point.position - GetGrabPos());
        }
        /// <summary>
        /// Works only while attached with the rope grip in manual mode and no grippy-forced unlock.
        /// A hand reel queues the amount; otherwise the length changes at once, clamped by
        /// TetherMath against MaximumLength.
        /// </summary>
        internal void AdjustRope(float amount)
        {
            if (State != HarnessState.Attached || GrippyForcesUnlocked || RopeGrip == null || !RopeGrip.ManualActive) return;
            if (RopeGrip.UsesHandReel)
            {
                RopeGrip.QueueAdjustment(amount);
            }
            else
            {
                float before = LockedLength;
                LockedLength = TetherMath.AdjustLength(before, amount, MaximumLength);
                if (Audio != null) Audio.RopeAdjusted(LockedLength - before);
            }
        }
        /// <summary>
        /// Pulling out an attached carabiner first disconnects it, then forces it into the hand as
        /// the placing carabiner with its gate open.
        /// </summary>
        internal void Extract(FVRViveHand hand)
        {
            if (State == HarnessState.Attached)
            {
                if (Audio != null) Audio.Click(Audio.Detachment);
                Disconnect();
            }
            State = HarnessState.Placing;
            Placing = this;
            PlacementHand = hand;
            // Unparented with its world pose kept, so it does not jump when leaving the dock.
            Carabiner.transform.SetParent(null, true);
            hand.ForceSetInteractable(Carabiner);
            Carabiner.BeginInteraction(hand);
            Carabiner.Follow(hand);
            // Starts the running length so the first audio update in LateUpdate reports only real
            // change.
            heldRopeLength = Mathf.Min(MaximumLength, Vector3.Distance(TetherOrigin, Carabiner.RopePosition));
            Carabiner.SetGate(true);
            // Clears this frame's grab and trigger edges, so later code reading the hand input
            // does not see a new press.
            SuppressPlacementGrab(hand);
        }

        /// <summary>
        /// Follows the hand until the trigger is released. On release it attaches if a volume is
        /// under the clip point; otherwise it throws when the hand is fast enough (0.7 m/s by
        /// default) and inside rope range, else retrieves.
        /// </summary>
        internal void PlacementInput(FVRViveHand hand)
        {
            if (!PlayerCarried || Carabiner == null) { Retrieve(); return; }
            Carabiner.Follow(hand);
            if (hand.Input.TriggerUp || !hand.Input.TriggerPressed)
            {
                FVRInteractiveObject target; Collider volume; Vector3 point;
                if (FindHeldAttachment(out target, out volume, out point) && TryAttach(target, volume, point)) { ReleasePlacementHand(); Carabiner.SetGate(false); }
                else
                {
                    Vector3 throwVelocity = hand.Input.VelLinearWorld;
                    float minimum = MrZippyPlugin.ThrowMinimumSpeed != null ? MrZippyPlugin.ThrowMinimumSpeed.Value : 0.7f;
                    // `point` is the clip point written by FindHeldAttachment even when no target
                    // was found.
                    if (throwVelocity.sqrMagnitude >= minimum * minimum && Vector3.Distance(TetherOrigin, point) < MaximumLength) Throw(throwVelocity); else Retrieve();
                }
            }
            SuppressPlacementGrab(hand);
        }

        /// <summary>
        /// `point` starts at the clip point, or the carabiner origin, and GrabVolumes.FindHeld may
        /// replace it; the result also requires CanAttach.
        /// </summary>
        internal bool FindHeldAttachment(out FVRInteractiveObject target, out Collider volume, out Vector3 point)
        {
            target = null; volume = null;
            point = Carabiner.ClipPoint != null ? Carabiner.ClipPoint.position : Carabiner.transform.position;
            return State == HarnessState.Placing && PlacementHand != null &&
                GrabVolumes.FindHeld(PlacementHand.Input.Pos, point, out target, out volume, out point) &&
                CanAttach(target, volume, point);
        }

        private static void SuppressPlacementGrab(FVRViveHand hand)
        {
            hand.Input.IsGrabDown = false; hand.Input.IsGrabUp = false; hand.Input.TriggerDown = false;
        }
        /// <summary>
        /// For grippy points and shells the point is snapped onto the volume. The current distance
        /// becomes LockedLength, so the rope starts exactly taut, and the restrictor is registered
        /// on the current movement manager.
        /// </summary>
        internal bool TryAttach(FVRInteractiveObject target, Collider volume, Vector3 point)
        {
            volume = GrabVolumes.AttachmentVolume(target, volume);
            if ((target is GrippyClimbPoint || target is SupportShellAnchor) && volume != null) point = volume.ClosestPoint(point);
            if (!CanAttach(target, volume, point)) return false;
            FVRMovementManager manager = GM.CurrentMovementManager;
            float length = Vector3.Distance(TetherOrigin, point);
            LockedLength = length;
            blockedShellSeconds = 0f;
            LineLocked = true;
            slideSpeed = 0f;
            anchor = target;
            anchorVolume = volume;
            // The point and rotation are stored relative to the anchor, so AnchorPoint and the
            // carabiner pose track it as it moves.
            anchorLocalPoint = target.transform.InverseTransformPoint(point);
            anchorLocalRotation = Quaternion.Inverse(target.transform.rotation) * Carabiner.transform.rotation;
            lastAnchor = point;
            anchorVelocity = Vector3.zero;
            State = HarnessState.Attached;
            // Synchronized here so RefreshGrippyMode does not see a change on the first frame.
            lastGrippyUnlocked = GrippyForcesUnlocked;
            Active = this;
            movement = manager;
            arms.Reset();
            lastArmFrame = -1;
            movement.RegisterSmoothLocoRestrictor(RestrictVelocity);
            Carabiner.transform.SetParent(null, true);
            Carabiner.OrientAttached(point, TetherOrigin, target.transform.rotation * anchorLocalRotation);
            if (Audio != null) Audio.Click(Audio.Attachment);
            return true;
        }

        /// <summary>
        /// Also requires a rope exit and a distance the TetherMath limit accepts against
        /// MaximumLength.
        /// </summary>
        private bool CanAttach(FVRInteractiveObject target, Collider volume, Vector3 point)
        {
            return PlayerCarried && Supported(GM.CurrentMovementManager) && GrabVolumes.CanAttachTo(target) &&
                volume != null && volume.enabled &&
                (Active == null || Active == this) && RopeExit != null &&
                TetherMath.CanAttach(Vector3.Distance(TetherOrigin, point), MaximumLength);
        }

        internal void ToggleLineLock()
        {
            ChangeSavedLock(true);
        }

        /// <summary>
        /// Flips the saved lock while attached. Unlocking resets LockedLength to the present rope
        /// path, and arm history is dropped so stale hand motion is not applied under the new mode.
        /// </summary>
        internal void ChangeSavedLock(bool playClick)
        {
            if (State != HarnessState.Attached) return;
            LineLocked = !LineLocked;
            if (!LineLocked) CutSlack();
            arms.Reset();
            lastArmFrame = -1;
            if (playClick && Audio != null) Audio.Click(LineLocked ? Audio.Attachment : Audio.Detachment);
            if (PlayerHarnessPoint.Instance != null) PlayerHarnessPoint.Instance.Refresh();
        }

        /// <summary>
        /// `wasLocked` is the effective lock before the override changed; nothing happens unless
        /// the effective state actually flipped.
        /// </summary>
        internal void RopeLockOverrideChanged(bool wasLocked)
        {
            if (State != HarnessState.Attached || wasLocked == EffectiveLineLocked) return;
            arms.Reset();
            armReaction = Vector3.zero;
            lastArmFrame = -1;
            if (Audio != null) Audio.Click(!EffectiveLineLocked ? Audio.Detachment : Audio.Attachment);
            if (PlayerHarnessPoint.Instance != null) PlayerHarnessPoint.Instance.Refresh();
        }

        /// <summary>
        /// Sets the length to the current routed length, kept within 5 cm and MaximumLength.
        /// </summary>
        internal void CutSlack()
        {
            if (State != HarnessState.Attached) return;
            LockedLength = Mathf.Clamp(RoutedLength, 0.05f, MaximumLength);
        }

        /// <summary>
        /// Clears all per-step history after the player is moved or turned, so the jump is not read
        /// as velocity. The anchor snapshot and lastAnchor are set to the current anchor, giving
        /// zero anchor velocity.
        /// </summary>
        internal void RebaseAfterTurn()
        {
            ResetBeltCollision();
            blockedShellSeconds = 0f;
            ResetGunReaction();
            arms.Reset();
            armReaction = Vector3.zero;
            lastArmFrame = -1;
            if (State == HarnessState.Attached)
            {
                beforePoint = TetherOrigin;
                beforeAnchor = lastAnchor = AnchorPoint;
                anchorVelocity = Vector3.zero;
            }
            if (RopeGrip != null) RopeGrip.RebaseHand();
        }

        /// <summary>
        /// Throw speed is capped at 20 m/s; the gate stays open during flight.
        /// </summary>
        private void Throw(Vector3 velocity)
        {
            State = HarnessState.Flying;
            ReleasePlacementHand();
            throwVelocity = Vector3.ClampMagnitude(velocity, 20f);
            airborneTime = 0f;
            Carabiner.SetGate(true);
        }

        private void FixedUpdate()
        {
            if (State == HarnessState.Flying) FlightStep(Time.fixedDeltaTime);
        }

        /// <summary>
        /// Ballistic flight, with each step clamped to the time left before the timeout.
        /// TravelFraction shortens the step so the carabiner stays within MaximumLength. A 12 mm
        /// sphere cast, including triggers, checks the path for grab volumes or solid surfaces.
        /// </summary>
        internal void FlightStep(float dt)
        {
            if (State != HarnessState.Flying) return;
            if (!PlayerCarried || (Active != null && Active != this)) { Retrieve(); return; }
            float timeout = MrZippyPlugin.ThrowTimeout != null ? MrZippyPlugin.ThrowTimeout.Value : 2f;
            float step = Mathf.Min(dt, Mathf.Max(0f, timeout - airborneTime));
            if (step <= 0f) { Retrieve(); return; }
            Vector3 start = Carabiner.transform.position;
            // Exact under constant gravity: d = v·t + ½·g·t². Example: v = 5 m/s up, t = 0.02 s
            // gives 0.1 − 0.00196 = 0.098 m.
            Vector3 displacement = throwVelocity * step + Physics.gravity * (0.5f * step * step);
            throwVelocity += Physics.gravity * step;
            airborneTime += step;
            float fraction = TetherMath.TravelFraction(Core(start - TetherOrigin), Core(displacement), MaximumLength);
            displacement *= fraction;
            float previousDistance = Vector3.Distance(start, TetherOrigin);
            RaycastHit[] hits = Physics.SphereCastAll(start, 0.012f, displacement.normalized, displacement.magnitude, -1, QueryTriggerInteraction.Collide);
            // Sorted so the loop below runs from nearest to farthest.
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                FVRInteractiveObject target = GrabVolumes.Resolve(hit.collider);
                if (target != null)
                {
                    // Probes 1.4 cm past the hit along the path, and ClosestPoint brings that back
                    // onto the collider as the attach point.
                    Vector3 point = hit.collider.ClosestPoint(start + displacement.normalized * (hit.distance + 0.014f));
                    if (TryAttach(target, hit.collider, point))
                    {
                        if (Audio != null) Audio.RopeAdjusted(Mathf.Max(0f, Vector3.Distance(point, TetherOrigin) - previousDistance));
                        Carabiner.SetGate(false);
                        return;
                    }
                }
                // A solid collider on the teleport layers ends the flight: the carabiner is placed
                // at the hit and sent back.
                if (!hit.collider.isTrigger && (GM.CurrentMovementManager.LM_TeleCast.value & (1 << hit.collider.gameObject.layer)) != 0)
                {
                    Carabiner.transform.position = start + displacement.normalized * hit.distance;
                    Retrieve();
                    return;
                }
            }
            Carabiner.transform.position = start + displacement;
            if (Audio != null) Audio.RopeAdjusted(Mathf.Max(0f, Vector3.Distance(Carabiner.transform.position, TetherOrigin) - previousDistance));
            // Catches the carabiner ending inside a grab volume that the cast did not report as a
            // hit.
            FVRInteractiveObject lateTarget; Collider lateVolume;
            if (GrabVolumes.Find(Carabiner.transform.position, out lateTarget, out lateVolume) &&
                TryAttach(lateTarget, lateVolume, Carabiner.transform.position))
            {
                Carabiner.SetGate(false);
                return;
            }
            // A fraction below 1 means the rope ran out this step, and a full timeout also ends
            // the flight.
            if (fraction < 1f || airborneTime >= timeout) Retrieve();
        }

        /// <summary>
        /// Clears the placement hand and the Placing slot. If the hand still holds the carabiner it
        /// is force-cleared, otherwise a remaining interaction with that hand is ended.
        /// </summary>
        private void ReleasePlacementHand()
        {
            FVRViveHand hand = PlacementHand;
            PlacementHand = null;
            if (Placing == this) Placing = null;
            if (hand != null && Carabiner != null)
            {
                if (hand.CurrentInteractable == Carabiner) hand.ForceSetInteractable(null);
                else if (Carabiner.m_hand == hand) Carabiner.EndInteraction(hand);
            }
        }
        internal void ReleaseAttachment()
        {
            if (State != HarnessState.Attached) return;
            if (Audio != null) Audio.Click(Audio.Breakaway);
            Retrieve();
        }

        /// <summary>
        /// Ignored when docked or already returning. The offset from the rest position is clamped
        /// to the rope length left over and stored in the retrieve frame, so LateUpdate can shrink
        /// it toward zero as the player moves.
        /// </summary>
        public void Retrieve()
        {
            if (State == HarnessState.Docked || State == HarnessState.Returning) return;
            State = HarnessState.Returning;
            Disconnect();
            ReleasePlacementHand();
            if (Carabiner != null)
            {
                FVRViveHand hand = Carabiner.m_hand;
                if (hand != null)
                {
                    if (hand.CurrentInteractable == Carabiner) hand.ForceSetInteractable(null);
                    else Carabiner.EndInteraction(hand);
                }
                Carabiner.transform.SetParent(null, true);
                Carabiner.SetGate(false);
            }
            // Return speed starts at 0.5 m/s; LateUpdate ramps it by 16 m/s² up to 12 m/s.
            retrieveSpeed = 0.5f;
            float maximum = Mathf.Max(0f, MaximumLength - Vector3.Distance(Carabiner.transform.position, Carabiner.RopePosition));
            retrieveOffset = Quaternion.Inverse(RetrieveFrameRotation) * Vector3.ClampMagnitude(Carabiner.transform.position - RestPosition, maximum);
            if (Audio != null) Audio.BeginRetrieval();
        }

        /// <summary>
        /// Undoes everything TryAttach set up: routes, belt and gun state, the query colliders, the
        /// rope-grip hand, the restrictor registration, the anchor, and the Active slot.
        /// </summary>
        private void Disconnect()
        {
            ClearRoutes();
            ResetBeltCollision();
            ClearCollisionQuery();
            ResetGunReaction();
            if (Audio != null) Audio.StopSlide();
            if (RopeGrip != null) RopeGrip.ReleaseHand();
            if (movement != null) movement.DeregisterSmoothLocoRestrictor(RestrictVelocity);
            movement = null;
            anchor = null;
            anchorVolume = null;
            if (Active == this) Active = null;
            movementPrepared = false;
            slideSpeed = 0f;
            arms.Reset();
            armReaction = Vector3.zero;
            lastArmFrame = -1;
        }

        /// <summary>
        /// Also requires the movement manager that was registered at attach to still be the current
        /// one.
        /// </summary>
        private bool ValidAttachment()
        {
            return State == HarnessState.Attached && PlayerCarried && GrabVolumes.ValidAnchor(anchor) &&
                anchorVolume != null && anchorVolume.enabled && anchorVolume.gameObject.activeInHierarchy &&
                Supported(movement) && movement == GM.CurrentMovementManager;
        }

        /// <summary>
        /// Requires a set anchor; callers reach it only while attached or after ValidAttachment.
        /// </summary>
        private Vector3 AnchorPoint { get { return anchor.transform.TransformPoint(anchorLocalPoint); } }

        /// <summary>
        /// Runs only when the grippy-forced unlock changes. Becoming unlocked releases any captured
        /// rope-grip force; either way the length is reset to the present path and history is
        /// rebased.
        /// </summary>
        private void RefreshGrippyMode()
        {
            bool unlocked = GrippyForcesUnlocked;
            if (unlocked == lastGrippyUnlocked) return;
            if (unlocked && RopeGrip != null) RopeGrip.ReleaseForce();
            lastGrippyUnlocked = unlocked;
            CutSlack();
            RebaseAfterTurn();
        }

        /// <summary>
        /// Moves the tether to a copy of the current grippy point, if the copy is available,
        /// keeping the stored local point and rotation.
        /// </summary>
        internal void TransferGrippyTether(GrippyClimbPoint original, GrippyClimbPoint copy)
        {
            if (State != HarnessState.Attached || anchor != original ||
                copy == null || !copy.TetherAvailable) return;
            anchor = copy;
            anchorVolume = copy.Volume;
            lastGrippyUnlocked = GrippyForcesUnlocked;
            CutSlack();
            RebaseAfterTurn();
        }

        /// <summary>
        /// Per-step setup, in order: validate, refresh the grippy mode, hook held guns, resolve
        /// belt collision, update the route and manual reel, take the snapshots RestrictVelocity
        /// uses, detect other grabs, then sample arms.
        /// </summary>
        internal void BeforeMovement(FVRMovementManager manager)
        {
            if (manager != movement) return;
            if (!ValidAttachment()) { Retrieve(); return; }
            RefreshGrippyMode();
            TrackHeldGuns(manager);
            ResolveBeltCollision(manager);
            UpdateRoutes(Time.deltaTime);
            TickManualReel(Time.deltaTime);
            routedSolved = false;
            slideSolved = false;
            beforePoint = TetherOrigin;
            beforeAnchor = AnchorPoint;
            beforeRoutedLength = RoutedLength;
            usingOtherGrab = false;
            Vector3 handDirection = Vector3.zero;
            int controllerHandCount = 0;
            foreach (FVRViveHand hand in manager.Hands)
            {
                if (hand == null || hand.CurrentInteractable == null || !hand.CurrentInteractable.DoesFunctionAsGrabPoint()) continue;
                usingOtherGrab = true;
                controllerHandCount++;
                handDirection += hand.CurrentInteractable.GetLastGrabHandPos() - hand.Input.Pos;
            }
            if (controllerHandCount > 0) handDirection /= controllerHandCount;
            // Averages the vectors from each grabbing hand to its grab position and checks whether
            // they point away from the rope; this feeds the climbing breakaway test.
            climbingOutward = Vector3.Dot(handDirection, -TowardRope) > 0.001f;
            stepGrounded = NativeMovement.IsGrounded(manager);
            if (stepGrounded || usingOtherGrab) pendingGunImpulse = Vector3.zero;
            float dt = Time.deltaTime;
            // Finite difference against the previous snapshot; zero on a frame with no elapsed
            // time.
            anchorVelocity = dt > 0f ? (beforeAnchor - lastAnchor) / dt : Vector3.zero;
            lastAnchor = beforeAnchor;
            SampleArms(manager);
            movementPrepared = true;
        }

        /// <summary>
        /// Only with a manual hand reel; ReelStep gets the simulated mass and returns the new
        /// length.
        /// </summary>
        internal void TickManualReel(float dt)
        {
            if (RopeGrip == null || !RopeGrip.ManualActive || !RopeGrip.UsesHandReel) return;
            float before = LockedLength;
            LockedLength = RopeGrip.ReelStep(dt, TotalSimulatedMass);
            if (Audio != null) Audio.RopeAdjusted(LockedLength - before);
        }

        /// <summary>
        /// The rope pays out freely up to MaximumLength: either grippy-forced, or effectively
        /// unlocked with no manual rope grip.
        /// </summary>
        private bool SupportedPayout
        {
            get
            {
                return GrippyForcesUnlocked ||
                    (!EffectiveLineLocked &&
                     (RopeGrip == null || !RopeGrip.ManualActive));
            }
        }

        /// <summary>
        /// Arm momentum counts only while the line holds the body, at most once per frame. Hand
        /// positions relative to the harness are taken in rig-local space; a hand on the harness
        /// point counts as zero. The resulting reaction velocity is turned back into world space.
        /// </summary>
        private void SampleArms(FVRMovementManager manager)
        {
            armReaction = Vector3.zero;
            if (SupportedPayout || usingOtherGrab || stepGrounded || (RopeGrip != null && RopeGrip.IsHeld) ||
                manager.Hands.Length < 2)
            {
                arms.Reset();
                lastArmFrame = -1;
                return;
            }
            if (lastArmFrame == Time.frameCount) return;
            // Uses the real time since the last sample, or the frame time when history was reset.
            float dt = lastArmFrame >= 0 ? Time.time - lastArmTime : Time.deltaTime;
            lastArmFrame = Time.frameCount;
            lastArmTime = Time.time;
            Transform tracking = manager.transform;
            V3 first = Core(tracking.InverseTransformVector(manager.Hands[0].CurrentInteractable is PlayerHarnessPoint ? Vector3.zero : manager.Hands[0].Input.Pos - TetherOrigin));
            V3 second = Core(tracking.InverseTransformVector(manager.Hands[1].CurrentInteractable is PlayerHarnessPoint ? Vector3.zero : manager.Hands[1].Input.Pos - TetherOrigin));
            V3 response = arms.Sample(first, second, dt,
                MrZippyPlugin.BodyMass != null ? MrZippyPlugin.BodyMass.Value : 75f,
                MrZippyPlugin.ArmMass != null ? MrZippyPlugin.ArmMass.Value : 3.5f);
            armReaction = tracking.TransformVector(Unity(response));
        }

        /// <summary>
        /// Velocity pipeline: add the gun reaction, add the arm reaction unless paying out, remove
        /// belt-contact approach, then apply one rope solver. The routed solver handles ropes with
        /// rests, the rail solver a free slider, and TetherMath.Constrain a direct line.
        /// </summary>
        private void RestrictVelocity(ref Vector3 velocity, ref bool grounded, ref bool changed)
        {
            if (!movementPrepared || !ValidAttachment()) return;
            stepGrounded = grounded;
            float damping = MrZippyPlugin.SwingDamping != null ? MrZippyPlugin.SwingDamping.Value : 0.65f;
            Vector3 adjusted = velocity;
            adjusted += TakeGunReaction();
            if (!SupportedPayout) adjusted += armReaction;
            adjusted = ResolveBeltVelocity(adjusted);
            Vector3 restricted;
            // With free payout the direct solver gets MaximumLength and no damping; otherwise
            // LockedLength with swing damping.
            if (RestCount > 0) restricted = SolveRouted(beforePoint, adjusted, damping, Time.deltaTime);
            else if (!BrakeOn && CanSlide) restricted = SolveSliding(beforePoint, adjusted, Time.deltaTime);
            else restricted = Unity(TetherMath.Constrain(Core(beforePoint - beforeAnchor), Core(adjusted), Core(anchorVelocity),
                SupportedPayout ? MaximumLength : LockedLength, SupportedPayout ? 0f : damping, Time.deltaTime));
            // The arm reaction is used once and cleared, so a second restrictor call in the same
            // step does not add it again.
            armReaction = Vector3.zero;
            // With a manual grip reeling in against an upward rope, and upward velocity, the step
            // is reported as not grounded.
            if (RopeGrip != null && RopeGrip.ManualActive &&
                TowardRope.y > 0.0001f && RoutedLength > LockedLength + 0.001f &&
                restricted.y > 0.001f)
            { grounded = false; stepGrounded = false; }
            // Only reports a change when the velocity actually differs, by more than 0.1 mm/s.
            if ((restricted - velocity).sqrMagnitude > 1e-8f)
            {
                velocity = restricted;
                changed = true;
            }
        }

        /// <summary>
        /// Post-move pass: resolve the belt again, test for climbing breakaway, run any solver not
        /// yet run this step, and pull the body back toward the guide point if past the limit. It
        /// then checks for a shell breakaway and lets TetherMath reel LockedLength toward the new
        /// routed length.
        /// </summary>
        internal void AfterMovement(FVRMovementManager manager)
        {
            if (manager != movement || !movementPrepared || !ValidAttachment()) return;
            manager.Body.UpdatePlayerBodyPositions();
            ResolveBeltCollision(manager);
            UpdateRoutes(0f);
            NativeMovement.SetVelocity(manager, ResolveBeltVelocity(NativeMovement.GetVelocity(manager)));
            Vector3 actualPoint = TetherOrigin;
            Vector3 actualAnchor = AnchorPoint;
            float actualRoutedLength = RoutedLength;
            stepGrounded = NativeMovement.IsGrounded(manager);
            if (TetherMath.ClimbingBreakaway(beforeRoutedLength, actualRoutedLength, MaximumLength, climbingOutward))
            {
                if (Audio != null) Audio.Click(Audio.Breakaway);
                Retrieve();
                return;
            }
            // Zero velocity and no damping here only moves the rail anchor and dynamic bodies for
            // the finished step.
            if (RestCount > 0 && !routedSolved && !BrakeOn && CanSlide) SolveRouted(actualPoint, Vector3.zero, 0f, Time.deltaTime);
            if (RestCount == 0 && !BrakeOn && CanSlide && !slideSolved)
            {
                SolveSliding(actualPoint, Vector3.zero, Time.deltaTime);
                // The rail solver moved the anchor, so the anchor and straight length are re-read.
                actualAnchor = AnchorPoint;
                actualRoutedLength = Vector3.Distance(actualPoint, actualAnchor);
            }
            float limit = SupportedPayout ? MaximumLength : LockedLength;
            Vector3 guide = actualAnchor;
            float fraction = 1f;
            // With rests, the pull aims at the last rest before the player. The limit is what
            // remains after the fixed segments, scaled by the player's share of the total inverse
            // mass.
            if (RestCount > 0) RoutedCorrection(out guide, out limit, out fraction);
            float distance = Vector3.Distance(actualPoint, guide);
            bool recoiling = false;
            if (distance > limit + 0.001f)
            {
                Vector3 delta = (guide - actualPoint).normalized * ((distance - limit) * fraction);
                // Routed corrections are capped at 2 m/s × dt, for example 2.2 cm at an 11 ms
                // frame.
                if (RestCount > 0) delta = Vector3.ClampMagnitude(delta, Mathf.Max(0f, Time.deltaTime) * 2f);
                float allowed = delta.magnitude;
                Vector3 neck = manager.Body.NeckJointTransform.position;
                Vector3 feet = new Vector3(neck.x, manager.transform.position.y + 0.25f, neck.z);
                RaycastHit hit;
                // The body capsule stops the pull 1 cm before a surface. Recoiling means the pull
                // was cut short by a surface facing against it (dot below -0.2).
                if (Physics.CapsuleCast(neck, feet, 0.15f, delta.normalized, out hit, allowed + 0.01f, manager.LM_TeleCast, QueryTriggerInteraction.Ignore))
                {
                    allowed = Mathf.Max(0f, hit.distance - 0.01f);
                    recoiling = allowed + 0.002f < delta.magnitude && Vector3.Dot(hit.normal, delta.normalized) < -0.2f;
                }
                manager.transform.position += delta.normalized * Mathf.Min(delta.magnitude, allowed);
                manager.Body.UpdatePlayerBodyPositions();
                actualPoint = TetherOrigin;
                manager.ResetNeckPoses();
            }
            Vector3 shellEnd = upperRoute.Rests.Count > 0 ? upperRoute.Rests[0].Point : actualPoint;
            SupportShellAnchor supportShell = anchor as SupportShellAnchor;
            // Shell breakaway: a flying shell anchor, blocked pull, a sane frame time, rope more
            // than 15 cm past maximum, and the anchor moving away from the first rest. Each frame
            // adds at most 0.05 s, so at least three frames are needed to reach 0.15 s.
            bool shellRecoil = supportShell != null && supportShell.Flying && (recoiling || BeltBlocksPull(TowardRope)) && Time.deltaTime > 0f && Time.deltaTime < 0.25f && RoutedLength > MaximumLength + 0.15f && Vector3.Dot(anchorVelocity, (actualAnchor - shellEnd).normalized) > 0.1f;
            blockedShellSeconds = !shellRecoil ? 0f : blockedShellSeconds + Mathf.Min(Time.deltaTime, 0.05f);
            if (blockedShellSeconds >= 0.15f) { if (Audio != null) Audio.Click(Audio.Breakaway); Retrieve(); blockedShellSeconds = 0f; return; }
            // The pull may have pushed the belt into geometry, so collision and velocity are
            // resolved again.
            ResolveBeltCollision(manager);
            NativeMovement.SetVelocity(manager, ResolveBeltVelocity(NativeMovement.GetVelocity(manager)));
            float before = LockedLength;
            LockedLength = TetherMath.ReelLength(before, RoutedLength, MaximumLength, SupportedPayout);
            if (Audio != null) Audio.RopeAdjusted(LockedLength - before);
            lastAnchor = AnchorPoint;
            movementPrepared = false;
        }

        /// <summary>
        /// Converters between Unity vectors and the V3 type used by TetherMath, ArmMomentum and
        /// RailPhysics.
        /// </summary>
        private static V3 Core(Vector3 v) { return new V3(v.x, v.y, v.z); }
        private static Vector3 Unity(V3 v) { return new Vector3(v.X, v.Y, v.Z); }

        /// <summary>
        /// Per-frame bookkeeping and visuals: retrieves when no longer carried or the placing hand
        /// let go, follows and previews while placing, orients the attached carabiner, animates the
        /// return and dock, then redraws the ropes and updates slide audio.
        /// </summary>
        private void LateUpdate()
        {
            if (Carabiner == null || Dock == null || RopeExit == null) return;
            if (State != HarnessState.Docked && State != HarnessState.Returning && !PlayerCarried) Retrieve();
            if (State == HarnessState.Placing)
            {
                if (PlacementHand == null || PlacementHand.CurrentInteractable != Carabiner) Retrieve();
                else
                {
                    Carabiner.Follow(PlacementHand);
                    FVRInteractiveObject attachment; Collider volume; Vector3 attachPoint;
                    Carabiner.ShowAttachmentPreview(FindHeldAttachment(out attachment, out volume, out attachPoint));
                    float currentLength = Mathf.Min(MaximumLength, Vector3.Distance(TetherOrigin, Carabiner.RopePosition));
                    if (Audio != null) Audio.RopeAdjusted(currentLength - heldRopeLength);
                    heldRopeLength = currentLength;
                }
            }
            if (State != HarnessState.Placing) Carabiner.ShowAttachmentPreview(false);
            if (State == HarnessState.Attached)
            {
                if (!ValidAttachment()) Retrieve();
                else
                {
                    RefreshGrippyMode();
                    Carabiner.OrientAttached(AnchorPoint, RopeAnchorTarget, anchor.transform.rotation * anchorLocalRotation);
                }
            }
            if (State == HarnessState.Returning)
            {
                // Accelerates at 16 m/s² to at most 12 m/s. Example: after 0.5 s the speed is 0.5
                // + 8 = 8.5 m/s.
                retrieveSpeed = Mathf.Min(12f, retrieveSpeed + Time.deltaTime * 16f);
                if (Audio != null) Audio.RetrievalSpeed(retrieveSpeed);
                retrieveOffset = Vector3.MoveTowards(retrieveOffset, Vector3.zero, retrieveSpeed * Time.deltaTime);
                Quaternion frameRotation = RetrieveFrameRotation;
                Carabiner.transform.position = RestPosition + frameRotation * retrieveOffset;
                Carabiner.transform.rotation = Quaternion.Slerp(Carabiner.transform.rotation, frameRotation, Time.deltaTime * 12f);
                // Counts as home within 5 mm; the dock block below then runs in the same frame.
                if (retrieveOffset.magnitude < 0.005f)
                {
                    State = HarnessState.Docked;
                    if (Audio != null) { Audio.StopRetrieval(); Audio.DockImpact(RestPosition); }
                }
            }
            if (State == HarnessState.Docked)
            {
                // Re-parented and re-posed every frame while docked, so the carabiner follows the
                // harness or dock exactly.
                Carabiner.transform.SetParent(Dock, true);
                Carabiner.transform.position = RestPosition;
                Carabiner.transform.rotation = PlayerCarried ? PlayerHarnessPoint.Ensure().transform.rotation : Dock.rotation;
                Carabiner.SetGate(false);
            }
            PlayerHarnessPoint point = PlayerCarried ? PlayerHarnessPoint.Ensure() : null;
            if (point != null) point.Refresh();
            if (FeedRope != null)
            {
                FeedRope.enabled = point != null;
                FeedRope.SetPosition(0, KitFeedOrigin); FeedRope.SetPosition(1, point != null && point.Display != null ? point.Display.Feed.position : TetherOrigin);
            }

            if (Rope != null)
            {
                GetRopePoints(ropePoints);
                Rope.positionCount = ropePoints.Count;
                for (int i = 0; i < ropePoints.Count; i++) Rope.SetPosition(i, ropePoints[i]);
            }
            AnimateRopeTexture();
            if (Audio != null) Audio.SlideMotion(State == HarnessState.Attached && CanSlide && !BrakeOn, Mathf.Abs(slideSpeed), Carabiner.PickupPosition);
            if (RopeGrip != null) RopeGrip.Refresh();
        }

        /// <summary>
        /// Scrolls the rope texture by the rope length, so the pattern moves as rope pays out.
        /// Example: a scale of 12 and a 2 m rope give an offset of -24. The feed rope offset adds
        /// its own length so the pattern continues across both lines.
        /// </summary>
        internal void AnimateRopeTexture()
        {
            if (Rope == null || Carabiner == null) return;
            float ropeLength = State == HarnessState.Attached ?
                Mathf.Max(0f, LockedLength - Vector3.Distance(Carabiner.ClipPoint != null ? Carabiner.ClipPoint.position : Carabiner.transform.position, Carabiner.RopePosition)) :
                Vector3.Distance(TetherOrigin, Carabiner.RopePosition);
            // Falls back to a tiling of 12 when the rope has no shared material.
            float scale = Rope.sharedMaterial != null ? Rope.sharedMaterial.mainTextureScale.x : 12f;
            if (ropeTexture == null) ropeTexture = new MaterialPropertyBlock();
            Rope.GetPropertyBlock(ropeTexture);
            ropeTexture.SetVector("_MainTex_ST", new Vector4(scale, 1f, -ropeLength * scale, 0f));
            Rope.SetPropertyBlock(ropeTexture);
            if (FeedRope != null)
            {
                if (feedTexture == null) feedTexture = new MaterialPropertyBlock();
                FeedRope.GetPropertyBlock(feedTexture);
                float feedLength = Vector3.Distance(FeedRope.GetPosition(0), FeedRope.GetPosition(1));
                feedTexture.SetVector("_MainTex_ST", new Vector4(scale, 1f, -(ropeLength + feedLength) * scale, 0f));
                FeedRope.SetPropertyBlock(feedTexture);
            }
        }

        private MaterialPropertyBlock ropeTexture, feedTexture;

        /// <summary>
        /// Retrieve starts the normal return; the carabiner is then snapped straight into the dock
        /// with retrieval audio stopped, since a disabled harness gets no LateUpdate to finish it.
        /// </summary>
        private void OnDisable()
        {
            if (State == HarnessState.Docked) return;
            Retrieve();
            if (Audio != null) Audio.StopRetrieval();
            if (Carabiner != null && Dock != null)
            {
                Carabiner.transform.SetParent(Dock, false);
                Carabiner.transform.localPosition = Vector3.zero;
                Carabiner.transform.localRotation = Quaternion.identity;
                State = HarnessState.Docked;
            }
        }

        /// <summary>
        /// Detaches first, then removes the query colliders and the carabiner object, which was
        /// unparented while in use.
        /// </summary>
        public override void OnDestroy()
        {
            Retrieve();
            ClearCollisionQuery();
            Instances.Remove(this);
            if (Carabiner != null) Object.Destroy(Carabiner.gameObject);
            base.OnDestroy();
        }

        private FVRMovementManager movement;
        private SphereCollider collisionSphere;
        private CapsuleCollider collisionCapsule;
        /// <summary>
        /// Creates the hidden trigger colliders once, used only as shapes for
        /// Physics.ComputePenetration. They are on the Ignore Raycast layer and parked far from the
        /// scene so they are not hit by casts or gameplay.
        /// </summary>
        private void EnsureCollisionQuery()
        {
            if (collisionSphere != null) return;
            GameObject query = new GameObject("Mr.Zippy collision queries");
            query.hideFlags = HideFlags.HideAndDontSave;
            query.layer = 2;
            query.transform.position = new Vector3(-10000f, -10000f, -10000f);
            collisionSphere = query.AddComponent<SphereCollider>(); collisionSphere.isTrigger = true;
            collisionCapsule = query.AddComponent<CapsuleCollider>(); collisionCapsule.isTrigger = true;
        }
        private void ClearCollisionQuery()
        {
            // Only the Destroy call is guarded; both fields are nulled either way, so
            // EnsureCollisionQuery rebuilds on the next use.
            if (collisionSphere != null) Object.Destroy(collisionSphere.gameObject); collisionSphere = null; collisionCapsule = null;
        }
        /// <summary>
        /// Inflates the sphere by `proximity`, so near contacts report too. The margin is then
        /// taken back out of the correction, plus 1 mm. Example: radius 0.045, proximity 0.008 and
        /// depth 0.02 give a 0.013 m push, with the contact 0.033 m from the centre against the
        /// normal.
        /// </summary>
        private bool SpherePenetration(Collider c, Vector3 center, float radius, float proximity, out Vector3 correction, out Vector3 normal, out Vector3 contact)
        {
            EnsureCollisionQuery(); collisionSphere.radius = radius + proximity;
            if (!Physics.ComputePenetration(collisionSphere, center, Quaternion.identity, c, c.transform.position, c.transform.rotation, out normal, out float distance))
            { contact = correction = normal = Vector3.zero; return false; }
            correction = normal * Mathf.Max(0f, distance - proximity + 0.001f); contact = center - normal * (radius + proximity - distance); return true;
        }
        /// <summary>
        /// True for colliders under the anchor's own object: the grippy owner, the shell, or, while
        /// unplanted, the round holding the shell.
        /// </summary>
        internal bool AnchorOwns(Collider c)
        {
            GrippyClimbPoint grippy = anchor as GrippyClimbPoint;
            if (grippy != null && grippy.Owner != null && c.transform.IsChildOf(grippy.Owner.transform)) return true;
            SupportShellAnchor shell = anchor as SupportShellAnchor;
            if (shell != null)
            {
                if (c.transform.IsChildOf(shell.transform)) return true;
                if (!shell.Planted)
                {
                    FVRFireArmRound round = shell.GetComponentInParent<FVRFireArmRound>();
                    if (round != null && c.transform.IsChildOf(round.transform)) return true;
                }
            }
            return false;
        }
        /// <summary>
        /// The rest nearest the anchor (Rests[0]), or the harness point when the rope runs
        /// straight; used to aim the carabiner.
        /// </summary>
        private Vector3 RopeAnchorTarget
        {
            get { EnsureRoutes(); return upperRoute.Rests.Count > 0 ? upperRoute.Rests[0].Point : TetherOrigin; }
        }
        /// <summary>
        /// Body plus two arms; 75 + 2 × 3.5 = 82 kg at defaults.
        /// </summary>
        private float TotalSimulatedMass
        {
            get { return (MrZippyPlugin.BodyMass != null ? MrZippyPlugin.BodyMass.Value : 75f) +
                2f * (MrZippyPlugin.ArmMass != null ? MrZippyPlugin.ArmMass.Value : 3.5f); }
        }
        /// <summary>
        /// Drops arm history and, while attached, refreshes the route without advancing it in time.
        /// </summary>
        internal void RopeForceChanged()
        {
            arms.Reset();
            armReaction = Vector3.zero;
            lastArmFrame = -1;
            if (State == HarnessState.Attached && anchor != null) UpdateRoutes(0f);
        }
        private void EnsureRoutes()
        {
            if (upperRoute == null)
            {
                upperRoute = new ZippyRopeRoute(this);
            }
        }
        internal int RestCount { get { EnsureRoutes(); return upperRoute.Rests.Count; } }
        internal float RoutedLength { get { EnsureRoutes(); return upperRoute.Length(AnchorPoint, TetherOrigin); } }
        /// <summary>
        /// Unit direction from the harness point to the route point nearest the player end.
        /// </summary>
        internal Vector3 TowardRope { get { EnsureRoutes(); return (upperRoute.Last(AnchorPoint) - TetherOrigin).normalized; } }
        private void UpdateRoutes(float dt)
        {
            EnsureRoutes();
            if (anchor == null || Carabiner == null) return;
            Carabiner.OrientAttached(AnchorPoint, RopeAnchorTarget, anchor.transform.rotation * anchorLocalRotation);
            upperRoute.Update(Carabiner.RopePosition, TetherOrigin, dt);
        }
        /// <summary>
        /// Also clears the shared RopeEdges cache and the routed-solve flag.
        /// </summary>
        private void ClearRoutes() { EnsureRoutes(); upperRoute.Clear(); routedSolved = false; RopeEdges.ClearCache(); }
        /// <summary>
        /// Order runs from the harness point, through rests from last to first, to the carabiner
        /// rope position.
        /// </summary>
        internal void GetRopePoints(List<Vector3> points)
        {
            points.Clear(); points.Add(TetherOrigin);
            if (State == HarnessState.Attached)
            {
                EnsureRoutes();
                for (int i = upperRoute.Rests.Count - 1; i >= 0; i--) points.Add(upperRoute.Rests[i].Point);
            }
            points.Add(Carabiner.RopePosition);
        }
        /// <summary>
        /// Walks segments from the carabiner end toward the harness point, keeping the closest
        /// point. `anchorLength` is the distance along the rope from the carabiner end to it. With
        /// `physical`, the carabiner end is replaced by the true anchor point.
        /// </summary>
        internal Vector3 ClosestLinePoint(Vector3 query, out float anchorLength, bool physical = false)
        {
            GetRopePoints(ropePoints);
            if (physical) ropePoints[ropePoints.Count - 1] = AnchorPoint;
            float bestDistance = float.PositiveInfinity;
            float walked = 0f;
            float selectedLength = 0f;
            Vector3 selected = TetherOrigin;
            for (int i = ropePoints.Count - 1; i > 0; i--)
            {
                Vector3 start = ropePoints[i], segment = ropePoints[i - 1] - start;
                float amount = segment.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector3.Dot(query - start, segment) / segment.sqrMagnitude) : 0f;
                Vector3 point = start + segment * amount;
                float distance = (query - point).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    selected = point;
                    selectedLength = walked + segment.magnitude * amount;
                }
                walked += segment.magnitude;
            }
            anchorLength = selectedLength;
            return selected;
        }
        /// <summary>
        /// `start` indexes ropeDegrees; 0 ties the vertex to the player's translation.
        /// </summary>
        private RouteVertex Vertex(Vector3 p, int start) { return new RouteVertex { Point = p, Start = start }; }

        /// <summary>
        /// A dynamic body in the routed solve, the first of its six degrees, and its principal
        /// inertia frame at solve time.
        /// </summary>
        private sealed class RouteBody
        {
            internal Rigidbody Body; internal int Start; internal Quaternion Axes;
        }
        /// <summary>
        /// A Start of -1 makes the vertex kinematic, so its Velocity only biases the row's rate;
        /// Rail makes it move along the rail degree.
        /// </summary>
        private sealed class RouteVertex
        {
            internal Vector3 Point, Velocity;
            internal int Start = -1;
            internal RouteBody Body;
            internal bool Rail;
        }
        private readonly List<RouteBody> routeBodies = new List<RouteBody>();
        /// <summary>
        /// Three translation degrees sharing one inverse mass.
        /// </summary>
        private void AddTranslation(Vector3 velocity, float mass)
        {
            for (int axis = 0; axis < 3; axis++) ropeDegrees.Add(new RopeDegree(velocity[axis], 1f / mass));
        }
        /// <summary>
        /// Static or kinematic bodies become fixed vertices that carry their point velocity, or the
        /// rest's own velocity when that is near zero. A dynamic body gets its six degrees once,
        /// shared by all rests on it. Frozen axes get zero inverse mass.
        /// </summary>
        private RouteVertex Guide(RopeRest rest)
        {
            Rigidbody body = rest.Body;
            if (body == null || body.isKinematic)
                return new RouteVertex { Point = rest.Point, Velocity = body != null && body.GetPointVelocity(rest.Point).sqrMagnitude > 1e-6f ? body.GetPointVelocity(rest.Point) : rest.Velocity };
            RouteBody route = null;
            foreach (RouteBody r in routeBodies) if (r.Body == body) { route = r; break; }
            if (route == null)
            {
                route = new RouteBody { Body = body, Start = ropeDegrees.Count, Axes = body.rotation * body.inertiaTensorRotation };
                AddTranslation(body.velocity, Mathf.Max(0.001f, body.mass));
                for (int axis = 0; axis < 3; axis++)
                {
                    RigidbodyConstraints freeze = axis == 0 ? RigidbodyConstraints.FreezePositionX : axis == 1 ? RigidbodyConstraints.FreezePositionY : RigidbodyConstraints.FreezePositionZ;
                    if ((body.constraints & freeze) != 0)
                    {
                        int i = route.Start + axis; RopeDegree d = ropeDegrees[i]; d.InverseMass = 0f; ropeDegrees[i] = d;
                    }
                }
                Vector3 angular = Quaternion.Inverse(route.Axes) * body.angularVelocity, tensor = body.inertiaTensor;
                bool exactAngles = (body.constraints & RigidbodyConstraints.FreezeRotation) == 0;
                for (int axis = 0; axis < 3; axis++) ropeDegrees.Add(new RopeDegree(angular[axis], exactAngles && tensor[axis] > 1e-7f ? 1f / tensor[axis] : 0f));
                routeBodies.Add(route);
            }
            return new RouteVertex { Point = rest.Point, Body = route, Start = route.Start };
        }
        /// <summary>
        /// Vertex order: anchor, rests in route order, then the player end.
        /// </summary>
        private List<RouteVertex> Branch(ZippyRopeRoute route, RouteVertex start, RouteVertex end)
        {
            List<RouteVertex> vertices = new List<RouteVertex> { start };
            foreach (RopeRest rest in route.Rests) vertices.Add(Guide(rest));
            vertices.Add(end); return vertices;
        }
        /// <summary>
        /// Builds one constraint row on total rope length. Each vertex's gradient is the sum of
        /// unit vectors away from its neighbours. A rail vertex projects it onto the rail axis, and
        /// a body vertex also adds the torque arm r × g in its principal frame. Error is routed
        /// length minus limit.
        /// </summary>
        private RopeRow Row(List<RouteVertex> vertices, float limit, Vector3 axis, int railIndex)
        {
            RopeRow row = new RopeRow(ropeDegrees.Count); float routed = 0f;
            for (int v = 0; v < vertices.Count; v++)
            {
                RouteVertex vertex = vertices[v];
                Vector3 gradient = Vector3.zero;
                if (v > 0) gradient += (vertex.Point - vertices[v - 1].Point).normalized;
                if (v + 1 < vertices.Count) { Vector3 d = vertex.Point - vertices[v + 1].Point; gradient += d.normalized; routed += d.magnitude; }
                if (vertex.Rail) row.Gradient[railIndex] += Vector3.Dot(gradient, axis);
                if (vertex.Start >= 0)
                {
                    for (int axis2 = 0; axis2 < 3; axis2++) row.Gradient[vertex.Start + axis2] += gradient[axis2];
                    if (vertex.Body != null)
                    {
                        Vector3 angular = Quaternion.Inverse(vertex.Body.Axes) * Vector3.Cross(vertex.Point - vertex.Body.Body.worldCenterOfMass, gradient);
                        for (int axis2 = 0; axis2 < 3; axis2++) row.Gradient[vertex.Start + 3 + axis2] += angular[axis2];
                    }
                }
                else row.KinematicRate += Vector3.Dot(gradient, vertex.Velocity);
            }
            row.Error = routed - limit;
            return row;
        }

        /// <summary>
        /// Velocity-level solve of the rope-length row over the player, an optional rail slider and
        /// dynamic bodies. When the slider would leave its rail it is clamped and solved again. The
        /// results are written back to the bodies, the anchor point and slideSpeed.
        /// </summary>
        private Vector3 SolveRouted(Vector3 player, Vector3 velocity, float damping, float dt)
        {
            // Frames with no time or longer than 0.15 s are left untouched.
            if (dt <= 0f || dt > 0.15f) return velocity;
            bool slideRail = CanSlide && !BrakeOn;
            // Damps the swing only when taut: the part of anchor-relative velocity across the rope
            // shrinks by 1 − e^(−k·dt). Example: k = 0.65 and dt = 0.011 give about 0.7%.
            if (damping > 0f && RoutedLength >= LockedLength - 0.002f && !SupportedPayout)
            {
                Vector3 direction = TowardRope, relative = velocity - anchorVelocity;
                velocity -= (relative - direction * Vector3.Dot(relative, direction)) * (1f - Mathf.Exp(-damping * dt));
            }
            ropeDegrees.Clear(); routeBodies.Clear();
            AddTranslation(velocity, TotalSimulatedMass);
            FVRHandGrabPoint rail = anchor as FVRHandGrabPoint;
            Vector3 axis = slideRail ? (rail.SlidePoint1.position - rail.SlidePoint0.position).normalized : Vector3.zero;
            int railIndex = ropeDegrees.Count;
            float staticLength = slideRail ? Vector3.Dot(AnchorPoint - rail.SlidePoint0.position, axis) : 0f;
            // The slider has a 0.25 kg mass (inverse 4), and gravity along the rail is added to
            // its speed before the solve.
            if (slideRail) ropeDegrees.Add(new RopeDegree(slideSpeed + Vector3.Dot(Physics.gravity, axis) * dt, 4f));
            RouteVertex first = new RouteVertex { Point = AnchorPoint, Velocity = anchorVelocity, Rail = slideRail };
            List<RouteVertex> vertices = Branch(upperRoute, first, Vertex(player, 0));
            RopeRow[] rows = { Row(vertices, SupportedPayout ? MaximumLength : LockedLength, axis, railIndex) };
            // Limits how fast an overstretched rope is pulled back, for example 2.2 cm per step at
            // 11 ms.
            foreach (RopeRow row in rows) if (row.Error > 0f) row.Error = Mathf.Min(row.Error, 2f * dt);

            RopeDegree[] degrees = ropeDegrees.ToArray();
            // The untouched copy is needed for a second solve. Solve changes `degrees`, and a
            // rerun must start from the pre-solve velocities.
            RopeDegree[] unsolved = slideRail ? (RopeDegree[])degrees.Clone() : null;
            RoutedConstraint.Solve(degrees, rows, dt);
            if (slideRail)
            {
                float length = Vector3.Distance(rail.SlidePoint0.position, rail.SlidePoint1.position);
                // Keeps the slider within the rail for this step. If clamping changed its speed,
                // the solve is redone from the pre-solve values with the slider fixed at that
                // speed (zero inverse mass).
                float speed = Mathf.Clamp(degrees[railIndex].Velocity, -staticLength / dt, (length - staticLength) / dt);
                if (Mathf.Abs(speed - degrees[railIndex].Velocity) > 1e-5f)
                {
                    degrees = unsolved; degrees[railIndex] = new RopeDegree(speed, 0f);
                    RoutedConstraint.Solve(degrees, rows, dt);
                }
            }
            // Degrees 0 to 2 are always the player's translation, added first.
            velocity = new Vector3(degrees[0].Velocity, degrees[1].Velocity, degrees[2].Velocity);
            foreach (RouteBody route in routeBodies)
            {
                Rigidbody b = route.Body; int i = route.Start;
                b.velocity = new Vector3(degrees[i].Velocity, degrees[i+1].Velocity, degrees[i+2].Velocity);
                b.angularVelocity = route.Axes * new Vector3(degrees[i+3].Velocity, degrees[i+4].Velocity, degrees[i+5].Velocity);
                b.WakeUp();
            }
            if (slideRail)
            {
                float speed = degrees[railIndex].Velocity;
                float rawLength = Vector3.Distance(rail.SlidePoint0.position, rail.SlidePoint1.position);
                // Moves the anchor along the rail and records the speed actually reached; at
                // either end it hands off to the connected grab point, or stops.
                float currentLength = Mathf.Clamp(staticLength + speed * dt, 0f, rawLength);
                anchorLocalPoint = anchor.transform.InverseTransformPoint(rail.SlidePoint0.position + axis * currentLength);
                slideSpeed = (currentLength - staticLength) / dt; slideSolved = true;
                if (currentLength <= 1e-5f || currentLength >= rawLength - 1e-5f)
                { if (!TransferRail(currentLength >= rawLength - 1e-5f ? rail.ConnectedGrabPoint_End : rail.ConnectedGrabPoint_Base, axis * slideSpeed)) slideSpeed = 0f; }
            }
            routedSolved = true;
            return velocity;
        }

        /// <summary>
        /// `fraction` is the player's share of the row's inverse mass: (1/M) / Σ g²·w. With only
        /// static rests the player's unit gradient gives 1/M over 1/M, so 1. Dynamic bodies on the
        /// route lower it, so they take part of the correction.
        /// </summary>
        private void RoutedCorrection(out Vector3 guidePoint, out float lengthLimit, out float fraction)
        {
            Vector3 anchorPoint = AnchorPoint;
            guidePoint = upperRoute.Last(anchorPoint);
            lengthLimit = Mathf.Max(0.001f, (SupportedPayout ? MaximumLength : LockedLength) - upperRoute.FixedLength(anchorPoint));
            ropeDegrees.Clear(); routeBodies.Clear(); AddTranslation(Vector3.zero, TotalSimulatedMass);
            List<RouteVertex> vertices = Branch(upperRoute, new RouteVertex { Point = anchorPoint }, Vertex(TetherOrigin, 0));
            RopeRow row = Row(vertices, lengthLimit, Vector3.zero, -1);
            float denominator = 0f;
            for (int i = 0; i < ropeDegrees.Count; i++) denominator += row.Gradient[i] * row.Gradient[i] * ropeDegrees[i].InverseMass;
            fraction = denominator > 0f ? Mathf.Clamp01((1f / TotalSimulatedMass) / denominator) : 1f;
        }

        #region Sliding rail exception
        public bool BrakeOn { get; private set; }
        /// <summary>
        /// True only while attached to a valid slidable hand grab point.
        /// </summary>
        public bool CanSlide
        {
            get { return State == HarnessState.Attached && RailValid(anchor as FVRHandGrabPoint); }
        }

        /// <summary>
        /// Requires an enabled, active rail with both slide points, at least 1 mm apart.
        /// </summary>
        private static bool RailValid(FVRHandGrabPoint rail)
        {
            return rail != null && rail.enabled && rail.gameObject.activeInHierarchy && rail.CanSlideOn &&
                rail.SlidePoint0 != null && rail.SlidePoint1 != null &&
                Vector3.Distance(rail.SlidePoint0.position, rail.SlidePoint1.position) > 0.001f;
        }

        /// <summary>
        /// Zeroes the slide speed either way, so releasing the brake starts from rest.
        /// </summary>
        internal void ToggleBrake()
        {
            if (!PlayerCarried || !isActiveAndEnabled) return;
            BrakeOn = !BrakeOn;
            slideSpeed = 0f;
            if (BrakeOn && Audio != null) Audio.StopSlide();
            if (Audio != null) Audio.Click(BrakeOn ? Audio.Attachment : Audio.Detachment);
            if (PlayerHarnessPoint.Instance != null) PlayerHarnessPoint.Instance.Refresh();
        }

        /// <summary>
        /// Rail swing using RailPhysics in substeps of at most 20 ms. Example: dt = 0.05 gives
        /// three steps of 16.7 ms. The returned velocity is the mean over dt plus the anchor
        /// velocity.
        /// </summary>
        private Vector3 SolveSliding(Vector3 player, Vector3 velocity, float dt)
        {
            if (!CanSlide || BrakeOn || dt <= 0f) return velocity;
            FVRHandGrabPoint rail = (FVRHandGrabPoint)anchor;
            Vector3 p0 = rail.SlidePoint0.position, p1 = rail.SlidePoint1.position;
            Vector3 axis = (p1 - p0).normalized;
            float length = Vector3.Distance(p0, p1);
            // Projected anchor position along the rail, clamped to its ends.
            float position = Mathf.Clamp(Vector3.Dot(AnchorPoint - p0, axis), 0f, length);
            float ropeLength = SupportedPayout ? MaximumLength : LockedLength;
            float damping = SupportedPayout ? 0f : (MrZippyPlugin.SwingDamping != null ? MrZippyPlugin.SwingDamping.Value : 0.65f);
            V3 offset = Core(player - p0), relative = Core(velocity - anchorVelocity);
            int substeps = Mathf.Max(1, Mathf.CeilToInt(dt / 0.02f));
            float subDt = dt / substeps;
            for (int i = 0; i < substeps; i++)
            {
                RailStep step = RailPhysics.Step(offset, relative, Core(axis), length, position, slideSpeed, Core(Physics.gravity), ropeLength, TotalSimulatedMass, 0.25f, damping, subDt);
                relative = step.PlayerVelocity; position = step.Position; slideSpeed = step.Speed;
                offset += relative * subDt;
            }
            anchorLocalPoint = anchor.transform.InverseTransformPoint(p0 + axis * position);
            slideSolved = true;
            // At an end the slider tries the connected grab point on that side; if no transfer
            // happens it stops.
            if (position <= 1e-5f || position >= length - 1e-5f)
            {
                FVRHandGrabPoint next = position >= length - 1e-5f ? rail.ConnectedGrabPoint_End : rail.ConnectedGrabPoint_Base;
                if (!TransferRail(next, axis * slideSpeed)) slideSpeed = 0f;
            }
            return Unity((offset - Core(player - p0)) / dt) + anchorVelocity;
        }

        /// <summary>
        /// Accepts the next rail only if one of its ends is within 15 cm of the anchor and it has a
        /// grab collider. The slider enters at the nearer end with the velocity projected onto the
        /// new axis.
        /// </summary>
        private bool TransferRail(FVRHandGrabPoint next, Vector3 velocity)
        {
            if (!RailValid(next) || next == anchor) return false;
            Vector3 point = AnchorPoint;
            float d0 = Vector3.Distance(point, next.SlidePoint0.position), d1 = Vector3.Distance(point, next.SlidePoint1.position);
            if (Mathf.Min(d0, d1) > 0.15f) return false;
            Collider volume = null;
            foreach (Collider c in next.GetComponentsInChildren<Collider>())
                if (GrabVolumes.Resolve(c) == next) { volume = c; break; }
            if (volume == null) return false;
            Vector3 entered = d0 <= d1 ? next.SlidePoint0.position : next.SlidePoint1.position;
            Vector3 nextAxis = (next.SlidePoint1.position - next.SlidePoint0.position).normalized;
            anchor = next; anchorVolume = volume;
            anchorLocalPoint = next.transform.InverseTransformPoint(entered);
            anchorLocalRotation = Quaternion.Inverse(next.transform.rotation) * Carabiner.transform.rotation;
            slideSpeed = Vector3.Dot(velocity, nextAxis);
            return true;
        }
        #endregion

        /// <summary>
        /// One belt contact: collider, outward normal and world contact point.
        /// </summary>
        private struct BeltContact {
            internal Collider Collider;
            internal Vector3 Normal;
            internal Vector3 Point;
        }
    }
}
