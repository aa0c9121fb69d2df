/*
 * Makes the footsteps of players scaled above 1 louder, lower and audible farther away. After
 * FootStep.DoEffect runs, Play filters out unsuitable players and motions. It then borrows a
 * walking sound prefab from the Troll prefab and spawns it under a temporary holder, with volume,
 * pitch and range adjusted from the scale. Separately, a prefix on UpdateFootstep widens
 * m_footstepCullDistance for the duration of the call, and its finalizer puts the old value back.
 * SizeFootstepSound tags each spawned sound with its scale, gain and source character.
 */
using System;
using HarmonyLib;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

internal sealed class SizeFootstepSound : MonoBehaviour
{
    internal float Scale;
    internal float Gain;
    internal ZDOID Character;
}

internal static class PlayerSizeHeavyStep
{
    private static ZNetScene? sourceScene;
    private static GameObject? soundPrefab;
    /// <summary>
    /// searched marks that the lookup already ran for the current scene, so a failed search is not
    /// repeated on every step; soundPrefab then stays null.
    /// </summary>
    private static bool searched;

    internal static void Play(FootStep footsteps, FootStep.StepEffect effect, Vector3 point)
    {
        if (!footsteps || effect is null || !Plugin.Instance || !AudioMan.instance ||
            !PlayerSizeClient.TryScale(footsteps.transform, out float scale) || scale <= 1 ||
            !footsteps.TryGetComponent(out Player player) || player.IsDead() || player.InGhostMode() ||
            AdminPrivacyClient.Hidden(player) || player.IsSwimming() || player.IsSneaking() ||
            player.IsDebugFlying() || player.IsFlying() || player.IsAttached() || player.IsRiding()) return;
        if ((effect.m_motionType & (FootStep.MotionType.Jog | FootStep.MotionType.Run |
                FootStep.MotionType.Climbing | FootStep.MotionType.Land | FootStep.MotionType.Walk)) == 0) return;
        Camera? camera = Utils.GetMainCamera();
        // A squared distance of 10000 is a 100-unit radius, which matches the largest maxDistance
        // set below.
        if (!camera || (camera!.transform.position - point).sqrMagnitude > 10000) return;
        int preference = Plugin.Instance!.GiantFootstepVolume.Value;
        float gain = PlayerSizeFootstepRules.Gain(scale, preference);
        if (gain <= 0 || !FindSound()) return;
        GameObject holder = new("Giant footstep");
        // The holder starts inactive so the instantiated sound does not wake before its volume,
        // pitch and AudioSource settings are changed. It is activated at the end, and Destroy
        // after 6 seconds removes the holder and the sound together.
        holder.SetActive(false);
        UnityEngine.Object.Destroy(holder, 6);
        GameObject sound = UnityEngine.Object.Instantiate(
            soundPrefab!, point, Quaternion.identity, holder.transform);
        SizeFootstepSound controller = sound.AddComponent<SizeFootstepSound>();
        controller.Scale = scale; controller.Gain = gain;
        controller.Character = player.GetZDOID();
        float pitch = PlayerSizeFootstepRules.Pitch(scale);
        // amount runs from 0 at scale 1 to 1 at scale 10 along a square root. For example, scale
        // 3.25 gives 0.5, so minDistance is 18.5 and maxDistance is 62.5. Lerp clamps, so scales
        // above 10 stop at 35 and 100.
        float amount = Mathf.Sqrt((scale - 1) / 9);
        foreach (ZSFX source in sound.GetComponentsInChildren<ZSFX>(true))
        {
            // Clamping after the gain keeps both volume bounds within 0..1 however large the gain
            // is.
            source.m_minVol = Mathf.Clamp01(source.m_minVol * gain);
            source.m_maxVol = Mathf.Clamp01(source.m_maxVol * gain);
            source.m_minPitch *= pitch;
            source.m_maxPitch *= pitch;
            source.SetSoundEffectCreator(player.GetZDOID());
            AudioSource? audio = source.GetComponent<AudioSource>();
            if (audio)
            {
                audio!.spatialBlend = 1;
                audio.playOnAwake = false;
                audio.dopplerLevel = 0;
                audio.rolloffMode = AudioRolloffMode.Linear;
                audio.minDistance = Mathf.Lerp(2f, 35f, amount);
                audio.maxDistance = Mathf.Lerp(25f, 100f, amount);
            }
        }

        holder.SetActive(true);
    }

    private static bool FindSound()
    {
        if (!ZNetScene.instance) return false;
        if (sourceScene != ZNetScene.instance)
        {
            // Reload gameplay content when the world scene changes instead of retaining its prefabs.
            sourceScene = ZNetScene.instance;
            soundPrefab = null;
            searched = false;
        }

        // Returns the cached prefab through UnityEngine.Object's bool conversion, which is false
        // if the earlier search found nothing.
        if (searched) return soundPrefab;
        searched = true;
        GameObject? troll = ZNetScene.instance.GetPrefab("Troll");
        FootStep? step = troll ? troll!.GetComponent<FootStep>() : null;
        if (!step || step!.m_effects is null) return false;
        foreach (FootStep.StepEffect effect in step!.m_effects)
        {
            if (effect?.m_effectPrefabs is null ||
                (effect.m_motionType & (FootStep.MotionType.Jog | FootStep.MotionType.Run |
                    FootStep.MotionType.Walk)) == 0) continue;
            foreach (GameObject prefab in effect.m_effectPrefabs)
            {
                // Prefabs with a ZNetView anywhere inside are skipped. The first remaining one
                // whose ZSFX has clips is chosen.
                if (!prefab || prefab!.GetComponentInChildren<ZNetView>(true)) continue;
                ZSFX? sound = prefab.GetComponentInChildren<ZSFX>(true);
                if (!sound || sound!.m_audioClips is null || sound.m_audioClips.Length == 0) continue;
                soundPrefab = prefab;
                return true;
            }
        }

        return false;
    }
}

[HarmonyPatch(typeof(FootStep), nameof(FootStep.DoEffect))]
internal static class PlayerSizeFootstepEffect
{
    private static void Postfix(FootStep __instance, FootStep.StepEffect effect, Vector3 point, bool __runOriginal)
    {
        if (__runOriginal) PlayerSizeHeavyStep.Play(__instance, effect, point);
    }
}

[HarmonyPatch(typeof(FootStep), nameof(FootStep.UpdateFootstep))]
internal static class PlayerSizeFootstepDistance
{
    private readonly struct DistanceScope
    {
        internal readonly FootStep Steps;
        internal readonly float Previous;
        internal readonly float Applied;

        internal DistanceScope(FootStep steps, float scale)
        {
            Steps = steps; Previous = steps.m_footstepCullDistance;
            // Applied never shrinks the distance and is capped at 200 unless the original was
            // already larger. For example, 30 at scale 3 gives 90, 80 at scale 4 gives 200, and
            // 250 stays 250.
            Applied = Mathf.Max(Previous, Mathf.Min(200f, Previous * scale));
            steps.m_footstepCullDistance = Applied;
        }
    }

    private static void Prefix(FootStep __instance, out DistanceScope __state)
    {
        __state = default;
        if (__instance.TryGetComponent<Player>(out _) &&
            PlayerSizeClient.TryScale(__instance.transform, out float scale) && scale > 1 &&
            float.IsFinite(__instance.m_footstepCullDistance) && __instance.m_footstepCullDistance > 0)
            __state = new DistanceScope(__instance, scale);
    }

    private static Exception? Finalizer(DistanceScope __state, Exception? __exception)
    {
        // The value is restored only if the field still holds what the prefix set, so a change
        // made during the call is kept. A default scope has a null Steps and does nothing.
        if (__state.Steps && __state.Steps.m_footstepCullDistance == __state.Applied)
            __state.Steps.m_footstepCullDistance = __state.Previous;
        return __exception;
    }
}
