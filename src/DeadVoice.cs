/*
 * While the local player is dead in a running multiplayer race, sends that player's voice over
 * Steam P2P to the participants that Spectators.CanTalk allows, and plays back voice packets
 * received from them. Samples come from the game's recorder through Input, or from a Unity
 * Microphone fallback when there is no recorder voice. Feed mixes them down, resamples them to 8
 * kHz and encodes them as mu-law frames. Tick runs each frame: it rebuilds a policy string and
 * clears audio on any change, sends up to 8 queued frames, and reads up to 256 packets into
 * per-sender Playback sources. Input and Feed share outgoing, frame and resample with Tick under
 * captureLock. GateNative mutes the game's own voice while dead and remembers each earlier mute
 * state for RestoreMute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Photon.Voice;
using Photon.Voice.Unity;
using ZALDEDEX.ScoreRace.Core;
using Steamworks;
using TMPro;
using UnityEngine;

namespace ZALDEDEX.ScoreRace;

internal sealed class DeadVoice : IDisposable
{
    /// <summary>
    /// Samples = 8000 / 50 = 160, which is 20 ms of audio per frame. A packet is 4 + 16 + 4 + 1
    /// header bytes plus 160 samples, 185 bytes in total, which is the size checked on receive.
    /// </summary>
    private const int Channel = 95, Rate = 8000, Samples = Rate / 50;
    private const int Magic = 1397899576;
    private readonly Plugin plugin;
    private volatile object sourceVoice;
    private volatile bool blockNative, capture;
    private readonly object captureLock = new();
    private readonly Queue<byte[]> outgoing = new();
    private readonly List<byte> frame = new(Samples);
    private readonly Dictionary<string, Playback> speakers = new();
    /// <summary>
    /// Each source muted by GateNative, mapped to the mute state it had before it was first muted.
    /// </summary>
    private readonly Dictionary<AudioSource, bool> muted = new();
    private volatile int sourceRate = 24000, sourceChannels = 1;
    private volatile float gain = 1;
    private double resample;
    /// <summary>
    /// Frame counter for the current round. It is reset when the round changes, and receivers drop
    /// any frame that does not increase it.
    /// </summary>
    private int sequence;
    private DeadVoiceChannel selectedChannel = DeadVoiceChannel.Global;
    /// <summary>
    /// Plan id for which selectedChannel was chosen. The selection counts only while this matches
    /// the current plan.
    /// </summary>
    private string channelRound = "";
    private string round = "", policy = "", micDevice = "";
    /// <summary>
    /// Incremented by ClearAudio under captureLock. A feed that read an older value drops its
    /// samples, so audio captured before a clear is never queued.
    /// </summary>
    private volatile int captureEpoch;
    private volatile int captureChannel;
    private AudioClip? mic;
    private int micPosition;
    /// <summary>
    /// The 16 bytes of the plan id parsed as a Guid, or empty unless the id has 32 characters. Feed
    /// emits nothing while this is empty.
    /// </summary>
    private byte[] roundBytes = Array.Empty<byte>();
    public DeadVoice(Plugin plugin) { this.plugin = plugin; }
    /// <summary>
    /// Observers pass -1 as their team number, and players without a team pass 0. The stored
    /// selection is used only if it was made for the current plan; otherwise Global is passed, and
    /// VoiceAudience.Effective gives the result.
    /// </summary>
    public DeadVoiceChannel EffectiveChannel => VoiceAudience.Effective(plugin.Race.Observing ? -1 : plugin.Race.Plan?.Team(plugin.Race.Net.Self)?.Number ?? 0, plugin.Race.LocalEliminated, channelRound == plugin.Race.Plan?.Id ? selectedChannel : DeadVoiceChannel.Global);
    private bool CanSwitch => plugin.Game.Active && plugin.Race.Multiplayer && plugin.Race.Plan != null && !plugin.Race.Observing && plugin.Race.Plan.Team(plugin.Race.Net.Self) != null && plugin.Race.LocalDead && plugin.Race.LocalEliminated && plugin.Race.State >= Phase.Running && plugin.Race.State <= Phase.Finished;
    /// <summary>
    /// capture is turned off first. Then, under the lock, the epoch is bumped and any partial or
    /// queued frames are discarded, and all playback speakers are disposed.
    /// </summary>
    private void ClearAudio()
    {
        capture = false;
        lock (captureLock)
        {
            captureEpoch++;
            outgoing.Clear();
            frame.Clear();
            resample = 0;
        }
        foreach (var speaker in speakers.Values) speaker.Dispose();
        speakers.Clear();
    }
    private void SwitchChannel()
    {
        if (!CanSwitch) return;
        ClearAudio();
        // Toggles relative to the effective channel, not the stored one, so the button always
        // flips what the player currently hears.
        selectedChannel = EffectiveChannel == DeadVoiceChannel.Global ? DeadVoiceChannel.Team : DeadVoiceChannel.Global;
        channelRound = plugin.Race.Plan!.Id;
        // An empty policy makes the next Tick see a change and clear audio again.
        policy = "";
    }
    private RectTransform? channelRoot;
    private SimpleButton? channelButton;
    public void Render()
    {
        if (!CanSwitch || ResultButtons.NativeMenuOpen || LoadingUI.instance != null && LoadingUI.instance.gameObject.activeInHierarchy)
        {
            if (channelRoot != null) channelRoot.gameObject.SetActive(false);
            return;
        }
        if (channelRoot == null)
        {
            // The button is styled from BigMessageUI's text. Until that text exists, nothing is
            // built, and the next call tries again.
            var reference = BigMessageUI.instance?.GetComponent<TextMeshProUGUI>();
            if (reference == null) return;
            channelRoot = new GameObject("ScoreRace Voice Channel", typeof(RectTransform), typeof(Canvas)).GetComponent<RectTransform>();
            UnityEngine.Object.DontDestroyOnLoad(channelRoot.gameObject);
            var canvas = channelRoot.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 29000;
            channelButton = new SimpleButton(channelRoot, reference, "");
        }
        channelRoot.gameObject.SetActive(true);
        // Scales from a 1280x720 layout using the smaller ratio, so the button stays on screen;
        // for example, 1920x1080 gives 1.5.
        float scale = Mathf.Min(Screen.width / 1280f, Screen.height / 720f);
        channelButton!.Place(423, 343, 400, 30, 22, scale);
        channelButton.Label.text = "VOICE: " + (EffectiveChannel == DeadVoiceChannel.Team ? "TEAM" : "GLOBAL") + " [F2]";
        if (channelButton.Draw(false)) SwitchChannel();
    }
    public void Tick()
    {
        string currentRound = plugin.Race.Plan?.Id ?? "";
        // A new plan resets the choice to Global.
        if (channelRound != currentRound)
        {
            channelRound = currentRound;
            selectedChannel = DeadVoiceChannel.Global;
        }
        if (CanSwitch && Application.isFocused && !ResultButtons.NativeMenuOpen && UnityEngine.Input.GetKeyDown(KeyCode.F2)) SwitchChannel();
        bool playing = plugin.Game.Active && plugin.Race.Multiplayer && plugin.Race.Plan != null && plugin.Race.State >= Phase.Running && plugin.Race.State <= Phase.Finished;
        bool dead = playing && plugin.Race.LocalDead;
        // Input swallows the game's own voice samples only while this is set.
        blockNative = dead;
        var voiceChat = PlayerVoiceChat.instance;
        var recorder = voiceChat != null ? Access.Read<Recorder>(voiceChat, "recorder") : null;
        sourceVoice = recorder != null ? Access.Read<LocalVoice>(recorder, "voice") : null;
        if (recorder != null)
        {
            var inputSource = Access.Read<IAudioDesc>(recorder, "inputSource");
            if (inputSource != null) { sourceRate = inputSource.SamplingRate; sourceChannels = Math.Max(1, inputSource.Channels); }
        }
        gain = voiceChat != null ? Mathf.Clamp(Access.Read<float>(voiceChat, "microphoneVolumeMultiplier"), 0, 4) : 1;
        string[] receivers = playing ? plugin.Race.Participants.Where(id => id != plugin.Race.Net.Self && plugin.Spectators.CanTalk(id)).ToArray() : Array.Empty<string>();
        string desiredRound = playing ? plugin.Race.Plan!.Id : "";
        // Any change in round, death, elimination, channel or receiver list clears queued and
        // playing audio, so frames meant for the old audience are never sent or played.
        string nextPolicy = desiredRound + ":" + dead + ":" + plugin.Race.LocalEliminated + ":" + EffectiveChannel + ":" + string.Join("|", receivers);
        if (policy != nextPolicy) { ClearAudio(); policy = nextPolicy; }
        if (round != desiredRound)
        {
            round = desiredRound;
            roundBytes = round.Length == 32 ? new Guid(round).ToByteArray() : Array.Empty<byte>();
            sequence = 0;
        }
        captureChannel = (byte)EffectiveChannel;
        bool recorderEnabled = voiceChat == null || Access.Read<bool>(voiceChat, "microphoneEnabled");
        // Capture needs the local player dead, at least one receiver, the microphone enabled and
        // not muted, and the talk key held when push-to-talk is on.
        capture = dead && receivers.Length > 0 && recorderEnabled && DataDirector.instance != null && !Access.Read<bool>(DataDirector.instance, "toggleMute") && (AudioManager.instance == null || !Access.Read<bool>(AudioManager.instance, "pushToTalk") || SemiFunc.InputHold(InputKey.Talk));
        if (dead && sourceVoice == null) FallbackMicrophone(); else StopMicrophone();
        if (playing) foreach (var voice in UnityEngine.Object.FindObjectsOfType<PlayerVoiceChat>()) GateNative(voice);
        else RestoreMute();
        if (!SteamClient.IsValid) return;
        // At most 8 frames, 160 ms of audio, are sent per call. Feed already caps the queue at 10.
        for (int i = 0; i < 8; i++)
        {
            byte[]? chunk;
            lock (captureLock) chunk = outgoing.Count > 0 ? outgoing.Dequeue() : null;
            if (chunk == null) break;
            // Frames are sent only while capture is still on, and each receiver is checked against
            // CanTalk again at send time.
            if (capture) foreach (string id in receivers.Where(plugin.Spectators.CanTalk)) SteamNetworking.SendP2PPacket((SteamId)ulong.Parse(id), chunk, chunk.Length, Channel, P2PSend.Unreliable);
        }
        for (int packetIndex = 0; packetIndex < 256 && SteamNetworking.IsP2PPacketAvailable(Channel); packetIndex++)
        {
            var packet = SteamNetworking.ReadP2PPacket(Channel);
            if (packet == null) break;
            string id = packet.Value.SteamId.ToString();
            byte[] data = packet.Value.Data;
            // Packets are dropped unless we are dead, the sender may talk, and the size is exactly
            // 185 bytes.
            if (!dead || !plugin.Spectators.CanTalk(id) || data.Length != 25 + Samples) continue;
            using var reader = new BinaryReader(new MemoryStream(data));
            if (reader.ReadInt32() != Magic) continue;
            var packetRound = new Guid(reader.ReadBytes(16));
            if (packetRound.ToString("N") != round) continue;
            int packetSequence = reader.ReadInt32();
            var packetChannel = (DeadVoiceChannel)reader.ReadByte();
            // The channel must match both our effective channel and the channel the sender's
            // presence advertises.
            if (packetSequence < 0 || packetChannel != EffectiveChannel || packetChannel != plugin.Spectators.Presence(id)?.VoiceChannel) continue;
            if (!speakers.TryGetValue(id, out var speaker)) speakers[id] = speaker = new Playback(id);
            // Sequence starts at -1, so frame 0 is accepted; repeated or older frames are skipped.
            if (packetSequence <= speaker.Sequence) continue;
            speaker.Sequence = packetSequence;
            speaker.LastPacketAt = Transport.Now;
            speaker.Add(data);
            if (voiceChat != null) speaker.Source.outputAudioMixerGroup = voiceChat.mixerMicrophoneSpectate;
        }
        // Speakers are dropped once we are alive again, once they may no longer talk, or after
        // more than 3 seconds without a packet.
        foreach (string id in speakers.Keys.Where(id => !dead || !plugin.Spectators.CanTalk(id) || Transport.Now - speakers[id].LastPacketAt > 3).ToArray())
        {
            speakers[id].Dispose();
            speakers.Remove(id);
        }
    }
    /// <summary>
    /// Returning true lets the game's voice path proceed. False swallows the samples, which reach
    /// Feed only while capture is on. The epoch is read before taking the lock, so a ClearAudio
    /// between the two makes this feed drop its samples.
    /// </summary>
    public bool Input(object voice, float[] samples)
    {
        if (voice != sourceVoice || !blockNative) return true;
        int epoch = captureEpoch;
        if (capture) lock (captureLock) { if (epoch == captureEpoch) Feed(samples, sourceRate, sourceChannels); }
        return false;
    }
    public bool Input(object voice, short[] samples)
    {
        if (voice != sourceVoice || !blockNative) return true;
        if (capture)
        {
            int epoch = captureEpoch;
            var converted = new float[samples.Length];
            // Converts 16-bit samples to the -1..1 float range by dividing by 32768.
            for (int i = 0; i < samples.Length; i++) converted[i] = samples[i] / 32768f;
            lock (captureLock) { if (epoch == captureEpoch) Feed(converted, sourceRate, sourceChannels); }
        }
        return false;
    }
    /// <summary>
    /// Must be called with captureLock held. The accumulator adds 8000 for each input frame and
    /// emits one output sample each time it reaches the source rate. At 24000 Hz, one of every
    /// three input frames is kept, averaged across its channels and scaled by gain.
    /// </summary>
    private void Feed(float[] samples, int rate, int channels)
    {
        if (!capture || roundBytes.Length != 16 || rate < Rate || rate > 192000 || channels < 1 || channels > 8) return;
        for (int i = 0; i + channels <= samples.Length; i += channels)
        {
            resample += Rate;
            if (resample < rate) continue;
            resample -= rate;
            float mixed = 0;
            for (int c = 0; c < channels; c++) mixed += samples[i + c];
            frame.Add(MediaPackets.MuLaw(mixed / channels * gain));
            if (frame.Count != Samples) continue;
            // Header layout is magic, round Guid, sequence, channel, followed by 160 mu-law bytes.
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            writer.Write(Magic);
            writer.Write(roundBytes);
            writer.Write(sequence++);
            writer.Write((byte)captureChannel);
            writer.Write(frame.ToArray());
            frame.Clear();
            // Keeps only the newest 10 frames, dropping the oldest first.
            if (outgoing.Count >= 10) outgoing.Dequeue();
            outgoing.Enqueue(stream.ToArray());
        }
    }
    /// <summary>
    /// Reads a looping one-second Unity microphone clip at 8 kHz as a ring buffer, passing whole
    /// 160-sample frames to Feed.
    /// </summary>
    private void FallbackMicrophone()
    {
        string device = SessionManager.instance != null ? Access.Read<string>(SessionManager.instance, "micDeviceCurrent") : "";
        if (!capture) { StopMicrophone(); return; }
        if (mic == null || device != micDevice)
        {
            StopMicrophone();
            if (string.IsNullOrEmpty(device) || !Microphone.devices.Contains(device)) return;
            micDevice = device;
            mic = Microphone.Start(string.IsNullOrEmpty(device) ? null : device, true, 1, Rate);
            micPosition = 0;
            return;
        }
        int position = Microphone.GetPosition(string.IsNullOrEmpty(micDevice) ? null : micDevice);
        if (position < 0) return;
        // Counts new samples across the wrap of the ring. For example, with 8000 samples,
        // micPosition 7900 and position 100 gives (100 - 7900 + 8000) % 8000 = 200, enough for one
        // frame.
        int available = (position - micPosition + mic.samples) % mic.samples;
        while (available >= Samples)
        {
            var buffer = new float[Samples * mic.channels];
            mic.GetData(buffer, micPosition);
            micPosition = (micPosition + Samples) % mic.samples;
            available -= Samples;
            lock (captureLock) Feed(buffer, mic.frequency, mic.channels);
        }
    }
    private void StopMicrophone()
    {
        if (mic != null)
        {
            Microphone.End(string.IsNullOrEmpty(micDevice) ? null : micDevice);
            UnityEngine.Object.Destroy(mic);
            mic = null;
            micPosition = 0;
        }
    }
    /// <summary>
    /// While the local player is dead, that player's own recorder transmission is disabled. The
    /// voice and text-to-speech outputs are silenced if we or that avatar are dead, and restored to
    /// their remembered state once neither is.
    /// </summary>
    public void GateNative(PlayerVoiceChat voice)
    {
        if (!plugin.Game.Active || !plugin.Race.Multiplayer) return;
        var avatar = Access.Read<PlayerAvatar>(voice, "playerAvatar");
        if (avatar == null) return;
        bool ownDead = plugin.Race.LocalDead;
        bool deadAvatar = Access.Read<bool>(avatar, "deadSet");
        if (avatar == PlayerAvatar.instance && ownDead)
        {
            var recorder = Access.Read<Recorder>(voice, "recorder");
            if (recorder != null) recorder.TransmitEnabled = false;
            Access.Set(voice, "isTalking", false);
        }
        bool silence = ownDead || deadAvatar;
        foreach (var source in new[] { Access.Read<AudioSource>(voice, "audioSource"), voice.ttsAudioSource })
        {
            if (source == null) continue;
            if (silence)
            {
                // Only the first state seen is kept, so later ticks cannot overwrite the original
                // with true.
                if (!muted.ContainsKey(source)) muted[source] = source.mute;
                source.mute = true;
            }
            else if (muted.TryGetValue(source, out bool originalMute))
            {
                source.mute = originalMute;
                muted.Remove(source);
            }
        }
    }
    private void RestoreMute()
    {
        // Sources that Unity has destroyed compare equal to null and are skipped.
        foreach (var pair in muted) if (pair.Key != null) pair.Key.mute = pair.Value;
        muted.Clear();
    }
    public void Dispose()
    {
        if (channelRoot != null) UnityEngine.Object.Destroy(channelRoot.gameObject);
        channelRoot = null;
        capture = blockNative = false;
        sourceVoice = null;
        StopMicrophone();
        RestoreMute();
        foreach (var speaker in speakers.Values) speaker.Dispose();
        speakers.Clear();
        lock (captureLock) { frame.Clear(); outgoing.Clear(); }
    }
    /// <summary>
    /// Streams one sender's voice through a looping mono 8 kHz clip. Unity's read callback pulls
    /// decoded samples from a queue shared with Add under gate.
    /// </summary>
    private sealed class Playback : IDisposable
    {
        public readonly AudioSource Source;
        private readonly AudioClip clip;
        private readonly Queue<float> queue = new();
        private readonly object gate = new();
        public int Sequence = -1;
        public double LastPacketAt;
        public Playback(string id)
        {
            var holder = new GameObject("ScoreRace Dead Voice " + id);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            Source = holder.AddComponent<AudioSource>();
            Source.spatialBlend = 0;
            Source.loop = true;
            Source.volume = 0.5f;
            clip = AudioClip.Create("ScoreRace dead voice", Rate, 1, Rate, true, Read);
            Source.clip = clip;
            Source.Play();
        }
        private void Read(float[] data)
        {
            // Fills with silence when the queue runs dry.
            lock (gate) for (int i = 0; i < data.Length; i++) data[i] = queue.Count > 0 ? queue.Dequeue() : 0;
        }
        public void Add(byte[] data)
        {
            lock (gate)
            {
                // A backlog of more than 1600 samples (200 ms) is dropped, so the delay cannot
                // build up.
                if (queue.Count > Rate / 5) queue.Clear();
                // Skips the 25-byte header and decodes each mu-law byte.
                for (int i = 25; i < data.Length; i++) queue.Enqueue(MediaPackets.MuLaw(data[i]));
            }
        }
        public void Dispose()
        {
            Source.Stop();
            UnityEngine.Object.Destroy(Source.gameObject);
            UnityEngine.Object.Destroy(clip);
            lock (gate) queue.Clear();
        }
    }
}
