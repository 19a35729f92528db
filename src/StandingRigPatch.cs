/*
 * Rewrites StandingHandler.BatchedFixedUpdate with Harmony so each call to
 * Rigidbody.AddForce(Vector3, ForceMode) goes through a helper that skips null or destroyed
 * bodies.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TabsTeamfightTactics.Next
{
    [HarmonyPatch(typeof(StandingHandler), "BatchedFixedUpdate")]
    internal static class StandingRigPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var add = AccessTools.Method(typeof(Rigidbody), "AddForce", new[] { typeof(Vector3), typeof(ForceMode) });
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(add))
                {
                    // The body already on the stack becomes the static helper's first argument, so
                    // the virtual call turns into a plain call.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(StandingRigPatch), nameof(AddForce));
                }
                yield return instruction;
            }
        }

        private static void AddForce(Rigidbody body, Vector3 force, ForceMode mode)
        {
            if (body != null) body.AddForce(force, mode);
        }
    }
}
