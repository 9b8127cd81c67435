using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Sideload.Calls;

/// <summary>
/// The tones a ringing call plays. The built-in ones are made in code, so the mod ships no sound
/// files; "vibrate" is the low buzz of a phone on vibrate. One tone plays at a time, looped.
/// </summary>
internal static class Ringtones
{
    private const int SampleRate = 22050;

    internal sealed class Tone
    {
        internal string Id;
        internal string Name;
        /// <summary>"Sideload" for the built-in tones.</summary>
        internal string Source;
        /// <summary>Pairs of pitch in Hz (0 for a pause) and seconds, played in turn.</summary>
        internal float[] Pattern;
        internal AudioClip Clip;
    }

    internal static readonly List<Tone> All = new()
    {
        new Tone { Id = "classic", Name = "Classic", Source = "Sideload", Pattern = new[] { 480f, 0.4f, 0f, 0.2f, 480f, 0.4f, 0f, 2f } },
        new Tone { Id = "chime", Name = "Chime", Source = "Sideload", Pattern = new[] { 660f, 0.25f, 880f, 0.25f, 990f, 0.4f, 0f, 1.6f } },
        new Tone { Id = "vibrate", Name = "Vibrate", Source = "Sideload", Pattern = new[] { 140f, 0.8f, 0f, 0.6f } },
    };

    private static AudioSource _source;
    /// <summary>The id that Play was last asked for while a tone plays, null when quiet.</summary>
    private static string _playing;
    /// <summary>Whether Play was asked for since the last Tick.</summary>
    private static bool _asked;

    internal static bool IsPlaying => _playing != null;

    /// <summary>
    /// Asked for on every ringing frame: the first call starts the tone (the first one for an
    /// unknown id), later ones only follow the volume.
    /// </summary>
    internal static void Play(string id, float volume)
    {
        _asked = true;
        if (_source == null)
        {
            var go = new GameObject("Sideload Ringtone");
            Object.DontDestroyOnLoad(go);
            _source = go.AddComponent<AudioSource>();
            _source.loop = true;
        }
        _source.volume = volume;
        if (_playing == id)
            return;
        var tone = All.Find(t => t.Id == id) ?? All[0];
        tone.Clip ??= Make(tone);
        _source.clip = tone.Clip;
        _source.Play();
        _playing = id;
    }

    internal static void Stop()
    {
        _source?.Stop();
        _playing = null;
    }

    /// <summary>
    /// A tone that no frame asked for since the last Tick stops, so a ring that ends without a
    /// Stop (the player gone, say) does not play on.
    /// </summary>
    internal static void Tick()
    {
        if (_playing != null && !_asked)
            Stop();
        _asked = false;
    }

    private static AudioClip Make(Tone tone)
    {
        var seconds = 0f;
        for (var i = 1; i < tone.Pattern.Length; i += 2)
            seconds += tone.Pattern[i];
        var samples = new float[(int)(seconds * SampleRate)];
        var at = 0;
        for (var i = 0; i < tone.Pattern.Length; i += 2)
        {
            var count = (int)(tone.Pattern[i + 1] * SampleRate);
            for (var n = 0; n < count && at < samples.Length; n++, at++)
            {
                // A short fade at both ends of each note keeps it from clicking.
                var fade = Math.Min(1f, Math.Min(n, count - n) / (0.01f * SampleRate));
                samples[at] = 0.5f * fade * (float)Math.Sin(2 * Math.PI * tone.Pattern[i] * n / SampleRate);
            }
        }
        var clip = AudioClip.Create("Sideload.Ringtone." + tone.Id, samples.Length, 1, SampleRate, false);
        clip.SetData(samples, 0);
        return clip;
    }
}
