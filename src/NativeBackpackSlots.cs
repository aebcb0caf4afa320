/*
 * Waits for the game's "BackpackA" object to load, then uses two of its quickbelt slots as
 * templates to replace a harness's three slots with rescaled copies, moving any stored objects
 * onto the new slots. NativeMovement reads and writes two private fields of the movement manager
 * through cached reflection. Harmony patches change the harness's slot type during quickbelt
 * distance tests and route hand input to climb points, harness points, rope grips and carabiner
 * extraction in a fixed priority order. Another patch wraps the movement manager's FU with the
 * active harness's before and after hooks.
 */
using System.Collections;
using FistVR;
using HarmonyLib;
using UnityEngine;
using System.Linq;

namespace quaternion.MrZippy;

/// <summary>
/// IsReady turns true only after the slot swap completes, and stays false if loading gives up.
/// </summary>
public sealed class NativeBackpackSlots : MonoBehaviour
{
    public ZippyHarness Harness;
    public bool IsReady { get; private set; }

    private void OnEnable()
    {
        // The IsReady check stops a re-enable from swapping the slots a second time.
        if (Application.isPlaying && !IsReady) StartCoroutine(Load());
    }

    private void OnDisable()
    {
        // The swap itself runs with no yields, so stopping here can only interrupt the waits.
        // Re-enabling starts a fresh Load with a new deadline.
        StopAllCoroutines();        
    }

    private IEnumerator Load()
    {
        if (!Harness) Harness = GetComponent<ZippyHarness>();
        // One 90-second budget covers both the wait for the object dictionary and the async load.
        // Real time is used, so it does not depend on the time scale.
        float deadline = Time.realtimeSinceStartup + 90.0f;
        while ((IM.OD == null || !IM.OD.ContainsKey("BackpackA")) && Time.realtimeSinceStartup < deadline) yield return null;
        // After a timeout or a missing harness, the coroutine ends quietly and the harness keeps
        // its old slots.
        if (!Harness || IM.OD == null || !IM.OD.ContainsKey("BackpackA")) yield break;
        AnvilCallback<GameObject> callback = IM.OD["BackpackA"].GetGameObjectAsync();
        while (callback.keepWaiting && Time.realtimeSinceStartup < deadline) yield return null;
        // The harness is checked again because it may have been destroyed during the wait.
        if (!Harness || !callback.IsCompleted || callback.Result == null) yield break;
        PlayerBackPack source = callback.Result.GetComponent<PlayerBackPack>();
        if (source == null || source.Slots == null) yield break;

        // The slot whose size limit is Massive becomes the template for the rear slot. The first
        // sphere-shaped slot becomes the template for the other two.
        FVRQuickBeltSlot extraction = source.Slots.FirstOrDefault(s => s.SizeLimit == FVRPhysicalObject.FVRPhysicalObjectSize.Massive);
        FVRQuickBeltSlot equipment = source.Slots.FirstOrDefault(s => s.Shape == FVRQuickBeltSlot.QuickbeltSlotShape.Sphere);
        // Index 0 is treated as the rear slot and indices 1 and 2 as the others, so any count
        // other than three leaves everything unchanged.
        if (!extraction || !equipment || Harness.Slots.Length != 3) yield break;

        FVRQuickBeltSlot[] old = Harness.Slots;
        FVRQuickBeltSlot[] created = new FVRQuickBeltSlot[3];
        // First throws if no child, including inactive ones, is named WaistVisualPivot.
        Transform waist = Harness.GetComponentsInChildren<Transform>(true).First(t => t.name == "WaistVisualPivot");
        for (int i = 0; i < 3; i++)
        {
            Transform mountPivot = old[i].transform.parent;
            // Offset from the waist, flattened onto the waist's horizontal plane. A mount 0.2
            // along waist.right and 0.1 along waist.up gives waist.right.
            Vector3 outward = Vector3.ProjectOnPlane(mountPivot.position - waist.position, waist.up).normalized;
            // Slot 0 gets a 0.25 diameter and the Massive limit. The others get 0.17 and Large.
            created[i] = Create(i == 0 ? extraction : equipment, mountPivot,
                i == 0 ? 0.25f : 0.17f, i == 0 ? FVRPhysicalObject.FVRPhysicalObjectSize.Massive : FVRPhysicalObject.FVRPhysicalObjectSize.Large, outward);
            OrientContents(created[i], waist, i == 0);
            created[i].IsSelectable = old[i].IsSelectable;
            created[i].SetAffixedTo(Harness);
        }

        // Deregistering before the array is replaced, and registering after, makes the harness
        // register the new slots rather than the old ones.
        Harness.DeRegisterQuickbeltSlots();
        Harness.Slots = created;
        for (int i = 0; i < old.Length; i++)
        {
            // An object stored in an old slot moves to the new slot at the same index before the
            // old one is destroyed.
            if (old[i].CurObject != null) old[i].CurObject.SetQuickBeltSlot(created[i]);
            // Destroy takes effect later, so the old slot is disabled and hidden first so that it
            // stops acting this frame.
            old[i].enabled = false;
            old[i].gameObject.SetActive(false);
            Destroy(old[i].gameObject);
        }
        Harness.RegisterQuickbeltSlots();
        IsReady = true;
    }

    public static void OrientContents(FVRQuickBeltSlot slot, Transform waist, bool rear)
    {
        // Rear contents face waist.right with waist.up as their up. Other contents face down with
        // waist.forward as their up. The resulting local rotation is then stored as the base
        // rotation.
        slot.PoseOverride.rotation = rear ? Quaternion.LookRotation(waist.right, waist.up) : Quaternion.LookRotation(-waist.up, waist.forward);
        slot.SetBaseRotation(slot.PoseOverride.localRotation);
    }

    public static FVRQuickBeltSlot Create(FVRQuickBeltSlot sample, Transform mount, float diameter, FVRPhysicalObject.FVRPhysicalObjectSize size, Vector3 outward)
    {
        GameObject copy = Instantiate(sample.gameObject);
        copy.name = size == FVRPhysicalObject.FVRPhysicalObjectSize.Massive ? "Huge_NativeBackpackSlot" : "Large_NativeBackpackSlot";
        copy.transform.SetParent(mount, false);
        // The Massive copy is tilted 90 degrees about X relative to its mount. The others keep the
        // mount's rotation.
        copy.transform.localRotation = size == FVRPhysicalObject.FVRPhysicalObjectSize.Massive ? Quaternion.Euler(90, 0, 0) : Quaternion.identity;
        // Places the slot 5.5 cm out from the mount along the flattened outward direction.
        copy.transform.position = mount.position + outward * 0.055f;
        Mesh mesh = sample.HoverGeo.GetComponent<MeshFilter>().sharedMesh;
        // The hover mesh's X width is taken to world space through HoverGeo, then into the sample
        // root's local units. For example, an authored width of 0.5 with a target of 0.25 gives a
        // scale of 0.5.
        float authoredDiameter = sample.transform.InverseTransformVector(sample.HoverGeo.transform.TransformVector(Vector3.right * mesh.bounds.size.x)).magnitude;
        copy.transform.localScale = Vector3.one * (diameter / authoredDiameter);
        FVRQuickBeltSlot slot = copy.GetComponent<FVRQuickBeltSlot>();
        slot.SizeLimit = size;
        // The copy inherits the sample's runtime state, so occupancy and hover are cleared here.
        slot.IsPlayer = false;
        slot.Type = FVRQuickBeltSlot.QuickbeltSlotType.Standard;
        slot.CurObject = null;
        slot.HeldObject = null;
        slot.IsHovered = false;
        return slot;
    }
}

internal static class NativeMovement
{
    /// <summary>
    /// Private fields are looked up once and reused for every call.
    /// </summary>
    private static readonly System.Reflection.FieldInfo Grounded = AccessTools.Field(typeof(FVRMovementManager), "m_isGrounded");
    private static readonly System.Reflection.FieldInfo Velocity = AccessTools.Field(typeof(FVRMovementManager), "m_smoothLocoVelocity");
    /// <summary>
    /// A null manager reads as not grounded and zero velocity, and writes are ignored.
    /// </summary>
    internal static bool IsGrounded(FVRMovementManager manager) => manager != null && (bool)Grounded.GetValue(manager);
    internal static Vector3 GetVelocity(FVRMovementManager manager) => manager == null ? Vector3.zero : (Vector3)Velocity.GetValue(manager);
    internal static void SetVelocity(FVRMovementManager manager, Vector3 value) { if (manager != null) Velocity.SetValue(manager, value); }
}

[HarmonyPatch(typeof(FVRViveHand), "TestQuickBeltDistances")]
internal static class HarnessSlotHook { private static void Prefix(FVRViveHand __instance) { if (__instance.CurrentInteractable is ZippyHarness harness && harness != null) harness.QBSlotType = FVRQuickBeltSlot.QuickbeltSlotType.Small; } }

[HarmonyPatch(typeof(FVRViveHand), "PollInput")]
internal static class CarabinerInputHook
{
    /// <summary>
    /// Clears the grab and trigger edges so that later input handling this frame does not see them
    /// again.
    /// </summary>
    private static void Consume(FVRViveHand hand) { hand.Input.IsGrabUp = hand.Input.IsGrabDown = hand.Input.TriggerUp = hand.Input.TriggerDown = false; }
    private static void Postfix(FVRViveHand __instance)
    {
        // Climb point detach polling runs in every hand mode; all later handling needs Normal
        // mode.
        if (__instance.CurrentInteractable is GrippyClimbPoint grip && grip != null) grip.PollDetach(__instance);
        if (__instance.Mode != FVRViveHand.HandMode.Normal) return;
        PlayerHarnessPoint placed = PlayerHarnessPoint.Instance;
        // While a hand is editing the harness point, it receives all of that hand's input.
        if (placed != null && placed.EditingHand == __instance) { placed.InputTick(__instance); return; }
        // An adjustment starts when the hand is near or holding the point and is empty, holding
        // the point, or placing a harness. A harness being placed is retrieved first.
        if (placed != null && placed.IsInteractable() && (placed.Near(__instance) || __instance.CurrentInteractable == placed) && placed.CanStartAdjustment(__instance) && (__instance.CurrentInteractable == null || __instance.CurrentInteractable == placed || ZippyHarness.Placing != null && ZippyHarness.Placing.PlacementHand == __instance))
        {
            if (ZippyHarness.Placing != null && ZippyHarness.Placing.PlacementHand == __instance) ZippyHarness.Placing.Retrieve();
            placed.BeginAdjustment(__instance);
            return;
        }
        // A true result means the point used this input.
        if (placed != null && placed.ControlInput(__instance)) return;
        if (ZippyHarness.Placing != null && ZippyHarness.Placing.PlacementHand == __instance) { ZippyHarness.Placing.PlacementInput(__instance); return; }
        if (__instance.CurrentInteractable is ZippyRopeGrip rope && rope != null) { rope.InputTick(__instance); return; }
        ZippyRopeGrip targeted = ZippyRopeGrip.Resolve(__instance.ClosestPossibleInteractable);
        // For grip users, a grip press edge with an empty hand grabs the targeted rope. In
        // streamlined mode the first tick runs at once.
        if (ZippyRopeGrip.UsesGrip(__instance) && __instance.CurrentInteractable == null && targeted != null && targeted.IsInteractable() && __instance.Input.GripPressed && (__instance.Input.GripDown || __instance.Input.IsGrabDown))
        {
            __instance.ForceSetInteractable(targeted);
            targeted.BeginInteraction(__instance);
            if (__instance.IsInStreamlinedMode) targeted.InputTick(__instance);
            Consume(__instance);
            __instance.Input.GripDown = false;
            return;
        }
        // Every later path needs an empty hand, grip released, and a trigger press this frame.
        if (__instance.CurrentInteractable != null || __instance.Input.GripPressed || !__instance.Input.TriggerDown) return;
        // The first harness that allows extraction wins.
        foreach (ZippyHarness harness in ZippyHarness.Instances)
            if (harness.CanExtract(__instance)) { harness.Extract(__instance); Consume(__instance); return; }
        if (!ZippyRopeGrip.UsesGrip(__instance) && targeted != null && targeted.IsInteractable()) { __instance.ForceSetInteractable(targeted); targeted.BeginInteraction(__instance); Consume(__instance); return; }
        // Last resort: extract from the active harness when the hand is near its attached
        // carabiner.
        if (ZippyHarness.Active != null && ZippyHarness.Active.NearAttachedCarabiner(__instance)) { ZippyHarness.Active.Extract(__instance); Consume(__instance); }
    }
}

[HarmonyPatch(typeof(FVRMovementManager), "FU")]
internal static class HarnessMovementHook
{
    private static void Prefix(FVRMovementManager __instance) { if (ZippyHarness.Active) ZippyHarness.Active.BeforeMovement(__instance); }
    /// <summary>
    /// Priority.Last runs this postfix after the other postfixes, so AfterMovement sees their
    /// changes.
    /// </summary>
    [HarmonyPriority(Priority.Last)] private static void Postfix(FVRMovementManager __instance) { if (ZippyHarness.Active) ZippyHarness.Active.AfterMovement(__instance); }
}
