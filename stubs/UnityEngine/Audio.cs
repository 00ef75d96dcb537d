// Stand-in for the Unity engine's audio (UnityEngine AudioClip/AudioSource/Microphone, UnityEngine.Audio), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine
{
    // A clip holds its samples (interleaved by channel); a streamed clip takes them from its reader callback.
    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        internal float[] data;
        internal PCMReaderCallback reader;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0 : (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => Create(name, lengthSamples, channels, frequency, stream, null);
                public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Clip length, channels and frequency must be positive.");
            var c = new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, reader = pcmreadercallback };
            c.data = new float[lengthSamples * channels];
            if (!stream) pcmreadercallback?.Invoke(c.data);
            return c;
        }
        /// <summary>Copies samples starting at offsetSamples (wrapping around the clip's end).</summary>
        public bool GetData(float[] buffer, int offsetSamples)
        {
            lock (data) for (int i = 0; i < buffer.Length; i++) buffer[i] = data[((long)offsetSamples * channels + i) % data.Length];
            return true;
        }
        public bool SetData(float[] buffer, int offsetSamples)
        {
            lock (data) for (int i = 0; i < buffer.Length; i++) data[((long)offsetSamples * channels + i) % data.Length] = buffer[i];
            return true;
        }
    }

    // A source plays its clip in real time: each frame it pulls the frame's share of samples (from the reader of a
    // streamed clip, else from the clip's data) and keeps them as its latest output.
    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }
        public int timeSamples { get; set; }
        /// <summary>Stand-in hook: the samples played in the latest frame, volume and mute applied.</summary>
        public float[] LastOutput { get; private set; } = new float[0];
        double owed;
        public void Play() { if (clip == null) return; isPlaying = true; timeSamples = 0; owed = 0; }
        public void Stop() { isPlaying = false; timeSamples = 0; }
        void Update()
        {
            if (!isPlaying || clip == null) return;
            owed += clip.frequency * Time.unscaledDeltaTime;
            int n = (int)owed; owed -= n;
            if (!loop) n = Math.Min(n, clip.samples - timeSamples);
            var buf = new float[Math.Max(0, n) * clip.channels];
            if (clip.reader != null) clip.reader(buf); else clip.GetData(buf, timeSamples);
            float gain = mute ? 0 : volume;
            for (int i = 0; i < buf.Length; i++) buf[i] *= gain;
            LastOutput = buf;
            timeSamples += Math.Max(0, n);
            if (timeSamples >= clip.samples) { if (loop) timeSamples %= clip.samples; else Stop(); }
        }
    }



    // Recording devices. A recording is a looping clip; each frame the elapsed real time's worth of samples is
    // written at the device's position, taken from the host's Capture callback (silence without one).
    public static class Microphone
    {
        sealed class Rec { public AudioClip clip; public bool loop; public int position; public double owed; }
        static readonly Dictionary<string, Rec> recs = new();
        static readonly object gate = new();
        /// <summary>Stand-in hook: the device names the platform lists (host sets).</summary>
        public static List<string> Devices { get; } = new() { "Stand-in Microphone" };
        /// <summary>Stand-in hook: fills the next samples (mono) for a device at the given rate; null gives silence.</summary>
        public static Action<string, float[], int> Capture { get; set; }
        public static string[] devices => Devices.ToArray();
        static string Key(string device) => string.IsNullOrEmpty(device) ? Devices.FirstOrDefault() ?? "" : device;
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            var key = Key(deviceName);
            if (!Devices.Contains(key)) { Debug.LogError("Microphone device not found: " + deviceName); return null; }
            var clip = AudioClip.Create("Microphone", Math.Max(1, lengthSec) * frequency, 1, frequency, false);
            lock (gate) recs[key] = new Rec { clip = clip, loop = loop };
            return clip;
        }
        public static void End(string deviceName) { lock (gate) recs.Remove(Key(deviceName)); }
        public static int GetPosition(string deviceName) { lock (gate) return recs.TryGetValue(Key(deviceName), out var r) ? r.position : 0; }
        internal static void Advance(float seconds)
        {
            lock (gate)
                foreach (var pair in recs.ToList())
                {
                    var r = pair.Value; r.owed += r.clip.frequency * seconds;
                    int n = (int)r.owed; r.owed -= n;
                    if (!r.loop) n = Math.Min(n, r.clip.samples - r.position);
                    if (n <= 0) continue;
                    var buf = new float[n];
                    Capture?.Invoke(pair.Key, buf, r.clip.frequency);
                    r.clip.SetData(buf, r.position);
                    r.position = (r.position + n) % r.clip.samples;
                    if (!r.loop && r.position == 0) recs.Remove(pair.Key);
                }
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
