/*
 * When Game.Awake finishes, caps the near and distant rain systems under the scene's Rain object
 * at the plugin's rain and distantRain values. Each child system is matched by case-sensitive name
 * substring, and LiveRain in the plugin repeats this pass when either setting changes.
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
    public class RainControl
    {

        [HarmonyPatch(typeof(Game), nameof(Game.Awake))]
        public static class Rain_Control
        {

            private static void Postfix(Game __instance)
            {
                if (__instance == null)
                    return;

                var rain = GameObject.Find("Rain")?.transform;
                if (rain == null)
                    return;

                var particleSystems = rain.GetComponentsInChildren<ParticleSystem>();
                if (particleSystems == null)
                    return;

                // A missing Rain object leaves everything untouched, and systems matching neither
                // substring keep their own limits.
                foreach (ParticleSystem ps in particleSystems)
                {

                    //Make sure this controls rain only
                    if (ps.name.Contains("RainTest"))
                    {
                        var main = ps.main;
                        main.maxParticles = ParticleControlPlugin.rain.Value;
                    }


                    if (ps.name.Contains("distant_rain"))
                    {
                        var main = ps.main;
                        main.maxParticles = ParticleControlPlugin.distantRain.Value;
                    }

                    

                }
            }
        }
    }
}
