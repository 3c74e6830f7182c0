/*
 * Adds HEV-suit voice lines, a timed boot sequence and a health and battery HUD to the game, with
 * nearly all state held in static fields. Awake binds the config and builds a persistent 2D music
 * source. It then prepares an optional boot video and frame folder, attaches Harmony postfixes to
 * PlayerControllerB.DamagePlayer and KillPlayer, and starts a coroutine that caches each .wav in
 * the sound folder under its file name. The postfixes send local-player events to the self-damage
 * tiers or a 2D death clip, and send other players to cooldown-limited clips placed on their
 * transform. Update watches StartOfRound.inShipPhase for the ship-to-moon edge, or the F8 key, and
 * runs BootSequence. BootSequence plays nine cached clips on a timer and opens a time window in
 * which OnGUI draws frames, video or scrolling text, always after first drawing the HUD.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.InputSystem;
using UnityEngine.Video;
using Object = UnityEngine.Object;

namespace HEVSuits
{
    [BepInPlugin(Guid, "HEV Suit Voice", "2.7.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same string is also passed to the Harmony constructor in ApplyPatches, so it doubles
        /// as the patch owner id.
        /// </summary>
        public const string Guid = "com.prilavel.hevsuits";

        /// <summary>
        /// Static helpers such as TryGetClip and SpawnSource reach MonoBehaviour features through
        /// this instance, so they can only run after Awake has assigned it.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Assigned from the plugin's own logger in Awake; the Harmony postfixes use Log?. so they
        /// cannot throw if they fire before that.
        /// </summary>
        internal static ManualLogSource Log;

        // ---------- Config ----------
        internal static ConfigEntry<bool> EnableDamage;
        /// <summary>
        /// These entries are null until Awake binds them, so every static reader of .Value depends
        /// on Awake having run first.
        /// </summary>
        internal static ConfigEntry<bool> EnableTeammateDamage;
        internal static ConfigEntry<bool> EnableDeathSound;
        internal static ConfigEntry<string> DeathSoundMode;
        internal static ConfigEntry<bool> EnableStartup;
        internal static ConfigEntry<bool> EnableBootOverlay;
        internal static ConfigEntry<bool> EnableBootVideo;
        internal static ConfigEntry<float> BootVideoScale;
        internal static ConfigEntry<float> BootVideoOpacity;
        internal static ConfigEntry<bool>  BootVideoAdditive;
        internal static ConfigEntry<float> BootVideoBrightness;

        // ---------- HUD ----------
        internal static ConfigEntry<bool>  EnableHud;
        internal static ConfigEntry<float> HudScale;
        internal static ConfigEntry<float> HudOffsetX;
        internal static ConfigEntry<float> HudOffsetY;
        internal static ConfigEntry<bool>  HudHideDuringBoot;
        internal static ConfigEntry<bool>  HudOnlyOnMoon;

        // ---------- Background music ----------
        internal static ConfigEntry<bool> EnableAnomalousMaterials;
        internal static ConfigEntry<float> AnomalousVolume;
        internal static ConfigEntry<float> AnomalousLeadSeconds;
        internal static ConfigEntry<float> DamageVolume;
        internal static ConfigEntry<float> TeammateVolume;
        internal static ConfigEntry<float> DeathVolume;
        internal static ConfigEntry<float> StartupVolume;
        internal static ConfigEntry<float> DamageCooldown;
        internal static ConfigEntry<float> TeammateCooldown;
        internal static ConfigEntry<bool> StartupOnEveryLanding;
        internal static ConfigEntry<float> BootSequenceSpeed;

        // ---------- 3D audio ----------
        internal static ConfigEntry<bool> PositionalAudio;
        internal static ConfigEntry<float> MinDistance;
        internal static ConfigEntry<float> MaxDistance;

        // ---------- Boot sequence (total 36s at speed 1.0) ----------
        internal static readonly string[] BootOrder = {
            "01_hev_logon", "02_powerarmor_on", "03_atmospherics_on", "04_vitalsigns_on",
            "05_automedic_on", "06_weaponselect_on", "07_munitionview_on", "08_communications_on",
            "09_safe_day"
        };
        /// <summary>
        /// Index-aligned with BootOrder: entry i is the wait in seconds after clip i plays, before
        /// it is divided by the speed factor. The first eight add up to 10+4+4+3+3+4+4+4 = 36,
        /// which matches BootTotalSeconds. The final 0 is never waited on, because the loop skips
        /// the wait after the last clip.
        /// </summary>
        internal static readonly float[] BootDelays = {
            10.0f, 4.0f, 4.0f, 3.0f, 3.0f, 4.0f, 4.0f, 4.0f, 0.0f
        };

        /// <summary>
        /// Pool for the random same-tier self-damage line and for teammate hurt lines above 30%
        /// health; each entry must match a cached clip name.
        /// </summary>
        private static readonly string[] HurtLines = {
            "minor_lacerations", "major_lacerations", "blood_loss",
            "seek_medic", "warning", "morphine_shot"
        };

        /// <summary>
        /// Maps a clip name, which is the .wav file name without its extension, to the loaded
        /// AudioClip. LoadOne fills it and every playback path reads from it.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> cache = new Dictionary<string, AudioClip>();
        private static string soundDir;
        /// <summary>
        /// Stores the Time.time of the last voice line per teammate key, either playerClientId or
        /// the instance id fallback; ResetState clears it each round.
        /// </summary>
        private static readonly Dictionary<ulong, float> teammateCooldownMap = new Dictionary<ulong, float>();
        /// <summary>
        /// Starts far in the past so the first same-tier hurt line is never held back by
        /// DamageCooldown.
        /// </summary>
        private static float lastHurtSound = -999f;
        /// <summary>
        /// Self-damage tier from 0 (healthy) to 3 (near death); a line plays only when the tier
        /// rises or stays the same, never when it falls.
        /// </summary>
        private static int currentTier = 0;
        /// <summary>
        /// Set on the first automatic boot run; with StartupOnEveryLanding off, this alone stops
        /// later landings from replaying the boot.
        /// </summary>
        private static bool hasPlayedStartup = false;
        /// <summary>
        /// Starts true, so the first frame that reads inShipPhase as false counts as leaving the
        /// ship, and a game that begins in orbit does not trigger a boot.
        /// </summary>
        private static bool lastInShipPhase = true;
        /// <summary>
        /// True while PreloadAll runs; BootSequence waits on it, and TryGetClip uses it to choose a
        /// delayed retry over a warning.
        /// </summary>
        private static bool preloading = false;
        /// <summary>
        /// Re-entry guard for BootSequence, so an F8 press during an automatic boot (or the
        /// reverse) does not start a second overlapping run.
        /// </summary>
        private static bool bootPlaying = false;
        /// <summary>
        /// One shared 2D source for the background track, so each PlayPersonal call cuts off
        /// whatever track it was playing.
        /// </summary>
        private static AudioSource musicSource;

        /// <summary>
        /// Played through PlayPersonal before the first boot clip when EnableAnomalousMaterials is
        /// on.
        /// </summary>
        private const string AnomalousClip = "anomalous_materials";

        private const string DeathClipUser = "death_heart_monitor";
        private const string DeathClipHL = "hl_death_flatline";
        private const string DeathClipHeart = "heart_monitor_flatline";
        private const string DeathClipHev = "hev_dead_shutdown";
        /// <summary>
        /// Resolved on every read, so a DeathSoundMode change in the config takes effect on the
        /// next death without a restart.
        /// </summary>
        private static string CurrentDeathClip
        {
            get
            {
                // The mode is trimmed, lower-cased and matched against either a short alias or a
                // full clip name. For example, " HL " becomes "hl" and maps to hl_death_flatline.
                // Null, empty or unknown values all fall through to death_heart_monitor.
                string m = (DeathSoundMode.Value ?? "").Trim().ToLowerInvariant();
                if (m == "hev" || m == DeathClipHev) return DeathClipHev;
                if (m == "heart" || m == DeathClipHeart) return DeathClipHeart;
                if (m == "hl" || m == DeathClipHL) return DeathClipHL;
                return DeathClipUser;
            }
        }

        // ---------- HUD resources ----------
        private static GUIStyle styleHudNum, styleHudLabel, styleHudNumBig;
        /// <summary>
        /// Built once by EnsureHudResources on the first HUD draw; texDot is a soft circle and
        /// texScan is a three-row stripe tiled for scanlines.
        /// </summary>
        private static Texture2D texDot, texScan;
        private static Texture2D texBolt;

        // ---------- boot text overlay assets ----------
        private static GUIStyle styleTitle, styleNormal, styleSuccess;
        /// <summary>
        /// Created lazily by EnsureOverlayResources, which treats a non-null texPanel as the sign
        /// that the whole set already exists.
        /// </summary>
        private static Texture2D texPanel, texBorder, texBarBg, texBarFill, texWhite;

        /// <summary>
        /// Reveal times for the matching BootMsgText rows, in speed-scaled seconds. At speed 2,
        /// "...ESTABLISHED" (2.0) appears 1 real second after the overlay starts. The last entry,
        /// 36.0, equals BootTotalSeconds.
        /// </summary>
        private static readonly float[] BootMsgTime = {
            0.0f, 1.2f, 2.0f, 3.0f, 4.2f, 10.2f, 12.5f,
            14.2f, 16.5f, 18.2f, 19.8f, 21.2f, 22.8f,
            24.2f, 26.0f, 28.2f, 30.0f, 32.2f, 34.0f, 36.0f
        };
        /// <summary>
        /// Rows are paired with BootMsgTime by index; OnGUI colours rows that start with "..." or
        /// "ALL SYSTEMS" with the success style.
        /// </summary>
        private static readonly string[] BootMsgText = {
            "ACTIVATING SYSTEMS",
            "ESTABLISHING HELMET LINK...",
            "...ESTABLISHED",
            "CALIBRATING FIT ADJUSTMENTS...",
            "...CALIBRATED",
            "CALIBRATING REACTIVE ARMOR SYSTEMS...",
            "...CALIBRATED",
            "CALIBRATING ATMOSPHERIC CONTAMINANT SENSORS...",
            "...CALIBRATED",
            "CALIBRATING VITALSIGN MONITORING SYSTEMS...",
            "...CALIBRATED",
            "CALIBRATING AUTOMATIC MEDICAL SYSTEMS...",
            "...CALIBRATED",
            "CALIBRATING DEFENSIVE WEAPON SELECTION SYSTEMS...",
            "...CALIBRATED",
            "CALIBRATING MUNITION LEVEL MONITORING SYSTEMS...",
            "...CALIBRATED",
            "CALIBRATING COMMUNICATIONS SYSTEMS...",
            "...CALIBRATED",
            "ALL SYSTEMS ONLINE"
        };
        /// <summary>
        /// Unscaled length of the boot sequence, used both for the progress bar and for the overlay
        /// end time (BootTotalSeconds / speed + 4).
        /// </summary>
        private const float BootTotalSeconds = 36f;

        /// <summary>
        /// Time.time when the overlay began; -1 means no boot has run yet, and OnGUI refuses to
        /// draw while it is negative.
        /// </summary>
        private static float bootOverlayStart = -1f;
        /// <summary>
        /// Copy of the clamped speed for the current run; it scales elapsed time only in the text
        /// overlay.
        /// </summary>
        private static float bootOverlaySpeed = 1f;
        private static bool bootOverlayActive = false;

        // ---------- Boot video ----------
        private static VideoPlayer bootVideo;
        /// <summary>
        /// Created only when a video file was found; the VideoPlayer renders into it and both draw
        /// paths read from it.
        /// </summary>
        private static RenderTexture bootVideoRT;
        private static string bootVideoPath;
        /// <summary>
        /// Set asynchronously by the prepareCompleted callback; until then StartBootVideo falls
        /// back to the text overlay.
        /// </summary>
        private static bool bootVideoPrepared = false;
        private static Material videoMat;           // additive-blend material

        // ---------- Boot frame sequence ----------
        private static string[] frameFiles;
        private static Texture2D frameTex;
        /// <summary>
        /// -1 forces a frame load on the first draw of every run, because BootSequence resets it
        /// when the overlay starts.
        /// </summary>
        private static int lastFrameIdx = -1;
        /// <summary>
        /// Playback rate of the PNG frames; at 12 fps, 432 frames would cover 36 seconds. Frame
        /// timing ignores BootSequenceSpeed.
        /// </summary>
        private const float FrameFps = 12f;

        /// <summary>
        /// Only true when SetupBootFrames found at least one f_*.png file and allocated the target
        /// texture; when true, frames take priority over video and text.
        /// </summary>
        private static bool HasFrames { get { return frameFiles != null && frameFiles.Length > 0 && frameTex != null; } }
        /// <summary>
        /// Absolute Time.time at which OnGUI closes the overlay and stops the video, even if the
        /// coroutine has not yet done so.
        /// </summary>
        private static float bootOverlayUntil = -1f;

        // ==================== Lifecycle ====================

        void Awake()
        {
            // Instance and Log are set before anything else because the setup helpers and the
            // coroutines below use both.
            Instance = this;
            Log = Logger;

            // Sounds folder next to DLL
            soundDir = Path.Combine(Path.GetDirectoryName(Info.Location) ?? ".", "HEVSuitsSounds");

            // Config.Bind creates each entry with its default on first run, or reads the saved
            // value. The AcceptableValueRange limits are applied again with Mathf.Clamp at most
            // use sites.
            EnableDamage = Config.Bind("General", "EnableDamage", true, "自己受伤时播放 HEV 语音（跟随自己）");
            EnableTeammateDamage = Config.Bind("General", "EnableTeammateDamage", true, "队友受伤时播放 HEV 语音（跟随队友，只有你听得见）");
            EnableDeathSound = Config.Bind("General", "EnableDeathSound", true, "死亡时播放音效");
            DeathSoundMode = Config.Bind("General", "DeathSoundMode", "user",
                "死亡音效：user = 你提供的 MP3（默认）；hl = 半条命心跳+flatline；heart = 合成蜂鸣；hev = HEV 停机音");
            EnableStartup = Config.Bind("General", "EnableStartup", true, "每次着陆时播放完整 HEV 启动序列");
            EnableBootOverlay = Config.Bind("General", "EnableBootOverlay", true, "显示备用文字覆盖层（视频加载失败时自动使用）");
            EnableBootVideo = Config.Bind("General", "EnableBootVideo", true, "播放黑山基地原版 HEV 启动画面视频（hev_boot.mp4）");
            BootVideoScale = Config.Bind("General", "BootVideoScale", 1.0f,
                new ConfigDescription("启动视频占屏幕高度的比例（1.0 = 铺满屏幕）", new AcceptableValueRange<float>(0.2f, 1.0f)));
            BootVideoOpacity = Config.Bind("General", "BootVideoOpacity", 1.0f,
                new ConfigDescription("启动视频不透明度", new AcceptableValueRange<float>(0.1f, 1.0f)));
            BootVideoAdditive = Config.Bind("General", "BootVideoAdditive", true,
                "把视频黑底去掉（加色混合），只在画面上叠加琥珀色文字，游戏画面仍然可见");
            BootVideoBrightness = Config.Bind("General", "BootVideoBrightness", 1.6f,
                new ConfigDescription("加色模式下的文字亮度增益（亮场景看不清就调高）", new AcceptableValueRange<float>(0.5f, 4.0f)));

            EnableHud = Config.Bind("HUD", "EnableHud", true, "在左下角显示半条命风格的血量和电量 HUD");
            HudScale = Config.Bind("HUD", "HudScale", 1.0f,
                new ConfigDescription("HUD 缩放", new AcceptableValueRange<float>(0.5f, 2.5f)));
            HudOffsetX = Config.Bind("HUD", "HudOffsetX", 0f,
                new ConfigDescription("HUD 左边距（像素）", new AcceptableValueRange<float>(0f, 800f)));
            HudOffsetY = Config.Bind("HUD", "HudOffsetY", 85f,
                new ConfigDescription("HUD 距屏幕底部的像素高度（调大可避开游戏自带 HUD）", new AcceptableValueRange<float>(60f, 800f)));
            HudHideDuringBoot = Config.Bind("HUD", "HudHideDuringBoot", true, "启动动画播放期间隐藏 HUD");
            HudOnlyOnMoon = Config.Bind("HUD", "HudOnlyOnMoon", true, "true = 只在落地任务中出现；false = 在飞船里也显示");
            EnableAnomalousMaterials = Config.Bind("General", "EnableAnomalousMaterials", true,
                "开一局时先播放 anomalous_materials 背景音乐（个人音轨不外放）");
            StartupOnEveryLanding = Config.Bind("General", "StartupOnEveryLanding", true,
                "true = 每轮都播；false = 只在第一次着陆时播");
            BootSequenceSpeed = Config.Bind("General", "BootSequenceSpeed", 1.0f,
                new ConfigDescription("启动序列速度倍率（1.0 = 36 秒；2.0 = 18 秒）", new AcceptableValueRange<float>(0.25f, 3.0f)));
            AnomalousVolume = Config.Bind("Audio", "AnomalousVolume", 0.5f,
                new ConfigDescription("anomalous_materials 背景音乐音量", new AcceptableValueRange<float>(0f, 1f)));
            AnomalousLeadSeconds = Config.Bind("Audio", "AnomalousLeadSeconds", 1.0f,
                new ConfigDescription("背景音乐比登录音提前多少秒", new AcceptableValueRange<float>(0f, 10f)));
            DamageVolume = Config.Bind("Audio", "DamageVolume", 0.75f, new ConfigDescription("自己受伤语音音量", new AcceptableValueRange<float>(0f, 1f)));
            TeammateVolume = Config.Bind("Audio", "TeammateVolume", 0.8f, new ConfigDescription("队友受伤语音音量", new AcceptableValueRange<float>(0f, 1f)));
            DeathVolume = Config.Bind("Audio", "DeathVolume", 0.9f, new ConfigDescription("死亡音效音量", new AcceptableValueRange<float>(0f, 1f)));
            StartupVolume = Config.Bind("Audio", "StartupVolume", 0.85f, new ConfigDescription("启动序列音量", new AcceptableValueRange<float>(0f, 1f)));
            DamageCooldown = Config.Bind("Audio", "DamageCooldown", 2.0f, new ConfigDescription("自己同类语音最小间隔（秒）", new AcceptableValueRange<float>(0f, 15f)));
            TeammateCooldown = Config.Bind("Audio", "TeammateCooldown", 1.5f, new ConfigDescription("同一队友两次语音最小间隔（秒）", new AcceptableValueRange<float>(0f, 15f)));

            PositionalAudio = Config.Bind("Audio3D", "PositionalAudio", true, "true = 3D 音效，声源绑定在发声者身上并跟随其移动");
            MinDistance = Config.Bind("Audio3D", "MinDistance", 2f, new ConfigDescription("满音量距离（米）", new AcceptableValueRange<float>(0.5f, 20f)));
            MaxDistance = Config.Bind("Audio3D", "MaxDistance", 60f, new ConfigDescription("完全衰减距离（米）", new AcceptableValueRange<float>(5f, 300f)));

            // persistent 2D AudioSource for personal music
            GameObject mo = new GameObject("HEVSuitsPersonalMusic");
            // Parented to the plugin object and marked DontDestroyOnLoad so the music source
            // survives scene changes between menu, ship and moon.
            mo.transform.SetParent(transform, false);
            DontDestroyOnLoad(mo);
            musicSource = mo.AddComponent<AudioSource>();
            musicSource.playOnAwake = false;
            musicSource.loop = false;
            // spatialBlend 0 makes the source fully 2D, so the track plays at the same level
            // wherever the listener stands.
            musicSource.spatialBlend = 0f;
            musicSource.dopplerLevel = 0f;

            // Order matters only partly: the video and frame setups just look for files, the
            // patches hook the game, and the preload runs in the background, so clips may still be
            // missing when the first hook fires.
            SetupVideoPlayer();
            SetupBootFrames();
            ApplyPatches();
            // Runs as a coroutine over several frames. Update can start a boot before it finishes,
            // which is why BootSequence polls the preloading flag.
            StartCoroutine(PreloadAll());
            Log.LogInfo("HEV Suit Voice v2.7.0 loaded. Sound dir: " + soundDir);
        }

        /// <summary>
        /// Finds hev_boot.mp4, creates a silent VideoPlayer that renders into a 1920x1080 texture,
        /// and starts an asynchronous Prepare. The additive material is built only when a file
        /// exists. Any exception is logged and leaves the video path unused.
        /// </summary>
        private void SetupVideoPlayer()
        {
            try
            {
                // base dir = next to the plugin DLL (e.g. BepInEx/plugins/HEVSuits/)
                string baseDir = Path.GetDirectoryName(Info.Location) ?? ".";
                // Video file — either next to DLL or in HEVSuitsSounds
                string[] candidates = {
                    Path.Combine(baseDir, "hev_boot.mp4"),
                    Path.Combine(baseDir, "HEVSuitsSounds", "hev_boot.mp4")
                };
                // The first existing candidate wins, so a file next to the DLL takes precedence
                // over one in HEVSuitsSounds.
                for (int i = 0; i < candidates.Length; i++)
                {
                    if (File.Exists(candidates[i])) { bootVideoPath = candidates[i]; break; }
                }
                // With no file found, bootVideo stays null; StartBootVideo and OnGUI both check
                // for that and use the other overlays.
                if (bootVideoPath == null)
                {
                    Log.LogWarning("Boot video not found (hev_boot.mp4) -> will use text overlay fallback.");
                    return;
                }

                GameObject go = new GameObject("HEVSuitsBootVideo");
                go.transform.SetParent(transform, false);
                DontDestroyOnLoad(go);
                bootVideo = go.AddComponent<VideoPlayer>();
                bootVideo.playOnAwake = false;
                bootVideo.isLooping = false;
                // waitForFirstFrame holds playback until a frame is ready, and skipOnDrop lets the
                // video skip frames to keep up with real time.
                bootVideo.waitForFirstFrame = true;
                bootVideo.skipOnDrop = true;
                // Audio output is disabled, so any soundtrack in the file is never heard; boot
                // audio comes only from the cached clips.
                bootVideo.audioOutputMode = VideoAudioOutputMode.None;
                bootVideo.renderMode = VideoRenderMode.RenderTexture;

                // Fixed 16:9 target with no depth buffer, matching the 16:9 box that DrawBootVideo
                // computes.
                bootVideoRT = new RenderTexture(1920, 1080, 0, RenderTextureFormat.ARGB32);
                bootVideoRT.Create();
                bootVideo.targetTexture = bootVideoRT;

                // file URL — Unity needs file:/// prefix
                string url = "file:///" + bootVideoPath.Replace('\\', '/');
                bootVideo.url = url;
                bootVideo.errorReceived += (vp, msg) => { Log.LogError("VideoPlayer error: " + msg); };
                // Fires later on the main thread once loading completes; only then is the video
                // allowed to start.
                bootVideo.prepareCompleted += (vp) =>
                {
                    bootVideoPrepared = true;
                    Log.LogInfo(string.Format("Boot video prepared: {0} ({1:0.0}s, {2}x{3})",
                        Path.GetFileName(bootVideoPath), vp.length, vp.width, vp.height));
                };
                // Prepare returns at once; a failure is reported through errorReceived, and
                // bootVideoPrepared stays false.
                bootVideo.Prepare();
                Log.LogInfo("Boot video loading: " + bootVideoPath);

                // Create additive-blend material so the video renders as an emissive overlay
                CreateAdditiveMaterial();
            }
            catch (Exception e) { Log.LogError("SetupVideoPlayer failed: " + e); }
        }

        // Builds a Material using the first shader that supports blend control or is additive.
        private static void CreateAdditiveMaterial()
        {
            // Shaders are tried in this order, and the first that can be made additive is kept.
            string[] shaderNames = { "Particles/Standard Unlit", "Legacy Shaders/Particles/Additive", "Particles/Additive",
                                     "Mobile/Particles/Additive", "Legacy Shaders/Particles/Additive (Soft)", "Sprites/Default" };
            for (int si = 0; si < shaderNames.Length; si++)
            {
                Shader sh = null;
                try { sh = Shader.Find(shaderNames[si]); } catch { }
                if (sh == null) { Log.LogInfo("Shader not found: " + shaderNames[si]); continue; }

                try
                {
                    // Always build our own material so we can explicitly set blend factors.
                    Material m = new Material(sh); m.name = "HEVVideoAdditive";

                    // A shader counts as additive by name alone when it exposes no blend
                    // properties.
                    bool isAdditive = shaderNames[si].ToLowerInvariant().Contains("additive");
                    bool blendOverride = false;
                    // Force additive blending: src=SrcAlpha, dst=One
                    if (m.HasProperty("_SrcBlend") && m.HasProperty("_DstBlend"))
                    {
                        // With SrcAlpha and One, each output pixel is source times alpha plus the
                        // existing pixel. Black video pixels therefore add nothing, and only
                        // bright text shows over the game.
                        m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                        m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
                        if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 0);
                        if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 4); // Transparent
                        m.SetOverrideTag("RenderType", "Transparent");
                        // 3000 is Unity's Transparent queue, drawn after opaque geometry.
                        m.renderQueue = 3000;
                        blendOverride = true;
                    }
                    // 不加色的着色器会把黑画面画成黑块，绝不能当加色视频材质用
                    if (!blendOverride && !isAdditive)
                    {
                        // A shader is accepted only if it has both _SrcBlend and _DstBlend or has
                        // "additive" in its name; otherwise the loop moves on to the next name.
                        Log.LogInfo("Shader '" + shaderNames[si] + "' 无混合控制且非加色，跳过（会导致画面变黑）");
                        continue;
                    }
                    // A white tint keeps colours neutral at first; DrawBootVideo overwrites
                    // _TintColor and _Color with the brightness gain on each draw.
                    if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", Color.white);
                    if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);

                    // The first accepted material ends the search; a failure while building one
                    // only moves on to the next shader.
                    videoMat = m;
                    Log.LogInfo(string.Format("Additive material ready: shader = {0} (blendOverride={1})", sh.name, blendOverride));
                    return;
                }
                catch (Exception e) { Log.LogWarning("Material creation failed for " + shaderNames[si] + ": " + e.Message); continue; }
            }
            // Reaching here leaves videoMat null, and OnGUI's video branch requires videoMat, so
            // the video is never drawn in that case.
            Log.LogWarning("找不到可加色的着色器 → 启动视频将不播放（避免画面变黑），改用文字覆盖层。");
        }

        /// <summary>Restarts the boot video from the beginning if it is prepared.</summary>
        private static void StartBootVideo()
        {
            // Returning here without playing still lets BootSequence run its audio; OnGUI then
            // falls through to frames or text.
            if (!EnableBootVideo.Value) return;
            // A Prepare that has not finished yet also lands here, so a boot that starts very soon
            // after launch gets no video.
            if (bootVideo == null || !bootVideoPrepared)
            {
                Log.LogInfo("Boot video unavailable -> text overlay only.");
                return;
            }
            try
            {
                // Full clean reset: stop, reset clock, then play.
                bootVideo.Stop();
                // Time is reset to 0 after Stop so a video that played on an earlier landing
                // restarts from the first frame.
                bootVideo.time = 0;
                bootVideo.Play();
                Log.LogInfo("Boot video started.");
            }
            catch (Exception e) { Log.LogWarning("StartBootVideo failed: " + e.Message); }
        }

        /// <summary>
        /// Called both from OnGUI when the overlay window runs out and at the end of BootSequence;
        /// the isPlaying check keeps the second call from logging twice.
        /// </summary>
        private static void StopBootVideo()
        {
            if (bootVideo == null) return;
            try
            {
                if (bootVideo.isPlaying)
                {
                    bootVideo.Stop();
                    Log.LogInfo("Boot video stopped.");
                }
            }
            catch { }
        }

        private void ApplyPatches()
        {
            // Both patches share this instance, keyed by the plugin Guid.
            var harmony = new Harmony(Guid);

            // The postfixes run after the game's DamagePlayer and KillPlayer, so __instance.health
            // already holds the value after the damage.
            PatchOne(harmony, typeof(PlayerControllerB), "DamagePlayer", "DamagePostfix");
            PatchOne(harmony, typeof(PlayerControllerB), "KillPlayer", "KillPostfix");
        }

        /// <summary>
        /// Resolves the target through AccessTools and the postfix by name among Plugin's private
        /// static methods. A missing target is only logged, so one failed patch does not stop the
        /// other.
        /// </summary>
        private static void PatchOne(Harmony harmony, Type type, string methodName, string postfixName)
        {
            try
            {
                var target = AccessTools.Method(type, methodName);
                if (target == null) { Log.LogWarning("Target method not found: " + type.Name + "." + methodName); return; }
                // The postfix name must match a non-public static method of Plugin exactly, or
                // GetMethod returns null and Harmony throws into the catch below.
                var postfix = typeof(Plugin).GetMethod(postfixName, BindingFlags.NonPublic | BindingFlags.Static);
                harmony.Patch(target, postfix: new HarmonyMethod(postfix));
                Log.LogInfo("Patched " + type.Name + "." + methodName + " -> " + postfixName);
            }
            catch (Exception e) { Log.LogError(string.Format("Patch failed {0}.{1}: {2}", type.Name, methodName, e)); }
        }

        // ==================== Harmony hooks ====================

        private static void DamagePostfix(PlayerControllerB __instance)
        {
            try
            {
                // Harmony fills __instance with the damaged player, who may be the local player or
                // any other player controller present on this client.
                if (__instance == null) return;
                GameNetworkManager gm = GameNetworkManager.Instance;
                if (gm == null) return;
                PlayerControllerB local = gm.localPlayerController;
                if (local == null) return;

                // Health is read as 0..100 and clamped to 0..1; for example, health 25 gives 0.25
                // and 130 gives 1.
                float pct = Mathf.Clamp01(__instance.health / 100.0f);

                // IMPORTANT: don't assume the local id equals "player 0"
                if (__instance == local)
                    PlaySelfDamageSound(pct, local.transform);
                else
                    PlayTeammateDamageSound(__instance, pct, __instance.transform);
            }
            catch (Exception e) { Log?.LogWarning("DamagePostfix error: " + e.Message); }
        }

        /// <summary>
        /// Plays the death clip only when EnableDeathSound is on and the local controller is known;
        /// exceptions are logged, not rethrown into the game.
        /// </summary>
        private static void KillPostfix(PlayerControllerB __instance)
        {
            try
            {
                if (!EnableDeathSound.Value) return;
                if (__instance == null) return;
                GameNetworkManager gm = GameNetworkManager.Instance;
                if (gm == null) return;
                PlayerControllerB local = gm.localPlayerController;
                if (local == null) return;

                // The local player's death plays 2D through PlayGlobal, while a teammate's plays
                // at that teammate's transform through PlayFollow.
                bool isLocal = __instance == local;
                Log.LogInfo("Player died (" + (isLocal ? "self" : "teammate") + ") -> " + CurrentDeathClip);
                if (isLocal)
                    PlayGlobal(CurrentDeathClip, DeathVolume.Value);
                else
                    PlayFollow(CurrentDeathClip, DeathVolume.Value, __instance.transform);
            }
            catch (Exception e) { Log?.LogWarning("KillPostfix error: " + e.Message); }
        }

        // ==================== Preload ====================

        private IEnumerator PreloadAll()
        {
            // Loads every .wav in soundDir into the cache one file at a time, then logs which boot
            // clips and which death clip are missing. A missing folder ends the preload at once
            // and clears the preloading flag.
            preloading = true;
            if (!Directory.Exists(soundDir))
            {
                Log.LogError("Sound folder not found: " + soundDir);
                preloading = false;
                yield break;
            }

            // Only .wav files are loaded; clips in any other format in the folder are never
            // cached.
            string[] files = Directory.GetFiles(soundDir, "*.wav");
            Log.LogInfo(string.Format("Found {0} wav files.", files.Length));

            foreach (var f in files)
            {
                string name = Path.GetFileNameWithoutExtension(f);
                // Skips names already in the cache, so a second .wav with the same base name is
                // ignored.
                if (cache.ContainsKey(name)) continue;
                // Waiting on each LoadOne in turn makes the loads strictly sequential, and
                // preloading only clears after the last one.
                yield return LoadOne(f);
            }

            preloading = false;
            Log.LogInfo(string.Format("Preload done. {0} clips cached.", cache.Count));

            // Checks by name against BootOrder; a missing clip only causes a skipped step at boot
            // time, not an error.
            int missing = 0;
            foreach (string b in BootOrder)
            {
                if (!cache.ContainsKey(b)) { Log.LogWarning("Boot clip missing: " + b); missing++; }
            }
            if (missing == 0) Log.LogInfo("All 9 boot-sequence clips present.");
            if (!cache.ContainsKey(CurrentDeathClip))
                Log.LogWarning("Death clip missing: " + CurrentDeathClip);
        }

        private IEnumerator LoadOne(string path)
        {
            string url = "file:///" + path.Replace('\\', '/');
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.WAV))
            {
                yield return req.SendWebRequest();
                // A failed request is logged and the coroutine ends, so PreloadAll moves on to the
                // next file.
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Log.LogWarning("Failed loading " + Path.GetFileName(path) + ": " + req.error);
                    yield break;
                }

                AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                if (clip == null) { Log.LogWarning("Null clip for " + Path.GetFileName(path)); yield break; }

                // The key is the file name without its extension, so 01_hev_logon.wav is stored as
                // "01_hev_logon", the form BootOrder and the other clip names use.
                string key = Path.GetFileNameWithoutExtension(path);
                clip.name = key;
                cache[key] = clip;
            }
        }

        // ==================== Input + round detection ====================

        private void Update()
        {
            try
            {
                // F8 starts a boot every time it is pressed, whatever EnableStartup says; the
                // bootPlaying guard inside BootSequence drops presses during a run.
                var kb = Keyboard.current;
                if (kb != null && kb.f8Key.wasPressedThisFrame)
                {
                    Log.LogInfo("[F8] Manual test: full HEV boot sequence");
                    StartCoroutine(BootSequence());
                }
            }
            catch (Exception e) { Log.LogWarning("Input check failed: " + e.Message); }

            // With automatic startup off, lastInShipPhase is no longer updated. Turning the option
            // back on mid-round can then see a stale true and start a boot on the next frame
            // outside the ship.
            if (!EnableStartup.Value) return;

            StartOfRound sor = StartOfRound.Instance;
            // With no StartOfRound (for example in the main menu) the phase is treated as in-ship,
            // so entering a lobby is never read as a departure.
            if (sor == null) { lastInShipPhase = true; return; }

            // If reading inShipPhase throws, the method returns before updating lastInShipPhase,
            // so the edge is checked again next frame.
            bool curInShipPhase;
            try { curInShipPhase = sor.inShipPhase; }
            catch { return; }

            // Fires once, on the frame inShipPhase turns from true to false; staying on the moon
            // keeps both false and does not fire again.
            if (!curInShipPhase && lastInShipPhase)
            {
                // With StartupOnEveryLanding off, only the first departure since launch plays,
                // because hasPlayedStartup is never cleared.
                if (StartupOnEveryLanding.Value || !hasPlayedStartup)
                {
                    hasPlayedStartup = true;
                    // Damage tiers and teammate cooldowns are reset before the boot so each round
                    // starts at tier 0 with no carried-over cooldowns.
                    ResetState();
                    Log.LogInfo("[Round] Ship leaving orbit -> playing full HEV boot sequence (before landing)");
                    StartCoroutine(BootSequence());
                }
            }
            // Stored after the check so the next frame compares against this frame's phase.
            lastInShipPhase = curInShipPhase;
        }

        // ==================== Boot text overlay resources ====================

        private static void EnsureOverlayResources()
        {
            // GUI.skin is only valid inside OnGUI, which is why this runs lazily from the text
            // overlay path and not from Awake.
            if (texPanel != null) return;
            texWhite = Texture2D.whiteTexture;
            texPanel = Solid(new Color(0.01f, 0.06f, 0.07f, 0.72f));
            texBorder = Solid(new Color(0.2f, 0.92f, 0.82f, 0.95f));
            texBarBg = Solid(new Color(0.2f, 0.92f, 0.82f, 0.14f));
            texBarFill = Solid(new Color(0.3f, 0.98f, 0.86f, 0.9f));

            styleTitle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 16,
                fontStyle = FontStyle.Bold
            };
            styleTitle.normal.textColor = new Color(0.4f, 0.98f, 0.88f);

            styleNormal = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13
            };
            styleNormal.normal.textColor = new Color(0.62f, 0.94f, 0.9f);

            styleSuccess = new GUIStyle(styleNormal);
            styleSuccess.normal.textColor = new Color(0.55f, 1f, 0.72f);
        }

        /// <summary>
        /// Makes a 1x1 texture of one colour; GUI.DrawTexture stretches it to fill any rect.
        /// </summary>
        private static Texture2D Solid(Color c)
        {
            Texture2D tex = new Texture2D(1, 1);
            tex.SetPixel(0, 0, c);
            tex.Apply();
            return tex;
        }

        // ==================== Boot frames ====================

        private void SetupBootFrames()
        {
            try
            {
                // Checks the HEVSuitsFrames folder next to the DLL for f_*.png files and keeps
                // their sorted paths; the images themselves are read later, one at a time, by
                // LoadFrame.
                string baseDir = Path.GetDirectoryName(Info.Location) ?? ".";
                string dir = Path.Combine(baseDir, "HEVSuitsFrames");
                if (!Directory.Exists(dir))
                {
                    Log.LogInfo("No HEVSuitsFrames folder -> frame animation disabled.");
                    return;
                }
                // Only names that match f_*.png are used; other files in the folder are ignored.
                string[] files = Directory.GetFiles(dir, "f_*.png");
                if (files.Length == 0)
                {
                    Log.LogInfo("HEVSuitsFrames is empty -> frame animation disabled.");
                    return;
                }
                // The sort is ordinal, so numbering must be zero-padded to a fixed width: f_10.png
                // sorts before f_2.png.
                Array.Sort(files, StringComparer.Ordinal);
                frameFiles = files;
                // Placeholder size only; LoadImage replaces the size and contents with each PNG it
                // decodes.
                frameTex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                Log.LogInfo(string.Format("Boot frame sequence ready: {0} frames @ {1:0}fps ({2:0.0}s)",
                    files.Length, FrameFps, files.Length / FrameFps));
            }
            catch (Exception e) { Log.LogError("SetupBootFrames failed: " + e); }
        }

        private void LoadFrame(int idx)
        {
            // Out-of-range indices do nothing, so the texture keeps the last frame that was
            // loaded.
            if (idx < 0 || idx >= frameFiles.Length) return;
            try
            {
                // Each frame is read from disk and decoded on the main thread when its index
                // changes, which at 12 fps is up to 12 decodes a second.
                byte[] bytes = File.ReadAllBytes(frameFiles[idx]);
                frameTex.LoadImage(bytes, false);
            }
            catch (Exception e) { Log.LogWarning(string.Format("LoadFrame({0}) failed: {1}", idx, e.Message)); }
        }

        private void DrawBootFrames()
        {
            // Uses unscaled seconds since the overlay started. For example, 2.5 s gives t = 30, so
            // frame 30 is shown.
            float t = (Time.time - bootOverlayStart) * FrameFps;
            int idx = Mathf.FloorToInt(Mathf.Max(0, t));
            // Past the end, the last frame is held until the overlay window closes.
            if (idx >= frameFiles.Length) idx = frameFiles.Length - 1;
            if (idx != lastFrameIdx) { LoadFrame(idx); lastFrameIdx = idx; }

            // 16:9 box centered, scaled to screen
            float scale = Mathf.Clamp(BootVideoScale.Value, 0.2f, 1f);
            // Fits a 16:9 box inside scale times the screen. At 1280x1024 and scale 1, boxH = 1024
            // gives boxW 1820, which is too wide, so boxW becomes 1280 and boxH 720, centred at y
            // = 152.
            float boxH = Screen.height * scale;
            float boxW = boxH * 16f / 9f;
            if (boxW > Screen.width * scale) { boxW = Screen.width * scale; boxH = boxW * 9f / 16f; }
            float x = (Screen.width - boxW) * 0.5f;
            float y = (Screen.height - boxH) * 0.5f;

            Color oldC = GUI.color;
            // GUI.color's alpha carries the opacity setting; the previous colour is restored
            // afterwards so the rest of the GUI is unaffected.
            GUI.color = new Color(1, 1, 1, Mathf.Clamp01(BootVideoOpacity.Value));
            GUI.DrawTexture(new Rect(x, y, boxW, boxH), frameTex, ScaleMode.ScaleToFit, true);
            GUI.color = oldC;
        }

        /// <summary>
        /// Draws the render texture in the same 16:9 box as the frames, using the additive material
        /// when it is enabled and available, and a plain GUI texture otherwise.
        /// </summary>
        private void DrawBootVideo()
        {
            float scale = Mathf.Clamp(BootVideoScale.Value, 0.2f, 1f);
            float boxH = Screen.height * scale;
            float boxW = boxH * 16f / 9f;
            if (boxW > Screen.width * scale) { boxW = Screen.width * scale; boxH = boxW * 9f / 16f; }
            float x = (Screen.width - boxW) * 0.5f;
            float y = (Screen.height - boxH) * 0.5f;
            Rect dest = new Rect(x, y, boxW, boxH);

            // The additive path is used only when the option is on and CreateAdditiveMaterial
            // found a shader; an exception inside it falls through to the plain draw below.
            if (BootVideoAdditive.Value && videoMat != null)
            {
                try
                {
                    // Tint values above 1 brighten the added light. With brightness 1.6 and
                    // opacity 1, a mid-grey pixel of 0.5 adds about 0.8 to the scene.
                    float b = Mathf.Clamp(BootVideoBrightness.Value, 0.5f, 4f);
                    float o = Mathf.Clamp01(BootVideoOpacity.Value);
                    videoMat.SetColor("_TintColor", new Color(b, b, b, o));
                    if (videoMat.HasProperty("_Color")) videoMat.SetColor("_Color", new Color(b, b, b, o));
                    // Graphics.DrawTexture with a material applies the additive blend, where
                    // GUI.DrawTexture would alpha-blend and leave black areas opaque.
                    Graphics.DrawTexture(dest, bootVideoRT, videoMat);
                    return;
                }
                catch (Exception e) { Log.LogWarning("Additive draw failed, falling back: " + e.Message); }
            }

            // Plain path: the video covers the box, black included, scaled by opacity.
            Color oldColor = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(BootVideoOpacity.Value));
            GUI.DrawTexture(dest, bootVideoRT, ScaleMode.ScaleToFit, false);
            GUI.color = oldColor;
        }

        // ==================== HUD ====================

        private void DrawHud()
        {
            // Draws the health number with a dot and the held item's battery with a bolt near the
            // bottom-left. Sizes are derived from a 1080p layout times HudScale. The HUD returns
            // early when it is disabled, during a frame-based boot, or before a local player
            // exists.
            if (!EnableHud.Value) return;
            // The HUD hides during the boot only when a frame sequence is present, so it stays
            // visible during video or text overlays.
            if (HudHideDuringBoot.Value && bootOverlayActive && HasFrames) return;

            GameNetworkManager gm = GameNetworkManager.Instance;
            if (gm == null) return;
            PlayerControllerB local = gm.localPlayerController;
            if (local == null) return;

            // optional: only show while actually landed on a moon (not in the ship)
            if (HudOnlyOnMoon.Value)
            {
                // With no StartOfRound the HUD is hidden, and while inShipPhase is true it is
                // hidden as well.
                StartOfRound sor = StartOfRound.Instance;
                if (sor == null) return;
                bool inShip;
                // A failed read counts as not in the ship, so the HUD stays visible in that case.
                try { inShip = sor.inShipPhase; } catch { inShip = false; }
                if (inShip) return;
            }

            // Re-clamped here in case the config file holds a value outside its declared range.
            float s = Mathf.Clamp(HudScale.Value, 0.5f, 2.5f);
            EnsureHudResources();

            // Health is clamped to 0..100 so an overheal never shows more than 100.
            float health = Mathf.Clamp(local.health, 0f, 100f);
            float battery;
            // When the held item has no readable battery, hasBattery is false and the battery
            // shows as 0 in the critical colours.
            bool hasBattery = TryGetHeldBatteryPercent(local, out battery);

            // UI 缩放换算系数（以 1080p 为基准）
            float u = (Screen.height / 1080f) * s;

            // ---- dynamic colours ----
            Color bright = health <= 25f ? new Color(1f, 0.1f, 0.1f) : new Color(1f, 0.941f, 0.204f);
            // At 25 health or below, both the bright and dim health colours switch to red; above
            // 25 they stay amber.
            Color dim = health <= 25f ? new Color(0.35f, 0.02f, 0.02f) : new Color(0.773f, 0.631f, 0f);
            // Critical covers both having no battery and a charge below 10%, and it turns the bolt
            // and battery number red.
            bool critical = !hasBattery || battery < 10f;
            Color boltBright = critical ? new Color(1f, 0.059f, 0.071f) : new Color(1f, 0.69f, 0.125f);
            Color boltDim = critical ? new Color(0.2f, 0f, 0f) : new Color(0.42f, 0.27f, 0.02f);

            // ---- position ----
            float xBase = Mathf.Max(0f, HudOffsetX.Value) * u;
            // HudOffsetY counts pixels up from the bottom edge, at least 40, in 1080p units. At
            // 1080p and scale 1, 85 gives yBase = 995. At 2160p, u = 2 and yBase = 2160 - 170 =
            // 1990.
            float yBase = Screen.height - (Mathf.Max(40f, HudOffsetY.Value) * u);

            // ---- health: dot + scan text ----
            Color oldC = GUI.color;
            GUI.color = bright;
            // The dot is a white texture tinted by GUI.color, so a single texture serves both the
            // amber and red states.
            GUI.DrawTexture(new Rect(xBase + 2f * u, yBase + 8f * u, 23f * u, 23f * u), texDot, ScaleMode.ScaleToFit, true);
            GUI.color = oldC;

            float textX = xBase + 36f * u;
            float nw = 210f * u, nh = 64f * u;
            // CeilToInt keeps any health above 0 showing at least 1; for example, 0.3 shows "1+".
            string healthText = Mathf.CeilToInt(health).ToString() + "+";
            DrawScanText(new Rect(textX, yBase, nw, nh), healthText, bright, dim, u);

            // ---- battery: scan number + bolt ----
            string battText = hasBattery ? Mathf.RoundToInt(battery).ToString() : "0";
            // The battery number starts 168 units to the right of xBase, in the same row as the
            // health.
            DrawScanText(new Rect(xBase + 168f * u, yBase, nw, nh), battText, boltBright, boltDim, u);
            // The bolt is placed after the digits at about 33 units per character plus 8. For "42"
            // that is 168 + 74 = 242 units from xBase.
            oldC = GUI.color;
            GUI.color = boltBright;
            // 电量符画在电量数字右侧
            GUI.DrawTexture(new Rect(xBase + 168f * u + (battText.Length * 33f + 8f) * u, yBase + 12f * u, 20f * u, 28f * u), texBolt, ScaleMode.ScaleToFit, true);
            GUI.color = oldC;
        }

        // 仿扫描线：多层偏移 + 水平扫描线底纹
        private static void DrawScanText(Rect r, string text, Color bright, Color dim, float u)
        {
            // Fakes a glow-and-scanline look with labels alone: four dim copies at the corners of
            // a 1.5u offset, a dim copy shifted +2u, then the bright text, and finally tiled dark
            // stripes over the area.
            Color old = GUI.color;
            GUI.color = new Color(dim.r, dim.g, dim.b, 0.85f);
            // i maps to offsets (-,-), (+,-), (-,+), (+,+), giving a dim halo on all four
            // diagonals.
            for (int i = 0; i < 4; i++)
            {
                float dx = (i == 0 || i == 2) ? -1.5f * u : 1.5f * u;
                float dy = i < 2 ? -1.5f * u : 1.5f * u;
                GUI.Label(new Rect(r.x + dx, r.y + dy, r.width, r.height), text, styleHudNumBig);
            }
            GUI.color = dim;
            GUI.Label(new Rect(r.x + 2f * u, r.y + 2f * u, r.width, r.height), text, styleHudNumBig);
            GUI.color = bright;
            GUI.Label(r, text, styleHudNumBig);
            // 扫描线底纹：半透明黑
            if (texScan != null)
            {
                GUI.color = new Color(0f, 0f, 0f, 0.42f);
                // Texture coordinates of sw/3 by sh/3 make the 1x3 Repeat texture tile about one
                // texel per screen pixel, so every third row is darkened at 42% alpha.
                float sw = Mathf.Max(r.width, 60f * u), sh = Mathf.Max(r.height - 4f * u, 8f * u);
                GUI.DrawTextureWithTexCoords(new Rect(r.x, r.y + 4f * u, sw, sh), texScan,
                    new Rect(0f, 0f, sw / 3f, sh / 3f));
            }
            GUI.color = old;
        }

        /// <summary>
        /// Reads the held object's insertedBattery.charge by reflection and turns it into 0..100.
        /// Any missing member or exception returns false with percent left at 0.
        /// </summary>
        private static bool TryGetHeldBatteryPercent(PlayerControllerB local, out float percent)
        {
            percent = 0f;
            try
            {
                GrabbableObject held = local.currentlyHeldObjectServer;
                if (held == null) return false;

                // Read by name so the code does not depend on the member's visibility; null means
                // the item carries no battery.
                object battery = GetMemberValue(held, "insertedBattery");
                if (battery == null) return false;

                object chargeRaw = GetMemberValue(battery, "charge");
                if (chargeRaw == null) return false;

                float charge = Convert.ToSingle(chargeRaw);
                // charge may be 0..1 or 0..100 depending on version
                if (charge > 1.5f) charge = charge / 100f;
                // Values above 1.5 are read as a 0..100 scale. For example, 85 becomes 0.85 and
                // then 85%, while 0.42 stays 0.42 and gives 42%.
                percent = Mathf.Clamp01(charge) * 100f;
                return true;
            }
            catch { return false; }
        }

        // reflection helpers for private field access
        private static object GetMemberValue(object obj, string name)
        {
            // Returns the first instance field, or else the first readable property, with this
            // name, searching from the runtime type up through its base types; null if none is
            // found or obj is null.
            if (obj == null) return null;
            var t = obj.GetType();
            // The walk is needed because GetField with NonPublic does not return private fields
            // that are declared on a base class.
            while (t != null)
            {
                FieldInfo fi = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fi != null) return fi.GetValue(obj);
                PropertyInfo pi = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (pi != null && pi.CanRead) return pi.GetValue(obj);
                t = t.BaseType;
            }
            return null;
        }

        private static void EnsureHudResources()
        {
            // styleHudNum doubles as the done-once flag; the styles need GUI.skin, so this must
            // run inside OnGUI.
            if (styleHudNum != null) return;
            // 数字基准字号（30px）
            styleHudNum = new GUIStyle(GUI.skin.label)
            {
                fontSize = 30,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft
            };
            styleHudNum.normal.textColor = Color.white;

            // 扫描线大字号（58px）
            styleHudNumBig = new GUIStyle(GUI.skin.label)
            {
                fontSize = 58,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft
            };
            styleHudNumBig.normal.textColor = Color.white;

            // 小号标签字体
            styleHudLabel = new GUIStyle(GUI.skin.label)
            {
                fontSize = 10,
                fontStyle = FontStyle.Bold
            };
            styleHudLabel.normal.textColor = new Color(1f, 0.72f, 0.24f, 0.78f);

            // The procedural textures are built once here and then reused on every frame.
            texBolt = MakeBoltTexture();
            texDot = MakeDotTexture();
            texScan = MakeScanTexture();
        }

        // 血量图标 = 实心小圆点（边缘柔和衰减）
        private static Texture2D MakeDotTexture()
        {
            // Builds a 48x48 white disc: fully opaque up to radius 16.32, then fading to 0 at
            // radius 24.
            Texture2D tex = new Texture2D(48, 48, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[48 * 48];
            float cx = 24f, cy = 24f;
            float inner = 16.32f, outer = 24f;
            for (int x = 0; x < 48; x++)
            {
                for (int y = 0; y < 48; y++)
                {
                    float d = Mathf.Sqrt((y - cy) * (y - cy) + (x - cx) * (x - cx));
                    float a;
                    if (d <= inner) a = 1f;
                    else if (d >= outer) a = 0f;
                    else
                    {
                        // In the fade ring alpha = t squared times 0.55. For example, at d = 20.16
                        // (halfway), t = 0.5 and alpha is about 0.14, so the edge drops sharply
                        // from the solid core.
                        float t = 1f - (d - inner) / (outer - inner);
                        a = t * t * 0.55f;
                    }
                    pixels[x * 48 + y] = new Color(1, 1, 1, a);
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        // 扫描线基底（3px 周期：黑/透明/透明），Repeat 平铺
        private static Texture2D MakeScanTexture()
        {
            // A one-pixel-wide, three-row texture: one black row and two clear rows, tiled by
            // DrawScanText.
            Texture2D tex = new Texture2D(1, 3, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.SetPixels(new Color[]
            {
                new Color(0f, 0f, 0f, 1f),
                new Color(0f, 0f, 0f, 0f),
                new Color(0f, 0f, 0f, 0f)
            });
            // Point filtering keeps the stripes hard-edged, where bilinear filtering would blur
            // them into a grey wash.
            tex.filterMode = FilterMode.Point;
            tex.Apply();
            return tex;
        }

        private static void DrawCross(Rect r, Color c)
        {
            if (texPanel == null) texPanel = Solid(new Color(0f, 0f, 0f, 0.55f));
            Color old = GUI.color;
            GUI.color = c;
            // The arms are 34% of the rect width thick and span the full rect, one vertical and
            // one horizontal, crossing at the centre.
            float w = r.width * 0.34f;
            float cx = r.x + r.width * 0.5f;
            float cy = r.y + r.height * 0.5f;
            GUI.DrawTexture(new Rect(cx - w * 0.5f, r.y, w, r.height), texWhite);
            GUI.DrawTexture(new Rect(r.x, cy - w * 0.5f, r.width, w), texWhite);
            GUI.color = old;
        }

        // 绘制电量符记号（高亮实心闪电，全身不透明）
        private static Texture2D MakeBoltTexture()
        {
            // Rasterises a six-point lightning-bolt polygon into a 32x32 mask: white where a pixel
            // centre falls inside, transparent elsewhere.
            Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            Vector2[] poly = new Vector2[]
            {
                new Vector2(0.58f, 0f), new Vector2(0.12f, 0.6f), new Vector2(0.44f, 0.6f),
                new Vector2(0.3f, 1f), new Vector2(0.88f, 0.38f), new Vector2(0.52f, 0.38f)
            };
            Color[] pixels = new Color[32 * 32];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // Pixel centres are sampled at (x+0.5)/32. vv is flipped because SetPixels row
                    // 0 is the bottom, so polygon y = 0 is the top of the bolt.
                    float uu = (x + 0.5f) / 32f, vv = 1f - (y + 0.5f) / 32f;
                    pixels[y * 32 + x] = PointInPoly(poly, uu, vv) ? Color.white : new Color(1, 1, 1, 0);
                }
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Even-odd ray test: it toggles inside for each polygon edge crossed by a ray running in
        /// the +x direction from (x, y).
        /// </summary>
        private static bool PointInPoly(Vector2[] poly, float x, float y)
        {
            bool inside = false;
            int n = poly.Length;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                // Only edges that straddle y pass the first test, so horizontal edges never reach
                // the division and it cannot divide by zero.
                if ((poly[i].y > y) != (poly[j].y > y) &&
                    x < (poly[j].x - poly[i].x) * (y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                    inside = !inside;
            }
            return inside;
        }

        // ---------- OnGUI: boot text overlay ----------

        private void OnGUI()
        {
            // The HUD is drawn before the overlay on every GUI pass, and its exceptions are caught
            // separately so a HUD error cannot block the boot overlay.
            try { DrawHud(); } catch (Exception e) { Log?.LogWarning("HUD error: " + e.Message); }

            // Nothing is drawn unless BootSequence has opened the window and set a start time.
            if (!bootOverlayActive || bootOverlayStart < 0) return;

            // The time limit is enforced here as well as in the coroutine, so the overlay also
            // closes if the coroutine is stopped early.
            if (Time.time > bootOverlayUntil)
            {
                bootOverlayActive = false;
                StopBootVideo();
                return;
            }

            // Preferred: frame-sequence overlay
            if (HasFrames)
            {
                // Frames take priority, so a populated HEVSuitsFrames folder hides both the video
                // and the text overlay.
                DrawBootFrames();
                return;
            }

            // Next: video overlay
            if (EnableBootVideo.Value && bootVideo != null && bootVideo.isPlaying
                && bootVideoRT != null && videoMat != null)
            {
                // The video is drawn only while it is actually playing and an additive material
                // exists; otherwise drawing falls through to text.
                DrawBootVideo();
                return;
            }

            // Fallback: styled text overlay
            if (!EnableBootOverlay.Value) return;
            // Elapsed time is scaled by speed, so at speed 2 one real second counts as 2 s against
            // BootMsgTime.
            float elapsed = (Time.time - bootOverlayStart) * bootOverlaySpeed;

            int shown = 0;
            int total = Mathf.Min(BootMsgTime.Length, BootMsgText.Length);
            // shown counts the rows whose time has passed. For example, at elapsed 3.5, times 0,
            // 1.2, 2.0 and 3.0 have passed, so shown = 4.
            for (int k = 0; k < total; k++) if (elapsed >= BootMsgTime[k]) shown = k + 1;
            if (shown <= 0) return;

            EnsureOverlayResources();

            // Only the latest 12 rows are kept, so older rows scroll off the top as the sequence
            // continues.
            int first = Mathf.Max(0, shown - 12);
            int rows = shown - first;

            float boxW = 500f;
            float innerW = boxW - 36f;
            float rowH = 19f;

            // The box height follows the row count. With 12 rows, body = 12*19 + 18 = 246 and box
            // = 46 + 246 + 20 = 312.
            float bodyH = rows * rowH + 18f;
            float boxH = 46f + bodyH + 20f;

            // The box slides in from off-screen left to x = 26 over 0.35 scaled seconds; squaring
            // t starts the slide slowly and speeds it up.
            float t = Mathf.Clamp01(elapsed / 0.35f);
            float boxX = Mathf.Lerp(-(boxW + 10f), 26f, t * t);
            float boxY = Screen.height * 0.5f - boxH * 0.5f;

            // The panel is drawn first, then eight 22-pixel border strips that form L-shaped
            // corner brackets.
            GUI.DrawTexture(new Rect(boxX, boxY, boxW, boxH), texPanel);
            GUI.DrawTexture(new Rect(boxX, boxY, 22f, 2f), texBorder);
            GUI.DrawTexture(new Rect(boxX, boxY, 2f, 22f), texBorder);
            GUI.DrawTexture(new Rect(boxX + boxW - 22f, boxY, 22f, 2f), texBorder);
            GUI.DrawTexture(new Rect(boxX + boxW - 2f, boxY, 2f, 22f), texBorder);
            GUI.DrawTexture(new Rect(boxX, boxY + boxH - 2f, 22f, 2f), texBorder);
            GUI.DrawTexture(new Rect(boxX, boxY + boxH - 22f, 2f, 22f), texBorder);
            GUI.DrawTexture(new Rect(boxX + boxW - 22f, boxY + boxH - 2f, 22f, 2f), texBorder);
            GUI.DrawTexture(new Rect(boxX + boxW - 2f, boxY + boxH - 22f, 2f, 22f), texBorder);

            GUI.Label(new Rect(boxX + 18f, boxY + 10f, innerW, 22f), "H.E.V. MARK IV", styleTitle);
            GUI.Label(new Rect(boxX + 18f, boxY + 28f, innerW, 16f), "PROTECTIVE SYSTEM  //  DIAGNOSTIC", styleNormal);
            GUI.DrawTexture(new Rect(boxX + 18f, boxY + 28f + 18f - 6f, innerW, 1f), texBorder);

            for (int i = 0; i < rows; i++)
            {
                int idx = first + i;
                string txt = BootMsgText[idx];
                bool isResult = txt.StartsWith("...") || txt.StartsWith("ALL SYSTEMS");
                // Each row types out at 48 characters per scaled second from its own start time,
                // always showing at least one character.
                int chars = Mathf.Clamp(Mathf.FloorToInt((elapsed - BootMsgTime[idx]) * 48f), 1, txt.Length);
                string shownTxt = txt.Substring(0, chars);
                GUIStyle st = isResult ? styleSuccess : styleNormal;

                float rowY = boxY + 46f + 4f + i * rowH;
                GUI.Label(new Rect(boxX + 18f, rowY, innerW, rowH), shownTxt, st);
            }

            // The sweep line scrolls down the body at 90 pixels per scaled second and wraps at
            // bodyH; the 0.001 floor avoids a zero-length Repeat.
            float cycle = Mathf.Max(0.001f, bodyH);
            float sweepY = boxY + 46f + Mathf.Repeat(elapsed * 90f, cycle);
            GUI.color = new Color(0.45f, 1f, 0.92f, 0.16f);
            GUI.DrawTexture(new Rect(boxX + 2f, sweepY, boxW - 4f, 2f), texWhite);
            GUI.color = Color.white;

            // The progress bar fills over 36 scaled seconds, which at speed 2 takes 18 real
            // seconds.
            float barFrac = Mathf.Clamp01(elapsed / BootTotalSeconds);
            float barY = boxY + boxH - 14f;
            GUI.DrawTexture(new Rect(boxX + 18f, barY, innerW, 5f), texBarBg);
            GUI.DrawTexture(new Rect(boxX + 18f, barY, innerW * barFrac, 5f), texBarFill);
        }

        // ==================== Audio ====================

        private static void ApplySpatial(AudioSource src)
        {
            // Applies the shared 3D settings: full spatial blend with linear falloff between
            // MinDistance and MaxDistance when PositionalAudio is on, and plain 2D otherwise.
            src.playOnAwake = false;
            src.loop = false;
            src.dopplerLevel = 0f;
            if (PositionalAudio.Value)
            {
                src.spatialBlend = 1f;
                // With linear rolloff and the defaults 2 and 60, volume is full within 2 m and
                // reaches zero at 60 m.
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = MinDistance.Value;
                src.maxDistance = MaxDistance.Value;
            }
            else
            {
                src.spatialBlend = 0f;
            }
        }

        private static void SpawnSource(AudioClip clip, float volume, Vector3 worldPos, Transform follow)
        {
            // Each clip gets its own temporary GameObject and AudioSource, so overlapping lines
            // never cut each other off.
            GameObject go = new GameObject("HEVOneShot_" + clip.name);
            go.transform.position = worldPos;
            AudioSource src = go.AddComponent<AudioSource>();
            ApplySpatial(src);
            src.clip = clip;
            src.volume = Mathf.Clamp01(volume);

            // A FollowTarget with the target and a 1.4 m upward offset is added only in positional
            // mode; in 2D mode position does not matter.
            if (follow != null && PositionalAudio.Value)
            {
                FollowTarget ft = go.AddComponent<FollowTarget>();
                ft.target = follow;
                ft.offset = new Vector3(0f, 1.4f, 0f);
            }

            src.Play();
            // The object is destroyed 0.3 s after the clip's length, giving the source time to
            // finish before it is removed.
            Destroy(go, clip.length + 0.3f);
        }

        /// <summary>
        /// Plays a cached clip once at a fixed world position with no follow target.
        /// </summary>
        internal static void PlayAt(string name, float volume, Vector3 worldPos)
        {
            AudioClip clip;
            if (!TryGetClip(name, out clip)) return;
            SpawnSource(clip, volume, worldPos, null);
        }

        /// <summary>
        /// Plays a cached clip as a non-spatial one-shot, independent of PositionalAudio; used for
        /// the local player's death.
        /// </summary>
        internal static void PlayGlobal(string name, float volume)
        {
            AudioClip clip;
            if (!TryGetClip(name, out clip)) return;
            GameObject go = new GameObject("HEVOneShot2D_" + clip.name);
            AudioSource src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = false;
            src.spatialBlend = 0f;
            src.dopplerLevel = 0f;
            src.clip = clip;
            src.volume = Mathf.Clamp01(volume);
            src.Play();
            Destroy(go, clip.length + 0.3f);
        }

        /// <summary>
        /// Starts the source 1.4 m above the target; a null target plays nothing.
        /// </summary>
        internal static void PlayFollow(string name, float volume, Transform target)
        {
            if (target == null) return;
            AudioClip clip;
            if (!TryGetClip(name, out clip)) return;
            SpawnSource(clip, volume, target.position + Vector3.up * 1.4f, target);
        }

        /// <summary>
        /// Looks up a cached clip by name. While the preload is still running, it schedules
        /// PlayLaterAt and returns false, so the caller plays nothing now. Otherwise a missing clip
        /// is logged.
        /// </summary>
        private static bool TryGetClip(string name, out AudioClip clip)
        {
            clip = null;
            if (string.IsNullOrEmpty(name)) return false;
            if (cache.TryGetValue(name, out clip) && clip != null) return true;

            // The retry started here does not take the caller's volume or target.
            if (preloading)
            {
                Instance.StartCoroutine(PlayLaterAt(name, Vector3.zero));
                return false;
            }

            Log.LogWarning("Sound not found: " + name);
            return false;
        }

        /// <summary>
        /// Waits half a real-time second, then plays the clip at the given position with volume
        /// 0.75 if it has been cached by then; otherwise it does nothing.
        /// </summary>
        private static IEnumerator PlayLaterAt(string name, Vector3 worldPos)
        {
            yield return new WaitForSecondsRealtime(0.5f);
            AudioClip clip;
            if (cache.TryGetValue(name, out clip) && clip != null)
            {
                SpawnSource(clip, 0.75f, worldPos, null);
            }
        }

        /// <summary>
        /// Uses the single persistent 2D source. Unlike TryGetClip, it never retries during the
        /// preload; a clip that is not yet cached is logged and skipped.
        /// </summary>
        internal static void PlayPersonal(string name, float volume)
        {
            if (musicSource == null) return;
            AudioClip clip;
            if (!cache.TryGetValue(name, out clip) || clip == null)
            {
                Log.LogWarning("Personal clip not found: " + name);
                return;
            }
            // Stopping before swapping the clip means a second call always restarts from the
            // beginning of the new clip.
            musicSource.Stop();
            musicSource.clip = clip;
            musicSource.volume = Mathf.Clamp01(volume);
            musicSource.Play();
            Log.LogInfo(string.Format("Personal music started: {0} ({1:0.0}s, vol {2:0.00})", name, clip.length, volume));
        }

        /// <summary>
        /// Returns the local player's transform, or null before the network manager or the local
        /// controller exists; PlayFollow then plays nothing.
        /// </summary>
        private static Transform LocalPlayerTransform()
        {
            try
            {
                GameNetworkManager gm = GameNetworkManager.Instance;
                if (gm != null && gm.localPlayerController != null)
                    return gm.localPlayerController.transform;
            }
            catch { }
            return null;
        }

        // ==================== Boot sequence (full 36s) ====================

        internal IEnumerator BootSequence()
        {
            // Runs the full boot: waits for the preload, optionally starts the personal music with
            // a lead time, opens the overlay window, starts the video, then plays the nine clips
            // with speed-scaled gaps and closes everything after a 4 s tail.
            if (bootPlaying)
            {
                Log.LogInfo("Boot sequence already playing, skipped.");
                yield break;
            }
            bootPlaying = true;

            // Polls every 0.25 s and gives up after 30 s, so a stuck preload delays the boot by at
            // most half a minute.
            for (float waited = 0f; preloading && waited < 30f; waited += 0.25f)
                yield return new WaitForSecondsRealtime(0.25f);

            // Clamped again so an out-of-range config value cannot divide the delays by zero or
            // stretch them without limit.
            float speed = Mathf.Clamp(BootSequenceSpeed.Value, 0.25f, 3f);
            Log.LogInfo(string.Format("Boot sequence start (speed x{0:0.00}, expected {1:0.0}s)", speed, BootTotalSeconds / speed));

            if (EnableAnomalousMaterials.Value)
            {
                float lead = Mathf.Clamp(AnomalousLeadSeconds.Value, 0f, 10f);
                Log.LogInfo(string.Format("Boot prelude: {0} starts {1:0.00}s before logon (personal 2D)", AnomalousClip, lead));
                PlayPersonal(AnomalousClip, AnomalousVolume.Value);
                // The music starts lead seconds before the overlay and the first clip, which can
                // be up to 10 s early; with lead 0 both start on the same frame.
                if (lead > 0f) yield return new WaitForSecondsRealtime(lead);
            }

            // bootOverlaySpeed and the start time are set together because OnGUI scales elapsed
            // time with both.
            bootOverlayStart = Time.time;
            bootOverlaySpeed = speed;
            // The overlay is active when any of the three display methods might draw; OnGUI picks
            // among them each frame.
            bootOverlayActive = EnableBootOverlay.Value || EnableBootVideo.Value || HasFrames;
            lastFrameIdx = -1;
            // At speed 1 the window closes 40 s after the start; at speed 2 it closes 18 + 4 = 22
            // s after.
            bootOverlayUntil = Time.time + (BootTotalSeconds / speed) + 4.0f;

            // The video starts on the same frame as the first clip and runs at its own rate,
            // regardless of BootSequenceSpeed.
            StartBootVideo();

            for (int i = 0; i < BootOrder.Length; i++)
            {
                string name = BootOrder[i];
                // The transform is read again at each step, so clips follow the local player even
                // if the controller changes mid-sequence.
                Transform tr = LocalPlayerTransform();

                if (!cache.ContainsKey(name))
                {
                    Log.LogWarning(string.Format("Boot step {0}: clip missing -> {1}", i + 1, name));
                }
                else
                {
                    Log.LogInfo(string.Format("Boot step {0}/{1}: {2}", i + 1, BootOrder.Length, name));
                    PlayFollow(name, StartupVolume.Value, tr);
                }

                // With speed 1.5 the first gap becomes 10 / 1.5, about 6.67 s, and the whole run
                // takes 24 s plus the music lead.
                float wait = BootDelays[i] / speed;
                if (i < BootOrder.Length - 1 && wait > 0f)
                    yield return new WaitForSecondsRealtime(wait);
            }

            Log.LogInfo("Boot sequence finished (ALL SYSTEMS ONLINE).");
            // The flag is cleared before the 4 second tail, so a new run can start while the
            // previous video and overlay are still being shut down; such a run keeps them.
            bootPlaying = false;
            yield return new WaitForSecondsRealtime(4.0f);
            // A newer run sets bootPlaying again during this tail, and this check leaves its video
            // and overlay running.
            if (bootPlaying) yield break;
            StopBootVideo();
            bootOverlayActive = false;
        }

        // ==================== Self damage ====================

        private const float TierWounded = 0.8f;
        private const float TierCritical = 0.3f;
        private const float TierNearDeath = 0.2f;

        /// <summary>
        /// Maps health to a tier: at or below 0.2 is tier 3, at or below 0.3 is tier 2, at or below
        /// 0.8 is tier 1, and above that is tier 0. Going from 100 to 70 plays health_dropping2.
        /// Staying at 65 plays a random line once the cooldown allows. Dropping to 25 plays
        /// health_critical, and to 15 plays near_death. Healing to 90 lowers the tier silently.
        /// </summary>
        internal static void PlaySelfDamageSound(float healthPercent01, Transform t)
        {
            if (!EnableDamage.Value) return;

            float pct = Mathf.Clamp01(healthPercent01);
            int newTier;
            if (pct <= TierNearDeath) newTier = 3;
            else if (pct <= TierCritical) newTier = 2;
            else if (pct <= TierWounded) newTier = 1;
            else newTier = 0;

            // A lower tier is only recorded, so healing never plays a line, and the next drop
            // within the same band does not count as a rise.
            if (newTier < currentTier)
            {
                Log.LogInfo(string.Format("Health recovered: tier {0} -> {1}", currentTier, newTier));
                currentTier = newTier;
            }
            else if (newTier > currentTier)
            {
                // A rise in tier always plays its clip, even within DamageCooldown, and it resets
                // the cooldown timer.
                currentTier = newTier;
                string tierClip;
                if (newTier >= 3) tierClip = "near_death";
                else if (newTier == 2) tierClip = "health_critical";
                else tierClip = "health_dropping2";
                Log.LogInfo(string.Format("Health tier {0} ({1:0}%) -> {2}", newTier, pct * 100f, tierClip));
                PlayFollow(tierClip, DamageVolume.Value, t);
                lastHurtSound = Time.time;
            }
            else
            {
                // Within the same tier, hits closer together than DamageCooldown play nothing.
                if (Time.time - lastHurtSound < DamageCooldown.Value) return;
                lastHurtSound = Time.time;
                int idx = UnityEngine.Random.Range(0, HurtLines.Length);
                PlayFollow(HurtLines[idx], DamageVolume.Value, t);
            }
        }

        /// <summary>
        /// Plays a hurt line at a teammate, limited per teammate by TeammateCooldown. At 30% or
        /// below it always plays seek_medic; otherwise it picks a random HurtLines entry.
        /// </summary>
        internal static void PlayTeammateDamageSound(PlayerControllerB player, float healthPercent01, Transform t)
        {
            if (!EnableTeammateDamage.Value) return;

            ulong key;
            // The instance id fallback is only used if reading playerClientId throws; both values
            // share the map.
            try { key = player.playerClientId; } catch { key = (ulong)(uint)player.GetInstanceID(); }

            float now = Time.time;
            float last;
            // A teammate with no entry always plays, and the timestamp is updated only when a line
            // actually plays.
            if (teammateCooldownMap.TryGetValue(key, out last))
            {
                if (now - last < TeammateCooldown.Value) return;
            }
            teammateCooldownMap[key] = now;

            float pct = Mathf.Clamp01(healthPercent01);
            string clip = (pct <= TierCritical) ? "seek_medic" : HurtLines[UnityEngine.Random.Range(0, HurtLines.Length)];
            Log.LogInfo(string.Format("Teammate {0} hurt ({1:0}%) -> {2} (following)", key, pct * 100f, clip));
            PlayFollow(clip, TeammateVolume.Value, t);
        }

        /// <summary>
        /// Clears the self-damage tier, the hurt cooldown and all teammate cooldowns; Update calls
        /// it at each ship departure that starts a boot.
        /// </summary>
        internal static void ResetState()
        {
            currentTier = 0;
            lastHurtSound = -999f;
            teammateCooldownMap.Clear();
        }
    }
}
