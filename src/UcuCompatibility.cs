/*
 * Applies Harmony patches to UCU.StartUp.ABUI and UCU.Main.MoveTo in whichever loaded assembly
 * defines both types. Install patches at once if such an assembly is already loaded, and otherwise
 * on a later AssemblyLoad event. The bootstrap patch skips ABUI when it is entered again while a
 * call is still running. The MoveTo patch replaces MoveTo outright: it moves the minimize button
 * and, when hiding, deactivates the UI's other children and switches off its toggles. Each patch
 * is installed at most once until Shutdown clears the flags.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace TabsTeamfightTactics.Next
{
    internal static class UcuCompatibility
    {
        private static Harmony owner;
        /// <summary>
        /// While patching is set, a TryPatch call that arrives during another one returns at once.
        /// </summary>
        private static bool bootstrapInstalled, moveInstalled, patching;

        internal static void Install(Harmony harmony)
        {
            owner = harmony;
            // Subscribing before scanning the loaded assemblies means an assembly that loads
            // between the two steps is still seen.
            AppDomain.CurrentDomain.AssemblyLoad += Loaded;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) TryPatch(assembly);
        }

        internal static void Shutdown()
        {
            AppDomain.CurrentDomain.AssemblyLoad -= Loaded;
            owner = null;
            bootstrapInstalled = false;
            moveInstalled = false;
        }

        private static void Loaded(object sender, AssemblyLoadEventArgs args) { TryPatch(args.LoadedAssembly); }

        private static void TryPatch(Assembly assembly)
        {
            // Returns without work once both patches are in, or after Shutdown has cleared owner.
            if (owner == null || patching || (bootstrapInstalled && moveInstalled)) return;
            try
            {
                Type startup = assembly.GetType("UCU.StartUp", false), main = assembly.GetType("UCU.Main", false);
                if (startup == null || main == null) return;
                patching = true;
                MethodInfo abui = AccessTools.Method(startup, "ABUI");
                if (!bootstrapInstalled && abui != null)
                {
                    owner.Patch(abui,
                        prefix: new HarmonyMethod(typeof(UcuBootstrapPatch), "Prefix"),
                        finalizer: new HarmonyMethod(typeof(UcuBootstrapPatch), "Finalizer"));
                    bootstrapInstalled = true;
                }
                MethodInfo moveTo = AccessTools.Method(main, "MoveTo", new Type[] { typeof(bool) });
                // MoveTo is patched only when both fields that the prefix reads exist, because the
                // prefix dereferences them without a null check.
                if (!moveInstalled && moveTo != null && AccessTools.Field(main, "UI") != null && AccessTools.Field(main, "Minbutton") != null)
                {
                    owner.Patch(moveTo, prefix: new HarmonyMethod(typeof(UcuMoveToPatch), "Prefix"));
                    moveInstalled = true;
                }
                if (bootstrapInstalled && moveInstalled) MainPlugin.Log.LogInfo("UCM UI compatibility installed before plugin initialization.");
            }
            catch (Exception e) { MainPlugin.Log.LogWarning("UCM UI compatibility unavailable: " + e.Message); }
            finally { patching = false; }
        }
    }

    internal static class UcuBootstrapPatch
    {
        private static bool loading;
        private static MethodBase TargetMethod()
        { return AccessTools.Method(AccessTools.TypeByName("UCU.StartUp"), "ABUI"); }
        private static bool Prepare()
        {
            Type startup = AccessTools.TypeByName("UCU.StartUp");
            return startup != null && AccessTools.Method(startup, "ABUI") != null;
        }
        /// <summary>
        /// Returning false skips ABUI. __state records whether this call took the loading flag, so
        /// only that call's Finalizer clears it, and a call made during loading is skipped.
        /// </summary>
        private static bool Prefix(out bool __state)
        {
            __state = !loading;
            if (__state) loading = true;
            return __state;
        }
        /// <summary>
        /// Runs even when ABUI throws, so the flag cannot stay set. Returning __exception rethrows
        /// it unchanged, and null means no exception occurred.
        /// </summary>
        private static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state) loading = false;
            return __exception;
        }
    }

    internal static class UcuMoveToPatch
    {
        private static MethodBase TargetMethod() { return AccessTools.Method(AccessTools.TypeByName("UCU.Main"), "MoveTo", new Type[] { typeof(bool) }); }
        private static bool Prepare()
        {
            Type main = AccessTools.TypeByName("UCU.Main");
            return main != null && AccessTools.Method(main, "MoveTo", new Type[] { typeof(bool) }) != null &&
                AccessTools.Field(main, "UI") != null && AccessTools.Field(main, "Minbutton") != null;
        }
        /// <summary>
        /// Always returns false, so the original MoveTo never runs. Bool true only moves the button
        /// to x 90. Bool false moves it to x -0.6 and then hides everything else.
        /// </summary>
        private static bool Prefix(object __instance, bool Bool)
        {
            Type type = __instance.GetType();
            RectTransform minButton = AccessTools.Field(type, "Minbutton").GetValue(__instance) as RectTransform;
            Transform ui = AccessTools.Field(type, "UI").GetValue(__instance) as Transform;
            if (minButton == null || ui == null) return false;
            minButton.position = new Vector3(Bool ? 90f : -0.6f, minButton.position.y, 0f);
            if (Bool) return false;
            foreach (Transform child in ui)
            {
                // Skips the button itself and any sibling with the same name, so the minimize
                // control stays visible.
                if (child == minButton || child.name == minButton.name) continue;
                if (child.name == "Minimized1")
                {
                    Toggle toggle = child.GetComponent<Toggle>();
                    if (toggle != null) toggle.isOn = false;
                }
                child.gameObject.SetActive(false);
            }
            // Includes inactive descendants, so toggles whose objects were just deactivated above
            // are switched off too.
            foreach (Transform child in ui.GetComponentsInChildren<Transform>(true))
                if (child != null && child.name.Contains("TOGGLE"))
                {
                    Toggle toggle = child.GetComponent<Toggle>();
                    if (toggle != null) toggle.isOn = false;
                }
            return false;
        }
    }
}
