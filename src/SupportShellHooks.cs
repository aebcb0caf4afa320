/*
 * Harmony patches that pass a single support shell anchor between a round, the chamber it is
 * loaded into and the projectile it becomes. Loading hands the round's anchor, or a fresh one, to
 * the chamber's SupportShellChamber record and parks it on the proxy round; ejecting an unspent
 * shell gives it back to the round. Firing from a chamber, or a cook-off, pushes a Launch onto a
 * per-thread stack for the length of that call, and a BallisticProjectile carrying
 * SupportShellProjectile takes its anchor from the top Launch when it fires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FistVR;
using HarmonyLib;
using UnityEngine;

namespace quaternion.MrZippy
{
    [HarmonyPatch]
    internal static class CasingShapeHook
    {
        /// <summary>
        /// Runs after Fire or Recharge, so a cased round of the support shell class reshapes its
        /// case to match its new spent or fresh state.
        /// </summary>
        static void Postfix(FVRFireArmRound __instance)
        {
            if (__instance.RoundClass != SupportShellRound.AmmoClass ||
                __instance.IsCaseless) return;
            SupportShellRound round = __instance.GetComponent<SupportShellRound>();
            if (round != null) round.SyncCaseShape();
        }
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(FVRFireArmRound), "Fire");
            yield return AccessTools.Method(typeof(FVRFireArmRound), "Recharge");
        }
    }

    internal static class ShellSessions
    {
        /// <summary>
        /// Each thread gets its own stack, which stays null until the first Push, so readers must
        /// check for null.
        /// </summary>
        [ThreadStatic] internal static Stack<Launch> Launches;
        internal sealed class Launch
        {
            internal SupportShellChamber Chamber;
            internal SupportShellRound Round;
            /// <summary>
            /// Hands the anchor over and clears its source so only one owner keeps it; when a
            /// chamber is set its anchor is returned even if null, without falling back to the
            /// round.
            /// </summary>
            internal SupportShellAnchor Take()
            {
                if (Chamber != null)
                {
                    SupportShellAnchor a = Chamber.Anchor;
                    Chamber.Anchor = null;
                    return a;
                }
                if (Round != null)
                {
                    SupportShellAnchor a = Round.Anchor;
                    Round.Anchor = null;
                    return a;
                }
                return null;
            }
        }

        internal static void Push(Launch launch) { if (Launches == null) Launches = new Stack<Launch>(); Launches.Push(launch); }
        /// <summary>
        /// Pops only when this exact launch is on top, so a null state from a skipped prefix never
        /// removes another call's launch.
        /// </summary>
        internal static void Pop(Launch launch) { if (launch != null && Launches != null && Launches.Count > 0 && Launches.Peek() == launch) Launches.Pop(); }
        internal static SupportShellChamber Session(FVRFireArmChamber chamber)
        {
            SupportShellChamber existing = chamber.GetComponent<SupportShellChamber>();
            return existing != null ? existing : chamber.gameObject.AddComponent<SupportShellChamber>();
        }
        internal static void Clear(SupportShellChamber session)
        {
            if (session != null && session.Anchor != null)
            {
                UnityEngine.Object.Destroy(session.Anchor.gameObject);
                session.Anchor = null;
            }
        }
    }

    [HarmonyPatch]
    internal static class ShellLoadHook
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            // Patches each public SetRound overload whose first parameter is a round object.
            return typeof(FVRFireArmChamber).GetMethods().Where(m => m.Name == "SetRound" &&
                m.GetParameters()[0].ParameterType == typeof(FVRFireArmRound)).Cast<MethodBase>();
        }
        static void Postfix(FVRFireArmChamber __instance, FVRFireArmRound round) { Apply(__instance, round); }
        internal static void Apply(FVRFireArmChamber chamber, FVRFireArmRound incoming)
        {
            SupportShellChamber stored = chamber.GetComponent<SupportShellChamber>();
            FVRFireArmRound current = chamber.GetRound();
            // Once the chamber no longer holds a live support shell, the stored anchor is dropped,
            // except during an eject, whose postfix may still hand it back to the round.
            if (!chamber.IsFull || chamber.IsSpent || !SupportShellRound.IsOurs(current))
            {
                if (stored == null || stored.EjectDepth == 0) ShellSessions.Clear(stored);
                return;
            }

            SupportShellRound incomingRound = incoming == null ? null : incoming.GetComponent<SupportShellRound>();
            SupportShellChamber session = stored != null ? stored : ShellSessions.Session(chamber);
            SupportShellAnchor anchor = null;
            // The incoming round's anchor is reused only for a round in a valid scene, and is
            // detached from that round so the chamber becomes its sole owner.
            if (incomingRound != null && incoming.gameObject.scene.IsValid())
            {
                anchor = incomingRound.EnsureAnchor();
                incomingRound.Anchor = null;
            }
            if (anchor == null)
                anchor = UnityEngine.Object.Instantiate(current.GetComponent<SupportShellRound>().AnchorPrefab);
            // A different anchor replaces the stored one, so the old anchor is destroyed first
            // rather than left orphaned.
            if (session.Anchor != anchor) ShellSessions.Clear(session);
            session.Anchor = anchor;
            // Parked on the proxy round out of flight mode: hidden, with the small box.
            anchor.Follow(chamber.ProxyRound, current.GetComponent<SupportShellRound>().EyeLocal, false);
        }
    }

    [HarmonyPatch]
    internal static class ShellClassLoadHook
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(FVRFireArmChamber), "SetRound",
                new[] { typeof(FireArmRoundClass), typeof(Vector3), typeof(Quaternion) });
        }
        /// <summary>
        /// Loading by class has no incoming round, so Apply always builds a fresh anchor from the
        /// prefab and clears any old one.
        /// </summary>
        static void Postfix(FVRFireArmChamber __instance) { ShellLoadHook.Apply(__instance, null); }
    }

    [HarmonyPatch]
    internal static class ShellEjectHook
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            return typeof(FVRFireArmChamber).GetMethods().Where(m => m.Name == "EjectRound").Cast<MethodBase>();
        }
        /// <summary>
        /// Depth rises before the original eject runs; the record travels to Postfix and Finalizer
        /// through __state.
        /// </summary>
        static void Prefix(FVRFireArmChamber __instance, out SupportShellChamber __state)
        {
            __state = __instance.GetComponent<SupportShellChamber>();
            if (__state != null) __state.EjectDepth++;
        }
        static void Postfix(FVRFireArmRound __result, SupportShellChamber __state)
        {
            // Only an unspent support shell takes the anchor back; in any other case it stays for
            // the Finalizer to clear.
            if (__state == null || __state.Anchor == null || !SupportShellRound.IsOurs(__result) ||
                __result.IsSpent) return;
            SupportShellAnchor anchor = __state.Anchor;
            __state.Anchor = null;
            __result.GetComponent<SupportShellRound>().Adopt(anchor);
        }
        /// <summary>
        /// Runs even when the eject throws; the anchor is cleared only when the outermost eject
        /// ends, e.g. nested ejects go 2 to 1 with no clear, then 1 to 0 and clear, and the
        /// exception is passed on unchanged.
        /// </summary>
        static Exception Finalizer(Exception __exception, SupportShellChamber __state)
        {
            if (__state != null)
            {
                __state.EjectDepth--;
                if (__state.EjectDepth == 0) ShellSessions.Clear(__state);
            }
            return __exception;
        }
    }

    [HarmonyPatch]
    internal static class ShellFireContextHook
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            Type[] types = { typeof(AttachableFirearm), typeof(FVRFireArm) };
            // Takes only Fire methods declared directly on these two types whose first parameter
            // is a chamber.
            return types.SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                .Where(m => m.Name == "Fire" && m.GetParameters().Length > 0 &&
                   m.GetParameters()[0].ParameterType == typeof(FVRFireArmChamber)).Cast<MethodBase>();
        }
        static void Prefix(FVRFireArmChamber chamber, out ShellSessions.Launch __state)
        {
            __state = null;
            if (chamber == null || !SupportShellRound.IsOurs(chamber.GetRound())) return;
            SupportShellChamber session = ShellSessions.Session(chamber);
            // A chamber that reaches firing without an anchor gets one here, so the projectile
            // always has something to take.
            if (session.Anchor == null)
            {
                var round = chamber.GetRound().GetComponent<SupportShellRound>();
                session.Anchor = UnityEngine.Object.Instantiate(round.AnchorPrefab);
                session.Anchor.Follow(chamber.ProxyRound, round.EyeLocal, false);
            }
            __state = new ShellSessions.Launch { Chamber = session };
            ShellSessions.Push(__state);
        }
        static Exception Finalizer(Exception __exception, ShellSessions.Launch __state)
        {
            // Pops in the Finalizer so the launch leaves the stack even if Fire throws.
            ShellSessions.Pop(__state);
            return __exception;
        }
    }

    [HarmonyPatch]
    internal static class ShellCookoffHook
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            return typeof(FVRFireArmRound).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(m => m.Name == "SplodeMeFrom" || m.Name == "Splode").Cast<MethodBase>();
        }
        static void Prefix(FVRFireArmRound __instance, out ShellSessions.Launch __state)
        {
            __state = null;
            if (!SupportShellRound.IsOurs(__instance)) return;
            SupportShellRound round = __instance.GetComponent<SupportShellRound>();
            // The anchor is made sure of before the cook-off so the round can supply it through
            // its Launch.
            round.EnsureAnchor();
            __state = new ShellSessions.Launch { Round = round };
            ShellSessions.Push(__state);
        }
        static Exception Finalizer(Exception __exception, ShellSessions.Launch __state)
        {
            ShellSessions.Pop(__state);
            return __exception;
        }
    }

    [HarmonyPatch]
    internal static class ShellLaunchHook
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(BallisticProjectile), "Fire",
                new[] { typeof(float), typeof(Vector3), typeof(FVRFireArm), typeof(bool) });
        }
        static void Prefix(BallisticProjectile __instance)
        {
            SupportShellProjectile projectile = __instance.GetComponent<SupportShellProjectile>();
            if (projectile == null) return;
            ShellSessions.Launch launch = (ShellSessions.Launches != null && ShellSessions.Launches.Count > 0) ?
                ShellSessions.Launches.Peek() : null;
            // With no launch in progress the projectile is launched with a null anchor.
            projectile.Launch(launch == null ? null : launch.Take());
        }
    }

    [HarmonyPatch(typeof(BallisticProjectile), "UpdateBulletPath")]
    internal static class ShellImpactHook
    {
        /// <summary>
        /// Harmony injects the private m_isMoving, m_hit and m_velocity fields, which are forwarded
        /// to the projectile after every path update.
        /// </summary>
        static void Postfix(BallisticProjectile __instance, bool ___m_isMoving, RaycastHit ___m_hit, Vector3 ___m_velocity)
        {
            SupportShellProjectile projectile = __instance.GetComponent<SupportShellProjectile>();
            if (projectile != null) projectile.AfterPath(___m_isMoving, ___m_hit, ___m_velocity);
        }
    }
}
