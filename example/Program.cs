// The host's part: BepInEx loads the plug-in, then the game builds its scene and starts.
// The current folder is the game folder; the settings are in BepInEx/config/cytelor.ParticleControl.cfg under it.
using System;
using System.Linq;
using ParticleControl;
using UnityEngine;

// Made before the scene, as BepInEx loads plug-ins first; AddComponent runs the plug-in's Awake at
// once.
var plugin = new GameObject("BepInEx_Manager").AddComponent<ParticleControlPlugin>();
var main = Host.BuildWorld();
Host.StartGame(main);
Host.PrintTable(main);
// Each line read reprints the table, so .cfg edits can be watched taking effect; end of input ends
// the run.
while (Console.ReadLine() != null)
    Host.PrintTable(main);
UnityEngine.Object.Destroy(plugin);

public static class Host
{
    // The game's scene, with the vanilla amounts of its weather particle systems.
    public static GameObject BuildWorld()
    {
        var main = new GameObject("_GameMain");
        Part(main, "Rain", ("RainTest", 1000), ("distant_rain", 1000));
        Part(main, "Snow", ("snow", 2000), ("vfx_ground_fog", 1000));
        Part(main, "SnowStorm", ("snow", 2000));
        Part(main, "GlobalWindParticles", ("particles_pixel", 1000), ("particles_windlines", 500));
        Part(main, "AshRain", ("ash", 5000), ("zinder", 1000), ("mist", 1000));
        return main;
    }

    // The game starts: its ZNetScene holds the status effect prefabs, then Game wakes.
    public static void StartGame(GameObject main)
    {
        var scene = main.AddComponent<ZNetScene>();
        scene.m_prefabs.Add(Part(main, "vfx_Freezing", ("vfx_BloodHit 1", 1000), ("soft cloud", 1000)));
        scene.m_prefabs.Add(Part(main, "vfx_Cold", ("vfx_BloodHit 1", 100), ("soft cloud", 100)));
        // vfx_Wet alone gets a gravity, and the table prints gravityModifier for it alone; setting
        // it on the MainModule copy still reaches the system.
        var wet = Part(main, "vfx_Wet", ("vfx_BloodHit 1", 30));
        var wetMain = wet.GetComponentsInChildren<ParticleSystem>()[0].main;
        wetMain.gravityModifier = 0.15f;
        scene.m_prefabs.Add(wet);
        // Amount 0 leaves these parts without a particle system; the table shows their localScale
        // instead, which the size settings change.
        scene.m_prefabs.Add(Part(main, "vfx_Burning", ("flames (1)", 0)));
        scene.m_prefabs.Add(Part(main, "vfx_Poison", ("smoke_world", 0)));
        scene.m_prefabs.Add(Part(main, "vfx_Tared", ("tardrop", 0), ("splush", 0), ("flow", 0), ("blob_splat", 0)));
        // Game comes last: the tests show settings reach the scene only once the game starts, by
        // then the prefabs are in ZNetScene.
        main.AddComponent<Game>();
    }

    // A child of main holding a child for each part: a particle system with its amount, or, at 0, a plain transform.
    private static GameObject Part(GameObject main, string name, params (string name, int amount)[] parts)
    {
        var part = new GameObject(name);
        part.transform.SetParent(main.transform);
        foreach (var (childName, amount) in parts)
        {
            var child = new GameObject(childName);
            child.transform.SetParent(part.transform);
            if (amount == 0)
                continue;
            var system = child.AddComponent<ParticleSystem>().main;
            system.maxParticles = amount;
        }
        return part;
    }

    public static void PrintTable(GameObject main)
    {
        foreach (var part in main.GetComponentsInChildren<Transform>().Where(part => part.parent?.parent == main.transform))
        {
            var system = part.GetComponent<ParticleSystem>();
            Console.WriteLine($"{part.parent.name} / {part.name}: " + (system == null ? $"localScale {part.localScale}"
                : $"maxParticles {system.main.maxParticles}" + (part.parent.name == "vfx_Wet" ? $", gravityModifier {system.main.gravityModifier}" : "")));
        }
        Console.WriteLine();
    }
}
