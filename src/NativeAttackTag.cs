/*
 * Holds an attack token on a game object and drops it when disabled.
 */
using UnityEngine;

namespace TabsTeamfightTactics.Next {
    internal sealed class NativeAttackTag : MonoBehaviour { internal ClassEffects.AttackToken Token; private void OnDisable() { Token = null; } }
}
