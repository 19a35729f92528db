/*
 * Harmony patches that guard game methods against missing components, controllers, animation
 * states or mesh data. Each prefix returns true to let the original run and false to skip it, and
 * three of them act only while Scope.Active is set. The outline patch instead rewrites the
 * original's IL so it gathers only readable meshes. OutlineSafetyRules and OutlineWidthRules hold
 * the pure checks and the width math.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace TabsTeamfightTactics.Next
{
    /// <summary>
    /// The game builds a sprite only when DatabaseEntity has a non-empty
    /// path. A null synchronous string also calls that method. Provide the
    /// engine's fallback synchronously for that null case only.
    /// </summary>
    [HarmonyPatch(typeof(Landfall.TABS.DatabaseEntity), "GetSpriteIconAsync")]
    static class EmptyEntityIconPatch
    {
        /// <summary>
        /// Intercepts only when no sprite is cached and the entity has no icon path. It then calls
        /// the callback at once with the default sprite for the content type, or with null if the
        /// service is missing, and skips the original.
        /// </summary>
        static bool Prefix(Landfall.TABS.DatabaseEntity __instance,
            Action<Sprite> doneCallback, Sprite ___m_spriteIcon)
        {
            if (!Scope.Active || __instance == null || ___m_spriteIcon != null ||
                !string.IsNullOrEmpty(__instance.GetSpriteIconPath())) return true;
            DM.ContentDefaultSpriteIconService service = ServiceLocator.GetService<DM.ContentDefaultSpriteIconService>();
            if (doneCallback != null) doneCallback(service == null ? null : service.GetSpriteFromContentType(__instance.ContentType));
            return false;
        }
    }

    [HarmonyPatch(typeof(Stitcher), "ResetAnimator")]
    static class StitcherAnimationPatch
    {
        /// <summary>
        /// Objects without an Animator run the original. Otherwise the reset is skipped when the
        /// controller is missing or has no layers, or when the current state hash on layer 0 is
        /// zero or not found in that layer.
        /// </summary>
        static bool Prefix(GameObject rootObject)
        {
            if (!Scope.Active || rootObject == null) return true;
            Animator animator = rootObject.GetComponent<Animator>();
            if (animator == null) return true;
            if (animator.runtimeAnimatorController == null || animator.layerCount == 0) return false;
            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
            return state.shortNameHash != 0 && animator.HasState(0, state.shortNameHash);
        }
    }

    [HarmonyPatch(typeof(WeaponAnimation), "DoEffect")]
    static class WeaponAnimationPatch
    {
        /// <summary>
        /// If the field is unset, finds the Animator under the unit root and stores it back through
        /// the ref. The effect then runs only if some layer has a state with the animation name's
        /// hash.
        /// </summary>
        static bool Prefix(WeaponAnimation __instance, ref Animator ___anim)
        {
            if (!Scope.Active || __instance == null || string.IsNullOrEmpty(__instance.animationName)) return true;
            if (___anim == null) ___anim = __instance.transform.root.GetComponentInChildren<Animator>();
            if (___anim == null || ___anim.runtimeAnimatorController == null) return false;
            int hash = Animator.StringToHash(__instance.animationName);
            for (int layer = 0; layer < ___anim.layerCount; layer++)
                if (___anim.HasState(layer, hash)) return true;
            return false;
        }
    }

    public static class OutlineSafetyRules
    {
        /// <summary>
        /// A mesh must exist. Skinned meshes must be readable, and static meshes pass when
        /// unreadable or when they have at least one normal per vertex.
        /// </summary>
        public static bool CanHighlight(bool skinned, bool hasMesh, bool readable, int vertices, int normals)
        {
            if (!hasMesh) return false;
            if (skinned) return readable;
            return !readable || normals >= vertices;
        }
    }

    static class OutlineWidthRules
    {
        // Object-space normals make this a constant world-size ribbon rather
        // than a fixed post-projection stroke; the pixel clamp bounds screen
        // coverage for a very near camera.
        internal const double WorldThickness = .024, MaximumPixels = 1.2;

        /// <summary>
        /// Returns the smaller of the world limit and the pixel limit, or 0 for invalid inputs.
        /// Example: farDepth 100, projectionY 2, pixelHeight 1080, perspective gives min(0.24,
        /// about 1.11) = 0.24. Orthographic projection also multiplies the pixel denominator by
        /// farDepth.
        /// </summary>
        internal static float ShaderWidth(
            double farDepth, double projectionY, double pixelHeight, bool orthographic)
        {
            if (double.IsNaN(farDepth) || double.IsInfinity(farDepth) || farDepth <= 0 ||
                projectionY <= 0 || pixelHeight <= 0) return 0;
            double worldLimit = WorldThickness * 1000 / farDepth;
            double pixelLimit = MaximumPixels * 2000 / (
                projectionY * pixelHeight * (orthographic ? farDepth : 1));
            return (float)Math.Min(worldLimit, pixelLimit);
        }
    }

    [HarmonyPatch(typeof(Outline), "LoadSmoothNormals")]
    static class SafeOutlinePreprocessPatch
    {
        /// <summary>
        /// Replaces each parameterless generic GetComponentsInChildren call for MeshFilter or
        /// SkinnedMeshRenderer with a static call to Filters or Skins. The receiver already on the
        /// stack becomes their Component argument, so the stack shape stays the same.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                MethodInfo method = instruction.operand as MethodInfo;
                if (method != null && method.IsGenericMethod &&
                    method.Name == "GetComponentsInChildren" &&
                    method.GetParameters().Length == 0)
                {
                    Type type = method.GetGenericArguments()[0];
                    if (type == typeof(MeshFilter) || type == typeof(SkinnedMeshRenderer))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = AccessTools.Method(typeof(SafeOutlinePreprocessPatch),
                            type == typeof(MeshFilter) ? "Filters" : "Skins");
                    }
                }
                yield return instruction;
            }
        }
        static MeshFilter[] Filters(Component root)
        {
            // isReadable is checked first, so mesh.normals is read only for readable meshes.
            return root.GetComponentsInChildren<MeshFilter>().Where(filter => {
                Mesh mesh = filter.sharedMesh;
                return mesh != null && mesh.isReadable && OutlineSafetyRules.CanHighlight(
                    false, true, true, mesh.vertexCount, mesh.normals.Length);
            }).ToArray();
        }
        static SkinnedMeshRenderer[] Skins(Component root)
        {
            // Keeps only renderers whose shared mesh exists and is readable.
            return root.GetComponentsInChildren<SkinnedMeshRenderer>().Where(
                skin => skin.sharedMesh != null && skin.sharedMesh.isReadable).ToArray();
        }
    }

    [HarmonyPatch(typeof(DamageOverTimeEffect), "ResetUnitColours")]
    static class DotCleanupPatch
    {
        /// <summary>
        /// Runs the original only when the colour handler, its colour list and the colour instance
        /// are all present; otherwise it marks the colour as removed and skips the call.
        /// </summary>
        static bool Prefix(UnitColorHandler ___colorHandler, UnitColorInstance ___color, ref bool ___removedColor)
        {
            if (___colorHandler == null || ___colorHandler.colors == null || ___color == null)
            {
                ___removedColor = true;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Balance), "DoBalance")]
    static class BalanceRigPatch
    {
        /// <summary>
        /// DoBalance runs only when the data handler and all seven rig parts are assigned;
        /// otherwise that call is skipped.
        /// </summary>
        static bool Prefix(Rigidbody ___torso, Rigidbody ___head, Rigidbody ___hip,
            Rigidbody ___kneeLeft, Rigidbody ___kneeRight, Transform ___kneeLeftPos,
            Transform ___kneeRightPos, DataHandler ___data)
        { return ___data != null && ___torso != null && ___head != null && ___hip != null &&
            ___kneeLeft != null && ___kneeRight != null && ___kneeLeftPos != null && ___kneeRightPos != null; }
    }
}
