/*
 * At game start, caps the particle counts of the ash-rain effect's child particle systems using
 * the plugin's ash, zinder and mist settings. A Harmony postfix on Game.Awake finds the AshRain
 * scene object and walks every ParticleSystem beneath it, matching each by case-sensitive name
 * substring. The plugin's LiveAsh repeats this pass whenever one of those settings changes.
 */
using System;
using System.Linq;
using ParticleControl;
using BepInEx;
using HarmonyLib;
using System.Reflection.Emit;
using UnityEngine;
using ServerSync;
using BepInEx.Configuration;
using BepInEx.Logging;
using static BepInEx.Logging.LogLevel;

namespace ParticleControl
{
    public class AshControl
    {

        [HarmonyPatch(typeof(Game), nameof(Game.Awake))]
        public static class Ash_Control
        {

            private static void Postfix(Game __instance)
            {
                if (__instance == null)
                    return;

                var ashRain = GameObject.Find("AshRain")?.transform;
                if (ashRain == null)
                    return;

                var particleSystems = ashRain.GetComponentsInChildren<ParticleSystem>();
                if (particleSystems == null)
                    return;

                foreach (ParticleSystem ps in particleSystems)
                {

                    if (ps.name.Contains("ash"))
                    {
                        // The module is copied to a local because C# cannot set a member on a
                        // struct returned by a property; writes through the local still reach the
                        // particle system.
                        var main = ps.main;
                        main.maxParticles = ParticleControlPlugin.ash.Value;
                    }

                    if (ps.name.Contains("zinder"))
                    {
                        var main = ps.main;
                        main.maxParticles = ParticleControlPlugin.zinder.Value;
                    }

                    if (ps.name.Contains("mist"))
                    {
                        var main = ps.main;
                        main.maxParticles = ParticleControlPlugin.mist.Value;
                    }
                }

            }
        }
    }
}
