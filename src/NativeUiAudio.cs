/*
 * Plays interface and unit-voice sound effects through the game's SoundPlayer service, looked up
 * on every call, so a missing service just skips the sound. The fixed UI clips are built once as
 * static path data. Unit voices are resolved lazily from each blueprint's vocal reference and
 * cached by that key. Any failure is caught and logged at debug level instead of reaching the
 * caller.
 */
using System;
using System.Collections.Generic;
using TFBGames;
using UnityEngine;

namespace TabsTeamfightTactics.Next
{
    internal static class NativeUiAudio
    {
        static readonly AudioPathData UnitClick = new AudioPathData("UI", "Click", 1f, 1f);
        static readonly AudioPathData UnitHover = new AudioPathData("UI", "Hover", 1f, 1f);
        static readonly AudioPathData ChainWeapon = new AudioPathData("Western Attacks", "BallAndChain", 1f, 1f);
        static readonly Dictionary<string, AudioPathData> Voices = new Dictionary<string, AudioPathData>();

        internal static void UnitCardClick() { Play(UnitClick); }
        internal static void UnitCardHover() { Play(UnitHover); }
        internal static void EquipmentPlaced()
        {
            // The chain-weapon sound is placed at the main camera when one exists, and at the
            // world origin otherwise.
            Play(ChainWeapon, Camera.main != null ? Camera.main.transform.position : Vector3.zero);
        }

        internal static void UnitPurchased(NativeUnit unit)
        {
            if (unit == null || unit.Blueprint == null) return;
            try
            {
                string key = unit.Blueprint.VocalRef;
                if (string.IsNullOrEmpty(key)) return;
                AudioPathData path;
                // Only successful resolutions are cached, so a key that fails validation is tried
                // again on the next purchase.
                if (!Voices.TryGetValue(key, out path))
                {
                    path = null;
                    if (!AudioPathData.ValidateAndAssignPathData(key, ref path, unit.Blueprint) || path == null)
                        return;
                    Voices[key] = path;
                }
                // The blueprint's voice pitch is clamped to at least 0.01, so a zero or negative
                // pitch still plays.
                SoundPlayer player = ServiceLocator.GetService<SoundPlayer>();
                if (player != null)
                    player.PlaySoundEffectNonAlloc(path, 1f, Camera.main != null ? Camera.main.transform.position : Vector3.zero,
                        SoundEffectVariations.MaterialType.Default, null, Mathf.Max(.01f, unit.Blueprint.VoicePitch));
            }
            catch (Exception exception) { MainPlugin.Log.LogDebug("Native unit voice unavailable: " + exception.Message); }
        }

        /// <summary>
        /// A null origin becomes Vector3.zero through GetValueOrDefault, so the click and hover
        /// sounds play at the world origin.
        /// </summary>
        static void Play(AudioPathData path, Vector3? origin = null)
        {
            try
            {
                SoundPlayer player = ServiceLocator.GetService<SoundPlayer>();
                if (player != null) player.PlaySoundEffectNonAlloc(path, 1f, origin.GetValueOrDefault());
            }
            catch (Exception exception) { MainPlugin.Log.LogDebug("Native UI sound unavailable: " + exception.Message); }
        }
    }
}
