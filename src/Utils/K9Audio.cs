using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.Networking;
using K9_Patrol;

namespace K9_Patrol.Source.Utils
{
    /// <summary>
    /// Loads and plays the mod's .mp3 sounds.
    ///
    /// Clips come from the asset bundle when it holds them. Otherwise the embedded resource is staged
    /// to the user-data cache directory, decoded asynchronously with
    /// UnityWebRequestMultimedia.GetAudioClip(file://…, MPEG) on a coroutine, and cached.
    ///
    /// GainLinear is used as the 3D source's minDistance.
    /// </summary>
    internal static class K9Audio
    {
        /// <summary>
        /// Only clips that resolved to a non-null AudioClip go here; a destroyed entry is removed
        /// by GetClip.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Names whose decode coroutine is running, so repeated requests during the decode do not
        /// start a second one.
        /// </summary>
        private static readonly HashSet<string> _loading = new HashSet<string>();
        /// <summary>
        /// Failures stick: EnsureLoaded never retries these, and only GetClip clears an entry when
        /// a cached clip was destroyed.
        /// </summary>
        private static readonly HashSet<string> _failed = new HashSet<string>();

        internal const string BarkResource = "K9_Patrol.Assets.Woof.mp3";
        internal const string AlertResource = "K9_Patrol.Assets.TheyHaveDrugs.mp3";
        internal const string OwResource = "K9_Patrol.Assets.Ow.mp3";

        /// <summary>Gain in decibels; GainLinear is its linear equivalent.</summary>
        internal const float GainDb = 3.0f;
        internal static float GainLinear
        {
            get
            {
                // 10^(3/20) ≈ 1.413, so a 3 dB gain gives about 1.41.
                return Mathf.Pow(10f, GainDb / 20f);
            }
        }

        /// <summary>Sets a per-entity source up as a 3D cue with logarithmic rolloff.</summary>
        internal static void Configure3D(AudioSource source)
        {
            if (source == null) return;
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            // The source plays at full volume out to about 1.41 units, then falls off
            // logarithmically.
            source.minDistance = GainLinear;
            source.maxDistance = 500f;
        }

        private static string CacheDir => Path.Combine(MelonEnvironment.UserDataDirectory,
                                                       "NormeTo-K9Patrol", "cache");

        internal static void Preload()
        {
            EnsureLoaded(BarkResource);
            EnsureLoaded(AlertResource);
            EnsureLoaded(OwResource);
        }

        /// <summary>
        /// Resolves a clip from the asset bundle. Returns false (so the caller falls back to
        /// the embedded-mp3 decode path) when the resource is unknown or the bundle has no such clip.
        /// </summary>
        private static bool TryLoadFromBundle(string resourceName)
        {
            string assetPath = resourceName == BarkResource ? K9Assets.BarkClip
                              : resourceName == AlertResource ? K9Assets.AlertClip
                              : resourceName == OwResource ? K9Assets.OwClip : null;
            if (assetPath == null) return false;
            AudioClip clip = K9Assets.LoadAudio(assetPath);
            if (clip == null) return false;
            // Make sure the clip's audio data is loaded, and pin the clip so the engine
            // does not unload it later.
            try { if (clip.loadState != AudioDataLoadState.Loaded) clip.LoadAudioData(); }
            catch (Exception ex) { Logger.Debug("K9Audio: LoadAudioData for '" + resourceName + "' threw (" + ex.Message + "); the first play may be silent."); }
            try { clip.hideFlags |= HideFlags.DontUnloadUnusedAsset; UnityEngine.Object.DontDestroyOnLoad(clip); }
            catch (Exception ex) { Logger.Debug("K9Audio: could not pin '" + resourceName + "' against asset unloading (" + ex.Message + ")."); }
            _clips[resourceName] = clip;
            Logger.Debug(string.Format("K9Audio: loaded '{0}' from the asset bundle ({1:0.00}s, state={2}).", resourceName, clip.length, clip.loadState));
            return true;
        }

        // ---- playback entry points -------------------------------------------------------------------------------

        /// <summary>
        /// Plays the clip on `source`, which the caller has already positioned. Stops the source,
        /// sets the clip and volume, then plays it. Returns whether the source is playing; false
        /// when the clip is not loaded yet.
        /// </summary>
        internal static bool PlayOn(AudioSource source, string resourceName, float volume = 1f)
        {
            if (source == null) return false;
            try
            {
                AudioClip clip = GetClip(resourceName);
                if (clip == null) return false;
                // Stopping first makes a new request restart the cue instead of layering it over a
                // clip still playing.
                source.Stop();
                source.clip = clip;
                source.volume = Mathf.Clamp01(volume);
                source.Play();
                // Reports whether playback actually started rather than assuming that Play
                // succeeded.
                return source.isPlaying;
            }
            catch (Exception ex) { Logger.Debug("K9Audio.PlayOn('" + resourceName + "') failed: " + ex.Message); return false; }
        }

        /// <summary>
        /// Fire-and-forget 3D playback at a world point via Unity's one-shot helper (no dedicated source).
        /// Prefer <see cref="PlayOn"/> for a dog's own voice.
        /// </summary>
        internal static bool PlayAt(string resourceName, Vector3 position, float volume = 1f)
        {
            try
            {
                AudioClip clip = GetClip(resourceName);
                if (clip == null) return false;
                // Unity creates a temporary source at the point, so the 3D settings from
                // Configure3D do not apply here.
                AudioSource.PlayClipAtPoint(clip, position, Mathf.Clamp01(volume));
                return true;
            }
            catch (Exception ex) { Logger.Debug("K9Audio.PlayAt('" + resourceName + "') failed: " + ex.Message); return false; }
        }

        /// <summary>Returns a live (loaded) clip, starting a reload if the engine unloaded it.</summary>
        private static AudioClip GetClip(string resourceName)
        {
            AudioClip c;
            if (_clips.TryGetValue(resourceName, out c))
            {
                // Unity's overloaded null check is true for a destroyed clip, even though the
                // dictionary still holds the reference.
                if (c != null) return c;
                // Asset was unloaded —> drop it so EnsureLoaded loads it again.
                _clips.Remove(resourceName);
                // Clearing the failure mark lets a destroyed clip be loaded again rather than
                // staying silent for the rest of the session.
                _failed.Remove(resourceName);
                Logger.Debug("K9Audio: '" + resourceName + "' was unloaded by the engine; reloading it.");
            }
            EnsureLoaded(resourceName);
            // A bundle load finishes synchronously, so its clip comes back on this call. The
            // decode path returns null until the coroutine stores the clip.
            return (_clips.TryGetValue(resourceName, out c) && c != null) ? c : null;
        }

        private static void EnsureLoaded(string resourceName)
        {
            // Checked in this order, a name that is loaded, loading or failed never reaches the
            // bundle lookup or starts a coroutine again.
            if (_clips.ContainsKey(resourceName)) return;
            if (_loading.Contains(resourceName)) return;
            if (_failed.Contains(resourceName)) return;

            // Preferred path: load the native AudioClip straight out of the asset bundle. Falls
            // through to the embedded mp3 staging and decode path only when the bundle lacks the clip.
            if (TryLoadFromBundle(resourceName)) return;

            // Marked before the coroutine starts so that a call made while the decode is in
            // progress returns early.
            _loading.Add(resourceName);
            MelonCoroutines.Start(LoadRoutine(resourceName));
        }

        // ---- load + decode --------------------------------------------------------------------------------------

        private static IEnumerator LoadRoutine(string resourceName)
        {
            // 1) Stage the embedded mp3 to disk so UnityWebRequest can open it through a file URI.
            string path;
            try
            {
                Directory.CreateDirectory(CacheDir);
                // The file is named after the resource, e.g. "K9_Patrol.Assets.Woof.mp3", and
                // File.Create overwrites any copy left by an earlier run.
                path = Path.Combine(CacheDir, resourceName);

                // The embedded mp3s live in this mod's own assembly, found through its MelonMod
                // instance.
                MelonBase core = MelonAssembly.FindMelonInstance<Core>();
                Assembly asm = core?.MelonAssembly?.Assembly;
                using (Stream stream = (asm == null) ? null : asm.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        Logger.Warning("K9Audio: embedded resource '" + resourceName + "' not found; that sound will be silent.");
                        // Clearing the loading mark on every early exit is needed, or the name
                        // would block further load attempts.
                        _failed.Add(resourceName);
                        _loading.Remove(resourceName);
                        yield break;
                    }
                    using (FileStream fs = File.Create(path)) stream.CopyTo(fs);
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("K9Audio: could not stage '" + resourceName + "' to disk (" + ex.Message + "); that sound will be silent.");
                _failed.Add(resourceName);
                _loading.Remove(resourceName);
                yield break;
            }

            string uri = new Uri(path).AbsoluteUri;

            // 2) Decode the mp3 into an AudioClip.
            UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.MPEG);
            // This yield sits outside any try that has a catch, because C# does not allow yield
            // return inside one.
            yield return req.SendWebRequest();

            try
            {
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Logger.Warning("K9Audio: failed to decode '" + resourceName + "' (" + req.error + "); that sound will be silent.");
                    _failed.Add(resourceName);
                }
                else
                {
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                    if (clip == null)
                    {
                        Logger.Warning("K9Audio: '" + resourceName + "' decoded to a null clip; that sound will be silent.");
                        _failed.Add(resourceName);
                    }
                    else
                    {
                        // Kept across scene loads and hidden from unused-asset cleanup so the
                        // cached reference stays valid.
                        UnityEngine.Object.DontDestroyOnLoad(clip);
                        clip.hideFlags = HideFlags.HideAndDontSave;
                        _clips[resourceName] = clip;
                        Logger.Debug(string.Format("K9Audio: loaded '{0}' ({1:0.00}s)", resourceName, clip.length));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("K9Audio: error finishing '" + resourceName + "' (" + ex.Message + "); that sound will be silent.");
                _failed.Add(resourceName);
            }
            finally
            {
                // Runs on success and on failure, so a name never stays marked as loading once the
                // request has finished.
                _loading.Remove(resourceName);
                try { req.Dispose(); } catch { }
            }
        }
    }
}
