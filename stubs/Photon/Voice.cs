// Stand-in for the room service's voice chat (Photon.Voice, Photon.Voice.Unity, Photon.Voice.PUN): the recorder and its voice stream, written from the plug-in's calls.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Photon.Voice
{
    public interface IAudioDesc
    {
        int SamplingRate { get; }
        int Channels { get; }
    }

    /// <summary>An outgoing voice stream.</summary>
    public class LocalVoice
    {
        public bool TransmitEnabled { get; set; } = true;
        public int FramesSent { get; protected set; }
    }

    /// <summary>A voice stream fed in frames. Frames pushed while TransmitEnabled count as sent;
    /// they are not carried to other players yet (no speaker stand-in).</summary>
    public class LocalVoiceFramed<T> : LocalVoice
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PushData(T[] buf)
        {
            if (TransmitEnabled && buf != null && buf.Length > 0) FramesSent++;
        }
    }
}

namespace Photon.Voice.Unity
{
    /// <summary>Records the microphone in 20 ms frames and pushes them into its voice while
    /// RecordingEnabled; TransmitEnabled decides whether they leave this machine.</summary>
    public class Recorder : MonoBehaviour
    {
        sealed class Desc : IAudioDesc { public int SamplingRate { get; set; } public int Channels { get; set; } }
        LocalVoice voice;
        IAudioDesc inputSource;
        AudioClip clip;
        int read;
        bool transmit = true, sending;

        public bool RecordingEnabled { get; set; } = true;
        public bool TransmitEnabled { get => transmit; set { transmit = value; if (voice != null) voice.TransmitEnabled = value; } }
        /// <summary>True when the last update sent voice frames.</summary>
        public bool IsCurrentlyTransmitting => sending;

        void Update()
        {
            if (!RecordingEnabled) { StopRecording(); return; }
            if (clip == null)
            {
                clip = Microphone.Start(null, true, 1, 48000);
                if (clip == null) return;
                var desc = new Desc { SamplingRate = clip.frequency, Channels = Math.Max(1, clip.channels) };
                inputSource = desc;
                voice = new LocalVoiceFramed<float> { TransmitEnabled = transmit };
                read = 0;
            }
            int frame = clip.frequency / 50, position = Microphone.GetPosition(null), sent = voice.FramesSent;
            if (position < 0 || frame <= 0) return;
            for (int available = (position - read + clip.samples) % clip.samples; available >= frame; available -= frame)
            {
                var buf = new float[frame * clip.channels];
                clip.GetData(buf, read);
                read = (read + frame) % clip.samples;
                ((LocalVoiceFramed<float>)voice).PushData(buf);
            }
            sending = voice.FramesSent > sent;
        }

        void OnDisable() => StopRecording();

        void StopRecording()
        {
            if (clip != null) Microphone.End(null);
            clip = null; voice = null; inputSource = null; sending = false;
        }
    }
}

namespace Photon.Voice.PUN
{
    /// <summary>The room's voice client (present for the game's voice objects; it holds no state here).</summary>
    public class PunVoiceClient : MonoBehaviour { }
}
