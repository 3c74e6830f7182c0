// The example host: does the loader's, the engine's and the game's part for the plugin. It loads
// the plugin, then reads commands from standard input, one a line, running frames of the stand-in
// engine in its own clock.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GameNetcodeStuff;
using HEVSuits;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

static class Program
{
    /// <summary>
    /// One player controller per client id, made on first use by Player and kept for the whole run;
    /// id 0 is the local player that GameNetworkManager is given here in Main.
    /// </summary>
    static readonly Dictionary<ulong, PlayerControllerB> players = new Dictionary<ulong, PlayerControllerB>();

    static void Main()
    {
        // AddComponent calls Awake at once, so the plugin's Awake runs before StartOfRound and
        // GameNetworkManager exist.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        new GameObject("StartOfRound").AddComponent<StartOfRound>();
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = Player(0);
        // The game runs frames while the sounds load.
        EngineLoop.Run(2f);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) continue;
            Console.WriteLine("> " + line);
            switch (a[0])
            {
                // Runs round(seconds / 0.05) frames, then the one at the end of the loop: "wait 1"
                // gives 20 + 1 frames, 1.05 seconds of clock.
                case "wait": EngineLoop.Run(Number(a[1])); break;
                case "land": StartOfRound.Instance.inShipPhase = false; break;
                case "orbit": StartOfRound.Instance.inShipPhase = true; break;
                // Press marks the key for the next frame count, which is the frame run at the end
                // of this pass through the loop.
                case "f8": Keyboard.current.f8Key.Press(); break;
                case "damage": Player(a.Length > 2 ? ulong.Parse(a[2]) : 0).DamagePlayer(int.Parse(a[1])); break;
                case "kill": Player(a.Length > 1 ? ulong.Parse(a[1]) : 0).KillPlayer(); break;
                case "move": Player(ulong.Parse(a[1])).transform.position = new Vector3(Number(a[2]), Number(a[3]), Number(a[4])); break;
                case "battery": Battery(a[1]); break;
                case "gui":
                    // The HUD draws each number several times over; one of each run is enough.
                    Console.WriteLine("labels: " + string.Join(" | ", GUI.labels.Where((l, i) => i == 0 || l != GUI.labels[i - 1])));
                    // Counts equal entries, e.g. "2 x 64x64" for two draws of a 64 by 64 texture.
                    Console.WriteLine("textures: " + string.Join(", ", GUI.textures.GroupBy(t => t).Select(g => g.Count() + " x " + g.Key)));
                    break;
                case "sounds":
                    foreach (AudioSource s in Object.FindObjectsOfType<AudioSource>().Where(s => s.name.StartsWith("HEVOneShot")))
                        Console.WriteLine("{0}: {1} at {2}", s.name, s.clip.name, s.transform.position);
                    break;
                // continue skips the frame below, so an unknown command doesn't move the clock.
                default: Console.WriteLine("Unknown command: " + line); continue;
            }
            EngineLoop.Frame();
        }
    }

    /// <summary>
    /// Uses the invariant culture, so decimals are written with a dot, e.g. 0.5, whatever the
    /// machine's locale.
    /// </summary>
    static float Number(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

    static PlayerControllerB Player(ulong id)
    {
        if (!players.TryGetValue(id, out PlayerControllerB p))
        {
            p = new GameObject("Player" + id).AddComponent<PlayerControllerB>();
            p.playerClientId = id;
            players[id] = p;
        }
        return p;
    }

    static void Battery(string charge)
    {
        PlayerControllerB local = Player(0);
        if (charge == "none") { local.currentlyHeldObjectServer = null; return; }
        GrabbableObject item = new GameObject("Flashlight").AddComponent<GrabbableObject>();
        // The charge is the command's argument as a number, e.g. "battery 0.25"; each call adds a
        // new Flashlight object, and the earlier ones stay in the scene.
        item.insertedBattery = new Battery(Number(charge));
        local.currentlyHeldObjectServer = item;
    }
}
