/*
 * Loads an optional mesh and texture from disk, builds the shared materials by cloning a supplied
 * source material, and loads groups of audio clips by file-name prefix, exposing all of them
 * through static fields that other code reads. LoadModel has to run before InitMaterials for the
 * model material to exist, because InitMaterials only builds it when a mesh is already loaded.
 * Each mesh, texture, material and clip created here is appended to one list. Voice clips come
 * from two sets: LoadSounds fills the bundled set and the LoadCustomVoice coroutine fills an
 * override set, with AllyVoice preferring the override. Optional .txt files beside audio files
 * supply time windows that are looked up later by clip name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Collections;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

namespace KeysMonster
{
    /// <summary>
    /// The key model, materials and sound library.
    ///
    /// The model is a UV-mapped OBJ (model/keys_model.obj) with the albedo texture next
    /// to it (model/keys_model.png).  If that file is missing, or anything about loading
    /// it goes wrong, the cryptid falls back to its own procedural model.
    ///
    /// Sounds load directly from .wav files (see WavLoader) - no third-party audio library
    /// needed.  If a file is missing, the matching effect is silent.
    /// </summary>
    internal static class Assets
    {
        /// <summary>
        /// Only ever appended to in this class, so each created object stays referenced from
        /// managed code for the rest of the run.
        /// </summary>
        private static readonly List<UnityEngine.Object> keepAlive = new List<UnityEngine.Object>();

        /// <summary>
        /// Set once InitMaterials has built its materials; later calls then return at once.
        /// </summary>
        public static bool MaterialsReady;

        /// <summary>
        /// Null until InitMaterials runs with a non-null source material.
        /// </summary>
        public static Material Brass, BrassDark, FacePlate, EyeWhite, Pupil, Tooth, Mouth;
        public static Material SuitWhite, SuitGrey, SuitOrange, Visor;
        public static Material GunMetal, GunGlow, Beam;

        // ------------------------------------------------------------------
        // The real model
        // ------------------------------------------------------------------

        // How the exported model scales and seats into the cryptid's upright coordinate
        // system.  Edit these if a re-export changes its real-world size or origin.
        public const float ModelScale = 2.1f;
        /// <summary>
        /// Passed to ObjLoader.Load together with ModelScale when the mesh is read.
        /// </summary>
        public static readonly Vector3 ModelOffset = new Vector3(0f, 0.51f, 0f);

        /// <summary>The loaded model, or null to fall back to the procedural one.</summary>
        public static Mesh KeyModelMesh;

        /// <summary>
        /// Stays null when no .png sits beside the .obj or when decoding it fails; the mesh still
        /// loads without it.
        /// </summary>
        public static Texture2D KeyModelTexture;

        /// <summary>
        /// Built by InitMaterials only when KeyModelMesh was already set, so it stays null if
        /// LoadModel ran later or failed.
        /// </summary>
        public static Material KeyModel;

        /// <summary>
        /// Any exception here clears KeyModelMesh, so callers see null and use the procedural
        /// shape.
        /// </summary>
        public static void LoadModel(string pluginDir)
        {
            try
            {
                string modelDir = Path.Combine(pluginDir, "model");
                // The png path is built from the same folder, so the .obj and .png have to sit
                // side by side, either both in the model subfolder or both in the plugin folder.
                if (!File.Exists(Path.Combine(modelDir, "keys_model.obj")))
                    modelDir = pluginDir;

                string obj = Path.Combine(modelDir, "keys_model.obj");
                string png = Path.Combine(modelDir, "keys_model.png");
                if (!File.Exists(obj))
                {
                    Plugin.Log.LogInfo("No keys_model.obj found - using the built-in procedural key model.");
                    return;
                }

                Mesh mesh = ObjLoader.Load(obj, ModelScale, ModelOffset);
                // A null mesh from the loader leaves KeyModelMesh unset and logs nothing here.
                if (mesh == null) return;

                if (File.Exists(png))
                {
                    // LoadImage replaces the 2x2 size with the image's own; passing true to it
                    // marks the texture non-readable, dropping the CPU copy after upload.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    if (tex.LoadImage(File.ReadAllBytes(png), true))
                    {
                        tex.name = "Keys Model Albedo";
                        // Repeat wrapping makes UVs outside 0..1 tile rather than clamp.
                        tex.wrapMode = TextureWrapMode.Repeat;
                        tex.hideFlags = HideFlags.HideAndDontSave;
                        KeyModelTexture = tex;
                        keepAlive.Add(tex);
                    }
                }

                // Assigned only after the texture step, so the mesh is published only when no
                // exception came before this point.
                KeyModelMesh = mesh;
                keepAlive.Add(mesh);
                // Texture2D converts to bool, so the message reads "none" when no texture loaded.
                Plugin.Log.LogInfo($"Loaded key model: {mesh.vertexCount} vertices, texture={(KeyModelTexture ? KeyModelTexture.width + "px" : "none")}");
            }
            catch (Exception e)
            {
                KeyModelMesh = null;
                Plugin.Log.LogWarning($"Could not load the key model (falling back to the procedural key): {e.Message}");
            }
        }

        /// <summary>
        /// Every material is cloned from the source so they all share its shader. A null source
        /// does nothing and leaves MaterialsReady false, so a later call can still build them.
        /// </summary>
        public static void InitMaterials(Material source)
        {
            if (MaterialsReady || source == null) return;

            // Each call passes base colour, metallic, smoothness and emission colour through Make.
            Brass = Make(source, "Keys Brass", new Color(0.8f, 0.6f, 0.2f), 0.85f, 0.62f, Color.black);
            BrassDark = Make(source, "Keys Brass Dark", new Color(0.42f, 0.29f, 0.09f), 0.8f, 0.5f, Color.black);
            FacePlate = Make(source, "Keys Face Plate", new Color(0.3f, 0.2f, 0.07f), 0.6f, 0.4f, Color.black);
            EyeWhite = Make(source, "Keys Eye", new Color(0.95f, 0.93f, 0.85f), 0f, 0.7f, new Color(0.10f, 0.10f, 0.09f));
            Pupil = Make(source, "Keys Pupil", new Color(0.05f, 0.02f, 0.02f), 0f, 0.8f, Color.black);
            Tooth = Make(source, "Keys Tooth", new Color(0.93f, 0.90f, 0.78f), 0f, 0.5f, Color.black);
            Mouth = Make(source, "Keys Mouth", new Color(0.1f, 0.01f, 0.01f), 0f, 0.2f, Color.black);

            if (KeyModelMesh != null)
            {
                // Make bakes this colour into a solid albedo texture, which the model texture
                // below replaces when one loaded.
                KeyModel = Make(source, "Keys Model", new Color(0.85f, 0.66f, 0.22f), 0.35f, 0.5f, Color.black);
                if (KeyModelTexture != null)
                {
                    // Carry the OBJ's albedo through the same property set every brass on
                    // the cryptid uses, so it shines and glows in the level lighting.
                    SetTex(KeyModel, "_AlbedoTexture", KeyModelTexture);
                    // Both names are written because SetTex skips any property the shader lacks,
                    // so whichever one the shader defines gets the texture.
                    SetTex(KeyModel, "_MainTex", KeyModelTexture);
                }
            }

            // CaseOh: white suit with grey/orange trim and a gold visor.
            SuitWhite = Make(source, "CaseOh Suit", new Color(0.90f, 0.90f, 0.88f), 0f, 0.35f, Color.black);
            SuitGrey = Make(source, "CaseOh Suit Grey", new Color(0.36f, 0.38f, 0.42f), 0.2f, 0.4f, Color.black);
            SuitOrange = Make(source, "CaseOh Suit Trim", new Color(0.92f, 0.42f, 0.08f), 0f, 0.4f, Color.black);
            Visor = Make(source, "CaseOh Visor", new Color(0.85f, 0.62f, 0.12f), 0.9f, 0.95f, new Color(0.25f, 0.16f, 0.02f));

            GunMetal = Make(source, "CaseOh Gun", new Color(0.16f, 0.17f, 0.2f), 0.8f, 0.6f, Color.black);
            // Emission components above 1 are HDR values, so these two emit brighter than plain
            // white would.
            GunGlow = Make(source, "CaseOh Gun Glow", new Color(0.25f, 1f, 0.35f), 0f, 0.6f, new Color(0.4f, 2.4f, 0.6f));
            Beam = Make(source, "CaseOh Beam", new Color(0.45f, 1f, 0.55f), 0f, 0.2f, new Color(0.8f, 4f, 1.1f));

            // Set only after every assignment above, so a failure part-way leaves the flag false.
            MaterialsReady = true;
        }

        /// <summary>
        /// Copies the source material, puts the colour into a solid 4x4 texture instead of a tint,
        /// and resets normal map, tiling, offsets and overlay to neutral values. Each property is
        /// written only if the shader has it, so one call works across shaders.
        /// </summary>
        private static Material Make(Material source, string name, Color color, float metallic, float smoothness, Color emission)
        {
            var m = new Material(source);
            m.name = name;
            m.hideFlags = HideFlags.HideAndDontSave;

            // A tiny solid texture rather than null: some drawers sample whatever is in the
            // slot and can behave oddly with an empty one.
            var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            // 4 x 4 = 16 pixels, all set to the same colour.
            var pixels = new Color[16];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = color;
            tex.SetPixels(pixels);
            // Apply(false, true) uploads without mipmaps and drops the CPU copy, so the pixels
            // cannot be read or changed afterwards.
            tex.Apply(false, true);
            tex.name = name + " Albedo";
            tex.hideFlags = HideFlags.HideAndDontSave;
            keepAlive.Add(tex);

            SetTex(m, "_AlbedoTexture", tex);
            SetTex(m, "_MainTex", tex);
            // White tints leave the albedo texture's colour as it is, since the colour lives in
            // the texture.
            SetCol(m, "_AlbedoColor", Color.white);
            SetCol(m, "_Color", Color.white);
            SetTex(m, "_NormalTexture", null);
            SetFloat(m, "_NormalStrength", 0f);
            SetTex(m, "_MetallicTexture", Texture2D.whiteTexture);
            SetTex(m, "_SmoothnessTexture", Texture2D.whiteTexture);
            SetFloat(m, "_Metallic", metallic);
            SetFloat(m, "_Smoothness", smoothness);
            SetTex(m, "_EmissionTexture", Texture2D.whiteTexture);
            SetCol(m, "_EmissionColor", emission);
            SetFloat(m, "_TilingX", 1f);
            SetFloat(m, "_TilingY", 1f);
            SetFloat(m, "_OffsetX", 0f);
            SetFloat(m, "_OffsetY", 0f);
            SetFloat(m, "_ColorOverlayAmount", 0f);

            keepAlive.Add(m);
            return m;
        }

        /// <summary>
        /// SetTex, SetCol and SetFloat each skip a property the material's shader lacks instead of
        /// writing it.
        /// </summary>
        private static void SetTex(Material m, string prop, Texture t)
        {
            if (m.HasProperty(prop)) m.SetTexture(prop, t);
        }

        private static void SetCol(Material m, string prop, Color c)
        {
            if (m.HasProperty(prop)) m.SetColor(prop, c);
        }

        private static void SetFloat(Material m, string prop, float f)
        {
            if (m.HasProperty(prop)) m.SetFloat(prop, f);
        }

        // ------------------------------------------------------------------
        // Sounds
        // ------------------------------------------------------------------

        public static string SoundDir;

        /// <summary>
        /// Empty arrays rather than null, so Length reads as zero before LoadSounds runs or when a
        /// group finds no files.
        /// </summary>
        public static AudioClip[] Chant = new AudioClip[0];
        public static AudioClip[] Call = new AudioClip[0];
        public static AudioClip[] Whisper = new AudioClip[0];
        public static AudioClip[] Bite = new AudioClip[0];
        public static AudioClip[] Hurt = new AudioClip[0];
        public static AudioClip[] Death = new AudioClip[0];
        public static AudioClip[] Spawn = new AudioClip[0];
        public static AudioClip[] Jingle = new AudioClip[0];
        public static AudioClip[] Step = new AudioClip[0];
        // CaseOh's own voice lines.  Clips named caseoh*.wav/.ogg/.mp3 that are dropped in
        // replace the bundled ally_voice clips; without them the bundled ones are used.
        public static AudioClip[] AllyVoiceDefault = new AudioClip[0];
        /// <summary>
        /// Filled by LoadCustomVoice; stays empty when no matching files load.
        /// </summary>
        public static AudioClip[] AllyVoiceCustom = new AudioClip[0];
        public static AudioClip[] AllyArrive = new AudioClip[0];
        public static AudioClip[] AllyLeave = new AudioClip[0];
        public static AudioClip[] AllyZap = new AudioClip[0];
        public static AudioClip[] AllyHum = new AudioClip[0];

        /// <summary>
        /// Picks the custom set whenever it holds at least one clip, otherwise the bundled set,
        /// which may itself be empty.
        /// </summary>
        public static AudioClip[] AllyVoice =>
            AllyVoiceCustom.Length > 0 ? AllyVoiceCustom : AllyVoiceDefault;

        /// <summary>
        /// Firing windows for CaseOh's voice.  A .txt file with the same name as a clip lists
        /// second-ranges such as "1.2 - 1.8" in which CaseOh fires while that clip plays.
        /// Keyed by clip name; a clip without such a file has no windows.
        /// </summary>
        private static readonly Dictionary<string, Vector2[]> fireWindows =
            new Dictionary<string, Vector2[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns null for a null clip or a name with no entry; the lookup ignores case.
        /// </summary>
        public static Vector2[] FireWindows(AudioClip clip) =>
            clip != null && fireWindows.TryGetValue(clip.name, out Vector2[] w) ? w : null;

        /// <summary>
        /// Reads the .txt beside the audio file, so take1.wav pairs with take1.txt. Each "a - b"
        /// pair of decimals becomes a window, with or without spaces around the dash; a pair whose
        /// end is not above its start, such as "3 - 2" or "2 - 2", is dropped. The entry is written
        /// only when at least one window survives, and a later clip with the same name overwrites
        /// it.
        /// </summary>
        private static void LoadFireWindows(string audioFile, AudioClip clip)
        {
            try
            {
                string path = Path.ChangeExtension(audioFile, ".txt");
                if (!File.Exists(path)) return;

                string text = File.ReadAllText(path);
                var windows = new List<Vector2>();
                foreach (Match m in Regex.Matches(text, @"(\d+(?:\.\d+)?)\s*-\s*(\d+(?:\.\d+)?)"))
                {
                    // InvariantCulture keeps the dot as the decimal separator whatever the system
                    // locale.
                    float a = float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    float b = float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                    if (b > a) windows.Add(new Vector2(a, b));
                }
                if (windows.Count > 0)
                {
                    // Assigned only after the whole file parsed, so a read or parse error leaves
                    // any earlier entry untouched.
                    fireWindows[clip.name] = windows.ToArray();
                    Plugin.Log.LogInfo($"{Path.GetFileName(audioFile)}: CaseOh fires in time with this clip ({windows.Count} bursts).");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not read the firing times for '{audioFile}': {e.Message}");
            }
        }

        /// <summary>
        /// The chosen folder is stored in SoundDir, which LoadGroup reads, so it has to be set
        /// before any group loads.
        /// </summary>
        public static void LoadSounds(string pluginDir)
        {
            SoundDir = Path.Combine(pluginDir, "sounds");
            if (!Directory.Exists(SoundDir)) SoundDir = pluginDir;   // flat install fallback

            Chant = LoadGroup("keys_chant");
            Call = LoadGroup("keys_call");
            Whisper = LoadGroup("keys_whisper");
            Bite = LoadGroup("keys_bite");
            Hurt = LoadGroup("keys_hurt");
            Death = LoadGroup("keys_death");
            Spawn = LoadGroup("keys_spawn");
            Jingle = LoadGroup("keys_jingle");
            Step = LoadGroup("keys_step");

            AllyVoiceDefault = LoadGroup("ally_voice");
            AllyArrive = LoadGroup("ally_arrive");
            AllyLeave = LoadGroup("ally_leave");
            AllyZap = LoadGroup("ally_zap");
            AllyHum = LoadGroup("ally_hum");

            Plugin.Log.LogInfo(
                $"Loaded sounds from {SoundDir}: chant={Chant.Length} whisper={Whisper.Length} " +
                $"bite={Bite.Length} hurt={Hurt.Length} death={Death.Length} jingle={Jingle.Length} " +
                $"allyVoice={AllyVoiceDefault.Length}");
        }

        /// <summary>
        /// Loads each .wav whose name starts with the prefix, in case-insensitive name order, so
        /// keys_bite1.wav comes before keys_bite2.wav. Files the reader rejects are skipped; an
        /// exception stops the rest of the group but keeps the clips already loaded.
        /// </summary>
        private static AudioClip[] LoadGroup(string prefix)
        {
            var list = new List<AudioClip>();
            try
            {
                foreach (string file in Directory.GetFiles(SoundDir, prefix + "*.wav")
                                                 .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    AudioClip clip = WavLoader.Load(file);
                    if (clip != null)
                    {
                        // Named after its file without extension, which is the key FireWindows
                        // later uses.
                        clip.name = Path.GetFileNameWithoutExtension(file);
                        keepAlive.Add(clip);
                        list.Add(clip);
                        LoadFireWindows(file, clip);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not load sound group '{prefix}': {e.Message}");
            }
            return list.ToArray();
        }

        /// <summary>
        /// Gives CaseOh his own voice: any caseoh*.wav, caseoh*.ogg or caseoh*.mp3 found in
        /// sounds/, the plugin folder or the config folder replaces the bundled voice clips.
        /// Files may carry numbers after the name - caseoh1.wav, caseoh2.mp3 - for several takes.
        ///
        /// .wav files are read directly; .ogg, .mp3 and any .wav that fails that way load
        /// through the engine's own decoders.  Bad files are skipped with a log warning.
        /// </summary>
        public static IEnumerator LoadCustomVoice(string pluginDir, string configDir)
        {
            // Folders are scanned in this order; a path already found, compared ignoring case, is
            // not added again.
            var folders = new List<string>
            {
                Path.Combine(pluginDir, "sounds"),
                pluginDir,
                Path.Combine(configDir, "KeysMonster")
            };

            var found = new List<string>();
            foreach (string folder in folders)
            {
                try
                {
                    if (!Directory.Exists(folder)) continue;
                    // The pattern matches any extension, so the check below keeps only .wav, .ogg
                    // and .mp3.
                    foreach (string file in Directory.GetFiles(folder, "caseoh*.*"))
                    {
                        string ext = Path.GetExtension(file).ToLowerInvariant();
                        if (ext != ".wav" && ext != ".ogg" && ext != ".mp3") continue;
                        if (!found.Any(f => string.Equals(f, file, StringComparison.OrdinalIgnoreCase)))
                            found.Add(file);
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Could not scan '{folder}' for a CaseOh clip: {e.Message}");
                }
            }

            var clips = new List<AudioClip>();
            // Sorting uses the full path, so order follows the folder path first and then the file
            // name.
            foreach (string file in found.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                AudioClip clip = null;

                // A .wav goes through WavLoader first; when that returns null it falls through to
                // the engine decoder below as AudioType.WAV.
                if (ext == ".wav")
                    clip = WavLoader.Load(file);

                if (clip == null)
                {
                    AudioType type = ext == ".ogg" ? AudioType.OGGVORBIS
                                   : ext == ".mp3" ? AudioType.MPEG
                                   : AudioType.WAV;

                    // The local path is turned into a file URI for the request; the coroutine
                    // yields until the request finishes, so the clips load over several frames.
                    using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new System.Uri(file).AbsoluteUri, type))
                    {
                        yield return request.SendWebRequest();
                        if (request.result == UnityWebRequest.Result.Success)
                        {
                            try
                            {
                                clip = DownloadHandlerAudioClip.GetContent(request);
                            }
                            catch (Exception e)
                            {
                                Plugin.Log.LogWarning($"Could not decode '{file}': {e.Message}");
                            }
                        }
                        else
                        {
                            Plugin.Log.LogWarning($"Could not load '{file}': {request.error}");
                        }
                    }
                }

                // Each loaded clip is named, kept and checked for firing windows the same way
                // LoadGroup does for bundled ones.
                if (clip != null)
                {
                    clip.name = Path.GetFileNameWithoutExtension(file);
                    keepAlive.Add(clip);
                    clips.Add(clip);
                    LoadFireWindows(file, clip);
                    Plugin.Log.LogInfo($"Using your CaseOh clip: {Path.GetFileName(file)} ({clip.length:0.0}s)");
                }
            }

            // Replaced as a whole at the end, so AllyVoice keeps returning the previous set until
            // the coroutine finishes.
            AllyVoiceCustom = clips.ToArray();
            if (AllyVoiceCustom.Length == 0)
                Plugin.Log.LogInfo("No extra caseoh.wav/.ogg/.mp3 found - CaseOh uses the bundled clip.");
        }

        /// <summary>
        /// A null clip array becomes an empty one, which makes Play return null instead of playing.
        /// </summary>
        public static Sound MakeSound(AudioClip[] clips, float volume, float pitch = 1f,
            float pitchRandom = 0.06f, float falloff = 1f,
            AudioManager.AudioType type = AudioManager.AudioType.Enemy, float spatialBlend = 1f)
        {
            var sound = new Sound
            {
                Sounds = clips ?? new AudioClip[0],
                Type = type,
                Volume = volume,
                VolumeRandom = 0.03f,
                Pitch = pitch,
                PitchRandom = pitchRandom,
                SpatialBlend = spatialBlend,
                FalloffMultiplier = falloff,
                OffscreenVolume = 1f,
                OffscreenFalloff = 1f,
                onLoopComplete = new UnityEngine.Events.UnityEvent()
            };
            // Creates the collider list only if construction left it null.
            if (sound.LowPassIgnoreColliders == null)
                sound.LowPassIgnoreColliders = new List<Collider>();
            return sound;
        }

        /// <summary>
        /// Returns null without playing for a null or empty sound; any exception from playback is
        /// logged once under the "sound-play" key and also yields null.
        /// </summary>
        public static AudioSource Play(Sound sound, Vector3 position, float volumeMultiplier = 1f)
        {
            try
            {
                if (sound == null || sound.Sounds == null || sound.Sounds.Length == 0) return null;
                return sound.Play(position, volumeMultiplier, 1f, 1f, 1f);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("sound-play", $"Sound playback failed: {e}");
                return null;
            }
        }
    }
}
