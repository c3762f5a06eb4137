/*
 * Drives a machine's positional sound effects from what its parts do in the scene. The constructor
 * scans the model's transforms once to pick which ones to watch for motion and where each cue's
 * sound should sit. Update runs at most once per frame: it compares each watched transform with
 * its last pose and merges movement into the caller's loop mask, then fades looping voices toward
 * their levels and fires one-shot clicks. Voices and their hosts are made lazily per cue and kept
 * in a slot per cue, while decoded clips are cached statically and shared by every instance. Any
 * exception silences all voices and pauses audio for three seconds.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrateVo;

internal sealed class StationAudio : System.IDisposable
{
    /// <summary>
    /// Decoded clips keyed by bundled file name, shared across instances and kept across scene
    /// loads.
    /// </summary>
    static readonly Dictionary<string, AudioClip> Clips = new();
    readonly GameObject _root;
    /// <summary>
    /// One slot per cue value, indexed by the cue's integer value.
    /// </summary>
    readonly Voice[] _voices = new Voice[System.Enum.GetValues<StationSoundCue>().Length];
    readonly List<Motion> _motion = new();
    readonly StationSoundEdges _edges = new();
    readonly Dictionary<StationSoundCue, Transform> _anchors = new();
    /// <summary>
    /// True when any watched part is a vial or ingredient elevator. Servo then cuts to silence at
    /// once instead of fading.
    /// </summary>
    readonly bool _vialServo;
    /// <summary>
    /// Selects the quieter level table and the faster, level-scaled fades for the processor, stir
    /// and pour loops.
    /// </summary>
    readonly bool _crankMix;
    int _lastFrame = -1;
    float _lastLatch = -10, _lastDrip = -10;
    float _retryAt;
    bool _disposed;
    bool _motionInitialized;
    string _failure;

    internal StationAudio(GameObject root, bool crankMix = false)
    {
        _root = root;
        _crankMix = crankMix;
        // Includes inactive children, so parts that are hidden now can still be watched later.
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
        {
            var stationElevator = t.name == "PP_Base_Elevator" || t.name == "PP_Glucos_Elevator" || t.name == "Seed_Vial_Elevator" || t.name == "Output_Vial" || t.name == "Output_Vial_Elevator";
            var cue = t.name switch
            {
                "PP_Base_Door_Hinge" or "PP_Glucos_Door_Hinge" or "PP_Mixer_Hatch"
                    or "Door_0_Hinge" or "Door_1_Hinge" or "Door_2_Hinge" => StationSoundCue.Latch,
                _ when stationElevator => StationSoundCue.Servo,
                "ReGene_SyringeLiftCarrier" or "NATIVE_SYRINGE_LEFT" or "NATIVE_SYRINGE_RIGHT" => StationSoundCue.Lift,
                "Chamber lid" => StationSoundCue.Servo,
                "Transfer_Plunger" => StationSoundCue.Draw,
                _ => null as StationSoundCue?,
            };
            if (cue is not null)
            {
                _vialServo |= stationElevator;
                _motion.Add(new(t, cue.Value));
                // The first transform found for a cue becomes its sound anchor. Later matches are
                // still watched for motion.
                if (!_anchors.ContainsKey(cue.Value)) _anchors.Add(cue.Value, t);
                // Injecting is the plunger moving the other way, so both cues sound from the
                // plunger.
                if (cue.Value == StationSoundCue.Draw) _anchors[StationSoundCue.Inject] = t;
            }
            var anchor = t.name switch
            {
                "Audio_Beaker_Arm" => StationSoundCue.BeakerArm,
                "Audio_Beaker_Slide" => StationSoundCue.GlassSlide,
                "Audio_Beaker_Settle" => StationSoundCue.Glass,
                "Audio_Bubbling_First" => StationSoundCue.BoilFirst,
                "Audio_Bubbling_Reagent" => StationSoundCue.BoilReagent,
                "Audio_Bubbling_Center" => StationSoundCue.BoilCenter,
                "Blender paddle rotor" or "PP_Mixer_Rotor" => StationSoundCue.Processor,
                "Reaction_Agitator" or "PP_Base_Stirrer" => StationSoundCue.Stir,
                "Transfer_Plunger" => StationSoundCue.Draw,
                _ => null as StationSoundCue?,
            };
            // A dedicated anchor only applies when no motion part already claimed that cue.
            if (anchor is not null && !_anchors.ContainsKey(anchor.Value)) _anchors.Add(anchor.Value, t);
        }
    }

    /// <summary>
    /// Returns null instead of throwing, so callers must handle a machine with no audio.
    /// </summary>
    internal static StationAudio Attach(GameObject root, bool crankMix = false)
    {
        try { return new(root, crankMix); }
        catch (System.Exception ex) { BrateVoMod.Log.Warning("Machine audio is unavailable: " + ex.Message); return null; }
    }

    static bool Ready => Time.timeScale > 0f && SonService.Ready && !StrainPersistence.Failed
        && !ReGeneRuntime.Saving && !ReGeneRuntime.Faulted && !SonTransactions.Faulted;

    internal void Update(uint loops, bool complete = false, ulong contents = 0, bool blocked = false, bool ingredientMoving = false)
    {
        // Several callers may drive this in one frame, but motion deltas and fades must advance
        // only once per frame.
        if (_disposed || _lastFrame == Time.frameCount) return;
        _lastFrame = Time.frameCount;
        if (Time.unscaledTime < _retryAt) return;
        try
        {
            // When stopped, parts are still sampled so their stored poses stay current, but
            // nothing is played.
            var stop = blocked || !Ready || _root == null || !_root.activeInHierarchy;
            var edges = _edges.Sample(stop, complete, contents, ingredientMoving);
            var click = false;
            foreach (var motion in _motion)
            {
                if (motion.Target == null) continue;
                var position = motion.Target.localPosition;
                var rotation = motion.Target.localRotation;
                var active = !stop && motion.Target.gameObject.activeInHierarchy;
                // Movement means more than 0.0001 units of travel (squared 1e-8) or 0.04 degrees
                // of turn since last frame. It also needs the part to have been active last frame
                // and a baseline to exist. Without these, appearing or first being sampled would
                // count as motion.
                var moved = _motionInitialized && motion.Active && active && ((position - motion.Position).sqrMagnitude > 0.00000001f || Quaternion.Angle(rotation, motion.Rotation) > 0.04f);
                // Latch parts never produce a loop. They only click when they come to rest.
                if (moved && motion.Cue != StationSoundCue.Latch)
                {
                    // A plunger whose local y dropped this frame plays Inject. If it rose or
                    // stayed level, it plays Draw.
                    var cue = motion.Cue == StationSoundCue.Draw && position.y < motion.Position.y ? StationSoundCue.Inject : motion.Cue;
                    loops |= StationSoundRules.Bit(cue);
                }
                // A servo, lift or latch that moved last frame but not this one has just stopped,
                // which produces a click.
                if (active && motion.Moving && !moved && motion.Cue is StationSoundCue.Servo or StationSoundCue.Lift or StationSoundCue.Latch) click = true;
                motion.Position = position;
                motion.Rotation = rotation;
                motion.Moving = moved;
                motion.Active = active;
            }
            _motionInitialized = true;
            if (stop) { Stop(); return; }
            if (click || (edges & StationSoundRules.Bit(StationSoundCue.Latch)) != 0)
            {
                // Limits latch clicks to one per 0.18 s, so parts that stop together make a single
                // click.
                if (Time.unscaledTime - _lastLatch > 0.18f)
                {
                    OneShot(StationSoundCue.Latch);
                    _lastLatch = Time.unscaledTime;
                }
            }
            if ((edges & StationSoundRules.Bit(StationSoundCue.Glass)) != 0) OneShot(StationSoundCue.Glass);
            if ((edges & StationSoundRules.Bit(StationSoundCue.Complete)) != 0) OneShot(StationSoundCue.Complete);
            for (var i = 0; i < _voices.Length; i++)
            {
                var cue = (StationSoundCue)i;
                if (!StationSoundRules.IsLoop(cue)) continue;
                var on = (loops & StationSoundRules.Bit(cue)) != 0;
                var voice = _voices[i];
                // Loop voices are only created once their cue first turns on.
                if (voice is null && !on) continue;
                voice ??= CreateVoice(cue, true);
                float target = Level(cue);
                // With the quieter mix, these loops fade at five times their target per second.
                // For example, Processor at .045 reaches full level in 0.2 s. Every other loop
                // moves at 1.5 per second.
                float speed = _crankMix && (cue == StationSoundCue.Processor || cue == StationSoundCue.Stir || cue == StationSoundCue.Pour)
                    ? target * 5 : 1.5f;
                // Plunger cues, and servos on vial stations, cut straight to zero when they stop,
                // so no tail is left after a motion ends.
                var observedOff = !on && (_vialServo && cue == StationSoundCue.Servo || cue == StationSoundCue.Draw || cue == StationSoundCue.Inject);
                var level = observedOff ? 0 : Mathf.MoveTowards(voice.Level, on ? target : 0, Time.unscaledDeltaTime * speed);
                if (level != voice.Level) { voice.Volume.SetBaseVolume(level); voice.Level = level; }
                if (on && !voice.Source.isPlaying) { voice.Volume.SetBaseVolume(level); voice.Source.Play(); }
                // A loop is only stopped once its fade-out has reached zero.
                if (!on && level == 0 && voice.Source.isPlaying) voice.Source.Stop();
            }
            // Clears the last logged failure, so a repeat of the same error after a good frame is
            // logged again.
            _failure = null;
        }
        catch (System.Exception ex) { Failed(ex); }
    }
    internal void Complete()
    {
        // Same gating as Update. Nothing plays while paused, hidden, saving, faulted or during the
        // retry delay.
        if (_disposed || !Ready || _root == null || !_root.activeInHierarchy || Time.unscaledTime < _retryAt) return;
        try { OneShot(StationSoundCue.Complete); }
        catch (System.Exception ex) { Failed(ex); }
    }
    internal void Glass()
    {
        if (_disposed || !Ready || _root == null || !_root.activeInHierarchy || Time.unscaledTime < _retryAt) return;
        try { OneShot(StationSoundCue.Glass); }
        catch (System.Exception ex) { Failed(ex); }
    }
    internal void Drip()
    {
        // Drips are throttled to one per 0.16 s.
        if (_disposed || !Ready || _root == null || !_root.activeInHierarchy || Time.unscaledTime < _retryAt || Time.unscaledTime - _lastDrip < .16f) return;
        try { OneShot(StationSoundCue.Drip); _lastDrip = Time.unscaledTime; }
        catch (System.Exception ex) { Failed(ex); }
    }
    void OneShot(StationSoundCue cue)
    {
        // A one-shot reuses its cue slot and restarts from the beginning on each call.
        var voice = _voices[(int)cue] ?? CreateVoice(cue, false);
        voice.Volume.SetBaseVolume(Level(cue));
        voice.Source.Stop(); voice.Source.Play();
    }
    Voice CreateVoice(StationSoundCue cue, bool loop)
    {
        var clip = Clip(cue);
        var host = new GameObject("SON_Audio_" + cue);
        try
        {
            var anchor = _anchors.GetValueOrDefault(cue);
            // A cue with no anchor sounds from 1.05 units above the machine root.
            host.transform.SetParent(anchor ?? _root.transform, false);
            if (anchor == null) host.transform.localPosition = new(0, 1.05f, 0);
            var source = host.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = loop;
            source.clip = clip;
            // The sound is fully 3D. It falls off linearly from 0.65 to 7 units with no Doppler
            // shift.
            source.spatialBlend = 1;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = .65f;
            source.maxDistance = 7;
            source.dopplerLevel = 0;
            source.volume = 0;
            source.priority = 180;
            source.reverbZoneMix = .25f;
            // Routes the sound through the game's main mixer when its audio manager exists, so
            // game volume settings apply.
            source.outputAudioMixerGroup = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Audio.AudioManager>.Instance?.MainGameMixer;
            var control = host.AddComponent<Il2CppScheduleOne.Audio.AudioSourceController>();
            control._audioSource = source;
            control._audioType = Il2CppScheduleOne.Core.Audio.EAudioType.SFX;
            control._volumeMultiplier = 1;
            control._pitchMultiplier = 1;
            control._basePitch = 1;
            control._defaultBasePitch = 1;
            // Starts silent. Callers set the real level through this controller before playing.
            control.SetBaseVolume(0);
            // Offsets each loop's start so machines don't play in phase. The offset is (cue × 7 +
            // instance id) & 15 sixteenths of the clip. For example, cue 3 with id 21 gives 42 &
            // 15 = 10, so playback starts at 0.625 of the clip.
            if (loop) source.time = clip.length * (((int)cue * 7 + _root.GetInstanceID() & 15) / 16f);
            return _voices[(int)cue] = new(source, control);
        }
        catch { Object.Destroy(host); throw; }
    }
    static AudioClip Clip(StationSoundCue cue)
    {
        var file = StationSoundRules.File(cue);
        // A cached clip that Unity has since destroyed compares equal to null and is decoded
        // again.
        if (Clips.TryGetValue(file, out var clip) && clip != null) return clip;
        using var stream = typeof(StationAudio).Assembly.GetManifestResourceStream("StrainONator.Audio." + file + ".wav")
            ?? throw new InvalidDataException("A bundled machine sound is missing: " + file);
        var samples = StationSoundPcm.Decode(stream, out var rate);
        // Builds a mono, non-streamed clip holding the decoded samples at the file's own rate.
        clip = AudioClip.Create("SON_" + file, samples.Length, 1, rate, false);
        try
        {
            if (!clip.SetData(samples, 0)) throw new InvalidDataException("Machine sound samples could not be loaded.");
            Object.DontDestroyOnLoad(clip);
            Clips[file] = clip;
            return clip;
        }
        catch { Object.Destroy(clip); throw; }
    }
    float Level(StationSoundCue cue) => _crankMix ? cue switch
    {
        StationSoundCue.Processor => .045f,
        StationSoundCue.Stir => .035f,
        StationSoundCue.Pour => .055f,
        StationSoundCue.Servo => .060f,
        StationSoundCue.Latch or StationSoundCue.Glass => .080f,
        StationSoundCue.Complete => .100f,
        _ => DefaultLevel(cue),
    } : DefaultLevel(cue);
    static float DefaultLevel(StationSoundCue cue) => cue switch
    {
        StationSoundCue.Processor => .120f,
        StationSoundCue.Stir => .100f,
        StationSoundCue.Pump => .080f,
        StationSoundCue.Servo or StationSoundCue.Lift => .080f,
        StationSoundCue.Draw or StationSoundCue.Inject => .070f,
        StationSoundCue.BoilFirst or StationSoundCue.BoilReagent or StationSoundCue.BoilCenter => .065f,
        StationSoundCue.Burner => .055f,
        StationSoundCue.Complete => .160f,
        StationSoundCue.BeakerArm => .065f,
        StationSoundCue.GlassSlide => .075f,
        StationSoundCue.Drip => .040f,
        _ => .100f,
    };
    /// <summary>
    /// Resets the motion baseline so poses that changed during the pause don't register as
    /// movement. Logs each distinct message only once in a row.
    /// </summary>
    void Failed(System.Exception ex)
    {
        Stop();
        _retryAt = Time.unscaledTime + 3;
        _motionInitialized = false;
        if (_failure == ex.Message) return;
        _failure = ex.Message;
        BrateVoMod.Log.Warning("Machine audio is unavailable: " + ex.Message);
    }
    void Stop()
    {
        foreach (var v in _voices)
        {
            try
            {
                // Resetting Level makes a loop fade in from silence when it restarts. Errors are
                // swallowed per voice so one bad source doesn't stop the rest.
                if (v?.Source != null) { v.Source.Stop(); v.Level = 0; }
            }
            catch
            {
            }
        }
    }
    /// <summary>
    /// Destroys only the per-instance voice hosts. Cached clips stay for other machines.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var v in _voices)
        {
            try
            {
                if (v?.Source != null)
                {
                    v.Source.Stop();
                    Object.Destroy(v.Source.gameObject);
                }
            }
            catch
            {
            }
        }
    }
    sealed class Voice {
        internal readonly AudioSource Source;
        internal readonly Il2CppScheduleOne.Audio.AudioSourceController Volume;
        internal float Level;
        internal Voice(AudioSource source, Il2CppScheduleOne.Audio.AudioSourceController volume) { Source = source; Volume = volume; }
    }
    sealed class Motion
    {
        internal readonly Transform Target;
        internal readonly StationSoundCue Cue;
        internal Vector3 Position;
        internal Quaternion Rotation;
        internal bool Moving;
        internal bool Active;
        internal Motion(Transform target, StationSoundCue cue) { Target = target; Cue = cue; Position = target.localPosition; Rotation = target.localRotation; }
    }
}
