/*
 * Runs the HEVSuits plugin against the game's player, round and engine-loop classes and checks
 * what it plays, logs and draws. Each test starts with Load, which removes the previous plugin
 * object and its Harmony patches, builds a fresh temporary plugin folder and starts the plugin on
 * the ship with everyone at full health. Sounds are found by comparing the "HEVOneShot" audio
 * sources before and after an action, and times come from stepping whole engine frames. The round
 * and the three players are built once in the static constructor and shared by all tests, which is
 * why test parallelization is switched off for the assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using HEVSuits;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Video;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HEVSuits.Tests
{
    /// <summary>
    /// One test a job of shared/JOBS.md, with the plugin started as the loader and the game start it,
    /// then the rules that the jobs rest on.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Hurt sounds are checked only for membership in this set, so any of these clips passes.
        /// </summary>
        private static readonly string[] HurtLines = {
            "minor_lacerations", "major_lacerations", "blood_loss", "seek_medic", "warning", "morphine_shot"
        };
        /// <summary>
        /// Load deletes this file unless keepConfig is set, so each test starts from the default
        /// config the plugin writes.
        /// </summary>
        private static readonly string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", Plugin.Guid + ".cfg");
        /// <summary>
        /// local (id 0) is registered as the local player; mate (id 2) and other (id 3) are
        /// teammates with separate ids, so J3 can show that cooldowns are kept per player.
        /// </summary>
        private static readonly PlayerControllerB local, mate, other;
        /// <summary>
        /// The host object from the previous Load; it is null only before the first load in the
        /// run.
        /// </summary>
        private static GameObject loaded;

        /// <summary>
        /// These objects are created once, so health, held items and positions carry over between
        /// tests unless Load or the test resets them.
        /// </summary>
        static JobTests()
        {
            new GameObject("StartOfRound").AddComponent<StartOfRound>();
            local = Player(0);
            mate = Player(2);
            other = Player(3);
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = local;
        }

        // ---------- the host's part ----------

        private static PlayerControllerB Player(ulong id)
        {
            // The object name carries the id, so Player(2) is named "Player2".
            PlayerControllerB p = new GameObject("Player" + id).AddComponent<PlayerControllerB>();
            p.playerClientId = id;
            return p;
        }

        /// <summary>
        /// Loads the plugin as the loader does, from a new plugin folder with the shipped sounds and
        /// what fill adds, on the ship with everyone healed; returns the log.
        /// </summary>
        private static string Load(Action<string> fill = null, bool keepConfig = false)
        {
            if (loaded != null)
            {
                // A boot sequence that the last test left runs out first.
                EngineLoop.Run(45f);
                // Without this, two plugin objects would react to the same event.
                Object.Destroy(loaded);
                // Removing the old patches keeps one postfix per patched method, which J1 checks
                // with Assert.Single.
                new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            }
            // A new folder on every load keeps files that a test adds (broken.wav, hev_boot.mp4,
            // frames) out of later tests.
            string dir = Directory.CreateTempSubdirectory().FullName;
            string sounds = Directory.CreateDirectory(Path.Combine(dir, "HEVSuitsSounds")).FullName;
            foreach (string f in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "HEVSuitsSounds")))
                File.Copy(f, Path.Combine(sounds, Path.GetFileName(f)));
            // fill runs after the shipped sounds are copied, so it can add to or overwrite them.
            if (fill != null) fill(dir);
            if (!keepConfig && File.Exists(ConfigPath)) File.Delete(ConfigPath);
            // The plugin is started from dir rather than from the test binaries.
            BaseUnityPlugin.LoadFolder = dir;
            // Everything the plugin writes to the console while starting ends up in the returned
            // log.
            return Captured(() =>
            {
                loaded = new GameObject("BepInEx_Manager");
                loaded.AddComponent<Plugin>();
                StartOfRound.Instance.inShipPhase = true;
                local.health = mate.health = other.health = 100;
                local.currentlyHeldObjectServer = null;
                // A zero-damage hit at full health plays nothing, as J2 shows, but lets the plugin
                // see health 100 before the test starts.
                local.DamagePlayer(0);
                // Three seconds of frames let preloading and video preparation finish, so their
                // log lines are in the returned log.
                EngineLoop.Run(3f);
            });
        }

        private static string Captured(Action act)
        {
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            // The finally restores the console even when act throws, so later output is not sent
            // to a stale writer.
            try { act(); }
            finally { Console.SetOut(console); }
            return log.ToString();
        }

        private static AudioSource[] OneShots()
        {
            return Object.FindObjectsOfType<AudioSource>().Where(s => s.name.StartsWith("HEVOneShot")).ToArray();
        }

        /// <summary>The one-shot sounds that act starts.</summary>
        private static AudioSource[] Played(Action act)
        {
            AudioSource[] before = OneShots();
            act();
            // Only sources that are new after act remain; a sound that starts and is destroyed
            // inside act is not seen.
            return OneShots().Except(before).ToArray();
        }

        /// <summary>
        /// This fails when act starts no sound or more than one.
        /// </summary>
        private static string Clip(Action act) { return Assert.Single(Played(act)).clip.name; }

        /// <summary>Runs the game; each one-shot sound that starts, with its time from now.</summary>
        private static List<(double at, AudioSource src)> Timeline(float seconds)
        {
            float start = Time.time;
            List<(double, AudioSource)> started = new List<(double, AudioSource)>();
            // The frame count is rounded, and each start time is rounded to 0.1 s, so boot steps
            // compare as 1.0, 11, 15 and so on.
            for (int i = (int)Math.Round(seconds / EngineLoop.FrameSeconds); i > 0; i--)
            {
                started.AddRange(Played(() => EngineLoop.Frame()).Select(s => (Math.Round(Time.time - start, 1), s)));
            }
            return started;
        }

        private static void PressF8()
        {
            // One frame after the press lets the plugin's update see the key.
            Keyboard.current.f8Key.Press();
            EngineLoop.Frame();
        }

        /// <summary>The boot overlay's rows in the last OnGUI pass.</summary>
        private static List<string> Rows()
        {
            // This skips the title and the label after it; when no title is drawn, SkipWhile
            // consumes every label and the result is empty.
            return GUI.labels.SkipWhile(l => l != "H.E.V. MARK IV").Skip(2).ToList();
        }

        private static Transform Followed(AudioSource src)
        {
            FollowTarget follower = src.gameObject.GetComponent<FollowTarget>();
            // "is null", as the sound may be gone already and the engine's == would say null.
            return follower is null ? null : follower.target;
        }

        private static byte[] Png(int size)
        {
            byte[] b = new byte[24];
            new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52 }.CopyTo(b, 0);
            // Only bytes 19 and 23 vary; the frames test expects a file made with Png(10) to be
            // drawn as 10x10.
            b[19] = b[23] = (byte)size;
            return b;
        }

        // ---------- the jobs ----------

        [Fact]
        public void J1_LoadWritesTheConfigLoadsTheSoundsAndPatches()
        {
            // A file with a .wav name but text content must be counted and then fail to load,
            // without stopping the others.
            string log = Load(dir => File.WriteAllText(Path.Combine(dir, "HEVSuitsSounds", "broken.wav"), "not a wav"));

            string cfg = File.ReadAllText(ConfigPath);
            // Counts config entries by the lines that start with "name = ".
            Assert.Equal(31, Regex.Matches(cfg, @"^\w+ = ", RegexOptions.Multiline).Count);
            Assert.Contains("Found 24 wav files.", log);
            Assert.Contains("Failed loading broken.wav", log);
            // Of the 24 files found, broken.wav fails, which leaves 23 cached clips.
            Assert.Contains("Preload done. 23 clips cached.", log);
            Assert.Contains("HEV Suit Voice v2.7.0 loaded", log);
            foreach (string method in new[] { "DamagePlayer", "KillPlayer" })
                Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerControllerB), method)).Postfixes);

            // Reloading with the edited file kept shows that the plugin reads existing values
            // instead of rewriting the defaults.
            File.WriteAllText(ConfigPath, cfg.Replace("DeathSoundMode = user", "DeathSoundMode = hev"));
            Load(keepConfig: true);
            Assert.Equal("hev", Plugin.DeathSoundMode.Value);
        }

        [Fact]
        public void J2_OwnDamagePlaysTierWarningsAndHurtLinesOnTheLocalPlayer()
        {
            Load();
            // 100 - 19 = 81 is still in the top band, so this plays a hurt line at 0.75 volume
            // that follows the local player.
            AudioSource hurt = Assert.Single(Played(() => local.DamagePlayer(19)));
            Assert.Contains(hurt.clip.name, HurtLines);
            Assert.Equal(0.75f, hurt.volume);
            Assert.Same(local.transform, Followed(hurt));

            // The tier bounds are inclusive; a tier change plays inside the cooldown, the same tier
            // does not.
            Assert.Equal("health_dropping2", Clip(() => local.DamagePlayer(1)));
            // 80 - 1 = 79 is in the same tier and inside the cooldown, so nothing plays.
            Assert.Empty(Played(() => local.DamagePlayer(1)));
            EngineLoop.Run(2.1f);
            // After 2.1 s the cooldown is over and 78 plays a hurt line; 78 - 48 = 30 then reaches
            // health_critical, and 30 - 10 = 20 reaches near_death.
            Assert.Contains(Clip(() => local.DamagePlayer(1)), HurtLines);
            Assert.Equal("health_critical", Clip(() => local.DamagePlayer(48)));
            Assert.Equal("near_death", Clip(() => local.DamagePlayer(10)));

            local.health = 100;
            // Healing to 100 moves the tier back up, so a later hit down to 80 plays
            // health_dropping2 again.
            Assert.Empty(Played(() => local.DamagePlayer(0)));
            Assert.Equal("health_dropping2", Clip(() => local.DamagePlayer(20)));

            Plugin.EnableDamage.Value = false;
            // With damage sounds off, even a hit down to 20 plays nothing.
            Assert.Empty(Played(() => local.DamagePlayer(60)));
        }

        [Fact]
        public void J3_TeammateDamagePlaysOnTheTeammateWithItsOwnCooldown()
        {
            Load();
            // Teammate sounds use 0.8 volume and follow the teammate.
            AudioSource hurt = Assert.Single(Played(() => mate.DamagePlayer(40)));
            Assert.Contains(hurt.clip.name, HurtLines);
            Assert.Equal(0.8f, hurt.volume);
            Assert.Same(mate.transform, Followed(hurt));

            Assert.Empty(Played(() => mate.DamagePlayer(10)));
            // mate is still in its cooldown, but other has its own cooldown and plays.
            Assert.Single(Played(() => other.DamagePlayer(10)));
            EngineLoop.Run(1.6f);
            // Health goes 60, 50 and then 30 here, and after 1.6 s this plays seek_medic.
            Assert.Equal("seek_medic", Clip(() => mate.DamagePlayer(20)));

            Plugin.EnableTeammateDamage.Value = false;
            EngineLoop.Run(1.6f);
            Assert.Empty(Played(() => mate.DamagePlayer(1)));
        }

        [Fact]
        public void J4_DeathPlaysFlatForYouAndOnATeammate()
        {
            Load();
            AudioSource own = Assert.Single(Played(() => local.KillPlayer()));
            Assert.Equal("death_heart_monitor", own.clip.name);
            // The local death plays flat, with no spatial blend and no follow target; a teammate's
            // death follows the teammate.
            Assert.Equal(0f, own.spatialBlend);
            Assert.Null(Followed(own));
            Assert.Same(mate.transform, Followed(Assert.Single(Played(() => mate.KillPlayer()))));

            Plugin.EnableDeathSound.Value = false;
            Assert.Empty(Played(() => local.KillPlayer()));
        }

        [Fact]
        public void DeathSoundModeMatchesTrimmedAnyCaseOrTheFullClipName()
        {
            Load();
            // Modes are trimmed and matched without regard to case, a full clip name is used as
            // given, and an unknown mode or null gives death_heart_monitor.
            var modes = new[] {
                (" HEV ", "hev_dead_shutdown"), ("Heart", "heart_monitor_flatline"), ("hl_death_flatline", "hl_death_flatline"),
                ("flatline", "death_heart_monitor"), (null, "death_heart_monitor")
            };
            foreach (var (mode, clip) in modes)
            {
                Plugin.DeathSoundMode.Value = mode;
                // Repeated deaths with no wait between them each play, so deaths have no cooldown
                // here.
                Assert.Equal(clip, Clip(() => local.KillPlayer()));
            }
        }

        [Fact]
        public void J5_LandingPlaysTheBootSequenceOnce()
        {
            Load();
            local.health = 30;
            // Health 30 puts the player in the critical tier before landing, so the check after
            // the sequence shows that landing reset it.
            local.DamagePlayer(0);
            // Leaving the ship phase starts the sequence on the next frame, with flat music.
            StartOfRound.Instance.inShipPhase = false;
            EngineLoop.Frame();
            AudioSource music = Object.FindObjectsOfType<AudioSource>().Single(s => s.name == "HEVSuitsPersonalMusic");
            Assert.True(music.isPlaying);
            Assert.Equal("anomalous_materials", music.clip.name);
            Assert.Equal(0f, music.spatialBlend);

            var steps = Timeline(41f);
            Assert.Equal(Plugin.BootOrder, steps.Select(s => s.src.clip.name));
            // At speed 1 the steps start at 1, 11, 15, 19, 22, 25, 29, 33 and 37 s.
            Assert.Equal(new[] { 1.0, 11, 15, 19, 22, 25, 29, 33, 37 }, steps.Select(s => s.at));
            Assert.All(steps, s => Assert.Same(local.transform, Followed(s.src)));
            // The landing reset the damage tier.
            Assert.Equal("health_critical", Clip(() => local.DamagePlayer(0)));

            StartOfRound.Instance.inShipPhase = true;
            EngineLoop.Frame();
            Plugin.StartupOnEveryLanding.Value = false;
            StartOfRound.Instance.inShipPhase = false;
            // A second landing plays nothing once StartupOnEveryLanding is off; the first step
            // would come at 1 s.
            Assert.Empty(Timeline(2f));

            StartOfRound.Instance.inShipPhase = true;
            Plugin.StartupOnEveryLanding.Value = true;
            EngineLoop.Frame();
            Plugin.EnableStartup.Value = false;
            StartOfRound.Instance.inShipPhase = false;
            // The ship-phase frame first ends the previous landing, so only EnableStartup being
            // off keeps this landing silent.
            Assert.Empty(Timeline(2f));
        }

        [Fact]
        public void BootScheduleIsDividedBySpeed()
        {
            Load();
            Plugin.BootSequenceSpeed.Value = 2f;
            PressF8();
            var steps = Timeline(23f);
            // Offsets from the first step at speed 1 would be 0, 10, 14, 18, 21, 24, 28, 32 and 36
            // s; halved they give 0, 5, 7, 9, 10.5, 12, 14, 16 and 18 s.
            Assert.Equal(new[] { 0.0, 5, 7, 9, 10.5, 12, 14, 16, 18 }, steps.Select(s => Math.Round(s.at - steps[0].at, 1)));
        }

        [Fact]
        public void J6_F8PlaysTheBootSequenceAndSkipsAPressWhileItRuns()
        {
            Load();
            string log = Captured(() =>
            {
                PressF8();
                PressF8();
            });
            Assert.Contains("Boot sequence already playing, skipped.", log);
            // The skipped press does not add a second run, so each boot step appears exactly once.
            Assert.Equal(Plugin.BootOrder, Timeline(41f).Select(s => s.src.clip.name));
        }

        [Fact]
        public void J7_J8_J9_BootOverlayDrawsTextThenVideoThenFrames()
        {
            // Text, at speed 2: each message types in from its time, the last 12 rows show, and the
            // overlay closes 36 / 2 + 4 s after logon.
            Load();
            Plugin.BootSequenceSpeed.Value = 2f;
            PressF8();
            EngineLoop.Run(1f);
            // One second after the press, only the first row has started typing.
            Assert.Equal(new[] { "A" }, Rows());
            EngineLoop.Run(17.45f);
            List<string> rows = Rows();
            // Twelve rows are shown, so older rows have scrolled off the top.
            Assert.Equal(12, rows.Count);
            Assert.Equal("CALIBRATING ATMOSPHERIC CONTAMINANT SENSORS...", rows[0]);
            Assert.Equal("...CALIBRATED", rows[11]);
            EngineLoop.Run(0.8f);
            Assert.Equal("ALL SYSTEMS ONLINE", Rows().Last());
            EngineLoop.Run(3.6f);
            Assert.NotEmpty(Rows());
            EngineLoop.Run(0.2f);
            // The overlay closes between 22.85 s and 23.05 s after the press.
            Assert.Empty(Rows());

            Plugin.EnableBootOverlay.Value = false;
            PressF8();
            EngineLoop.Run(5f);
            Assert.Empty(Rows());
            EngineLoop.Run(20f);

            // Video: additive, then plain, then off.
            string log = Load(dir => File.WriteAllText(Path.Combine(dir, "hev_boot.mp4"), ""));
            Assert.Contains("Boot video prepared", log);
            VideoPlayer video = Object.FindObjectsOfType<VideoPlayer>().Single();
            Plugin.BootSequenceSpeed.Value = 3f;
            PressF8();
            EngineLoop.Run(2f);
            Assert.True(video.isPlaying);
            // While the video plays it is drawn at 1920x1080 in additive mode, and no text rows
            // are drawn.
            Assert.Contains("1920x1080 HEVVideoAdditive", GUI.textures);
            Assert.Empty(Rows());
            EngineLoop.Run(16f);
            Assert.False(video.isPlaying);

            Plugin.BootVideoAdditive.Value = false;
            PressF8();
            EngineLoop.Run(2f);
            // With additive mode off, the same size is drawn without the additive tag.
            Assert.Contains("1920x1080", GUI.textures);
            EngineLoop.Run(16f);

            Plugin.EnableBootVideo.Value = false;
            PressF8();
            EngineLoop.Run(2f);
            Assert.False(video.isPlaying);
            // With the video off, the text overlay is drawn instead.
            Assert.NotEmpty(Rows());
            EngineLoop.Run(16f);

            // Frames: in name order at 12 a second, the last held, over the video and the text, with
            // the HUD hidden.
            Load(dir =>
            {
                string frames = Directory.CreateDirectory(Path.Combine(dir, "HEVSuitsFrames")).FullName;
                // The files are written in reverse, f_2 first, so the test shows that name order,
                // not write order, decides the sequence.
                for (int i = 2; i >= 0; i--) File.WriteAllBytes(Path.Combine(frames, "f_" + i + ".png"), Png(10 * (i + 1)));
            });
            Plugin.BootSequenceSpeed.Value = 3f;
            Plugin.HudOnlyOnMoon.Value = false;
            PressF8();
            EngineLoop.Run(1f);
            Assert.Contains("10x10", GUI.textures);
            EngineLoop.Run(0.1f);
            Assert.Contains("20x20", GUI.textures);
            EngineLoop.Run(1f);
            // After two seconds only the last frame is held, and no labels are drawn, so the HUD
            // is hidden although HudOnlyOnMoon is off.
            Assert.Equal(new[] { "30x30" }, GUI.textures);
            Assert.Empty(GUI.labels);
            EngineLoop.Run(16f);
            // Once the sequence ends, the HUD comes back and shows full health.
            Assert.Contains("100+", GUI.labels);
        }

        [Fact]
        public void J10_HudShowsHealthAndBatteryOffTheShip()
        {
            Load();
            // Startup is off so that landing does not draw the boot overlay over the HUD.
            Plugin.EnableStartup.Value = false;
            local.health = 75;
            GrabbableObject item = new GameObject("Flashlight").AddComponent<GrabbableObject>();
            item.insertedBattery = new Battery(0.5f);
            local.currentlyHeldObjectServer = item;
            EngineLoop.Frame();
            Assert.Empty(GUI.labels);

            StartOfRound.Instance.inShipPhase = false;
            EngineLoop.Frame();
            // A battery charge of 0.5 is shown as 50; Distinct allows for a label drawn more than
            // once in a frame.
            Assert.Equal(new[] { "75+", "50" }, GUI.labels.Distinct());
            local.currentlyHeldObjectServer = null;
            EngineLoop.Frame();
            // With nothing held, the battery shows 0.
            Assert.Equal(new[] { "75+", "0" }, GUI.labels.Distinct());

            StartOfRound.Instance.inShipPhase = true;
            Plugin.HudOnlyOnMoon.Value = false;
            EngineLoop.Frame();
            Assert.Contains("75+", GUI.labels);
            Plugin.EnableHud.Value = false;
            EngineLoop.Frame();
            Assert.Empty(GUI.labels);
        }

        [Fact]
        public void J11_VoiceFollowsItsSpeakerUntilItIsGone()
        {
            Load();
            // A new player, id 7, that no other test uses; its sound is positional and placed 1.4
            // above the player.
            PlayerControllerB p = Player(7);
            p.transform.position = new Vector3(5f, 0f, 3f);
            AudioSource src = Assert.Single(Played(() => p.DamagePlayer(10)));
            Assert.Equal(1f, src.spatialBlend);
            Assert.Equal(new Vector3(5f, 1.4f, 3f), src.transform.position);

            p.transform.position = new Vector3(10f, 0f, 0f);
            EngineLoop.Frame();
            Assert.Equal(new Vector3(10f, 1.4f, 0f), src.transform.position);
            // Once the speaker is inactive, the sound stays at its last position.
            p.gameObject.SetActive(false);
            p.transform.position = Vector3.zero;
            EngineLoop.Frame();
            Assert.Equal(new Vector3(10f, 1.4f, 0f), src.transform.position);
            Object.Destroy(p.gameObject);
            EngineLoop.Frame();
            p.gameObject.SetActive(true);
            EngineLoop.Frame();
            // Destroying the player and then reactivating the object does not restore the follow.
            Assert.Equal(new Vector3(10f, 1.4f, 0f), src.transform.position);

            // The placeholder clips last 1 s; the object goes 0.3 s after.
            EngineLoop.Run(1.05f);
            // These checks use the engine's ==, so a destroyed source compares equal to null.
            Assert.True(src != null);
            EngineLoop.Run(0.1f);
            Assert.True(src == null);

            Plugin.PositionalAudio.Value = false;
            AudioSource flat = Assert.Single(Played(() => mate.DamagePlayer(1)));
            Assert.Equal(0f, flat.spatialBlend);
            // With positional audio off, teammate sounds play flat and follow no one.
            Assert.Null(Followed(flat));
        }
    }
}
