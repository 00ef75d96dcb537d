// Stand-in for the game's player (avatar, health, controller, tumble, hands, death head, voice chat), written from the plug-in's calls.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Voice.Unity;
using UnityEngine;
using UnityEngine.Audio;
using static System.Runtime.CompilerServices.MethodImplOptions;

/// <summary>A player in the level: identity, upgrades from the run's statistics, death and revival.</summary>
public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;
    public string steamID = "", playerName = "";
    public bool isLocal;
    internal bool deadSet;
    internal PlayerDeathHead playerDeathHead;
    internal PlayerTumble tumble;
    internal float upgradeCrouchRest, upgradeTumbleWings, upgradeTumbleClimb;
    Vector3 spawnPosition;

    public const string PrefabPath = "Player/Player Avatar";
    static GameObject prefab;
    /// <summary>The player prefab: avatar, health, controller, tumble, hands, a network view, and a voice child.</summary>
    public static GameObject Prefab
    {
        get
        {
            if (prefab != null) return prefab;
            prefab = WorldKit.Template("Player/", "Player Avatar");
            prefab.AddComponent<PhotonView>();
            foreach (var t in new[] { typeof(PlayerAvatar), typeof(PlayerHealth), typeof(PlayerController), typeof(PlayerTumble), typeof(PhysGrabber) }) prefab.AddComponent(t);
            var voice = new GameObject("Player Voice", typeof(AudioSource));
            voice.transform.SetParent(prefab.transform, false);
            voice.AddComponent<PlayerVoiceChat>();
            return prefab;
        }
    }
    /// <summary>Another player's avatar learns whose it is from its owner.</summary>
    void Start() { if (isLocal) View?.RPC(nameof(PlayerIdentityRPC), RpcTarget.OthersBuffered, steamID); }
    [PunRPC] void PlayerIdentityRPC(string id) { if (!isLocal) PlayerSetup(id, false); }

    /// <summary>Takes the player's identity and applies their upgrades and health from StatsManager.</summary>
    public void PlayerSetup(string id, bool local)
    {
        steamID = id ?? ""; isLocal = local; spawnPosition = transform.position;
        if (local) instance = this;
        playerHealth = GetComponent<PlayerHealth>(); physGrabber = GetComponent<PhysGrabber>(); tumble = GetComponent<PlayerTumble>();
        var stats = StatsManager.instance;
        int Up(Dictionary<string, int> d) => stats == null ? 0 : WorldKit.Get(d, steamID);
        playerName = stats != null && stats.playerNames.TryGetValue(steamID, out var n) ? n : "Player";
        upgradeCrouchRest = Up(stats?.playerUpgradeCrouchRest); upgradeTumbleWings = Up(stats?.playerUpgradeTumbleWings);
        upgradeTumbleClimb = Up(stats?.playerUpgradeTumbleClimb);
        if (tumble != null) tumble.tumbleLaunch = Up(stats?.playerUpgradeLaunch);
        int max = 100 + 20 * Up(stats?.playerUpgradeHealth);
        playerHealth.Setup(max, stats != null && stats.playerHealth.TryGetValue(steamID, out var h) ? h : max);
        var controller = GetComponent<PlayerController>();
        if (controller != null && local)
        {
            PlayerController.instance = controller;
            controller.JumpExtra = Up(stats?.playerUpgradeExtraJump); controller.SprintSpeedUpgrades = Up(stats?.playerUpgradeSpeed);
            controller.EnergyStart = controller.EnergyCurrent = 40 + 10 * Up(stats?.playerUpgradeStamina);
        }
    }

    /// <summary>The avatar's network view when it is a networked object in a room (else actions run locally).</summary>
    PhotonView View { get { var v = PhotonNetwork.InRoom ? GetComponent<PhotonView>() : null; return v != null && v.ViewID != 0 ? v : null; } }

    /// <summary>Dies: to every player in a room, locally otherwise.</summary>
    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet) return;
        var view = View;
        if (view != null) view.RPC(nameof(PlayerDeathRPC), RpcTarget.All, enemyIndex); else PlayerDeathRPC(enemyIndex);
    }
    /// <summary>The player is dead: the hands let go (what they held takes a knock) and a death head stays behind.</summary>
    [PunRPC, MethodImpl(NoInlining)]
    public void PlayerDeathRPC(int enemyIndex)
    {
        if (deadSet) return;
        deadSet = true;
        if (playerHealth != null) playerHealth.health = 0;
        if (physGrabber != null) physGrabber.ReleaseAll(.3f);
        var head = new GameObject("Death Head " + playerName);
        head.transform.position = transform.position;
        playerDeathHead = head.AddComponent<PlayerDeathHead>();
        playerDeathHead.playerAvatar = this;
    }
    /// <summary>Revives a dead player (at the truck, or where its head lies).</summary>
    [MethodImpl(NoInlining)]
    public void Revive(bool _revivedByTruck)
    {
        if (!deadSet) return;
        var view = View;
        if (view != null) view.RPC(nameof(ReviveRPC), RpcTarget.All, _revivedByTruck); else ReviveRPC(_revivedByTruck, default);
    }
    [PunRPC, MethodImpl(NoInlining)]
    public void ReviveRPC(bool _revivedByTruck, PhotonMessageInfo _info = default)
    {
        if (!deadSet) return;
        deadSet = false;
        transform.position = _revivedByTruck || playerDeathHead == null ? spawnPosition : playerDeathHead.transform.position;
        if (playerDeathHead != null) Destroy(playerDeathHead.gameObject);
        playerDeathHead = null;
        playerHealth.Revived();
    }
}

/// <summary>What remains of a dead player until revived.</summary>
public class PlayerDeathHead : MonoBehaviour { public PlayerAvatar playerAvatar; }

/// <summary>The player's health: hurt, heal, death.</summary>
public class PlayerHealth : MonoBehaviour
{
    internal int health = 100, maxHealth = 100;
    PlayerAvatar avatar;
    PlayerAvatar Avatar => avatar != null ? avatar : avatar = GetComponent<PlayerAvatar>();
    public void Setup(int max, int current) { maxHealth = Mathf.Max(1, max); health = Mathf.Clamp(current, 1, maxHealth); }
    /// <summary>Loses health; at zero the player dies. Saving grace leaves one point to a player above five.</summary>
    [MethodImpl(NoInlining)]
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1)
    {
        if (damage <= 0 || Avatar.deadSet) return;
        if (savingGrace && health > 5 && damage >= health) damage = health - 1;
        health = Mathf.Max(0, health - damage);
        if (health <= 0) Death();
    }
    [MethodImpl(NoInlining)]
    public void Death()
    {
        if (Avatar.deadSet) return;
        health = 0;
        Avatar.PlayerDeath(-1);
    }
    [MethodImpl(NoInlining)]
    public void Heal(int healAmount, bool effect = true)
    {
        if (healAmount <= 0 || Avatar.deadSet) return;
        health = Mathf.Min(maxHealth, health + healAmount);
    }
    /// <summary>Back from the dead with a fifth of the maximum.</summary>
    internal void Revived() => health = Mathf.Max(1, maxHealth / 5);
}

/// <summary>The local player's movement state: stamina and movement upgrades.</summary>
public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public int JumpExtra;
    public float SprintSpeedUpgrades, EnergyStart = 40, EnergyCurrent = 40;
    /// <summary>Stamina comes back over time (faster with crouch-rest upgrades).</summary>
    [MethodImpl(NoInlining)]
    void Update()
    {
        var me = PlayerAvatar.instance;
        if (EnergyCurrent < EnergyStart) EnergyCurrent = Mathf.Min(EnergyStart, EnergyCurrent + Time.deltaTime * (2 + (me != null ? me.upgradeCrouchRest : 0)));
    }
}

/// <summary>Tumbling (throwing oneself); its launch upgrade.</summary>
public class PlayerTumble : MonoBehaviour { public int tumbleLaunch; }

/// <summary>The player's hands: carries grabbed objects with the player and carries out the host's queued actions.</summary>
public class PhysGrabber : MonoBehaviour
{
    public enum Act { Grab, Extract, Store, Attack }
    public List<PhysGrabObject> grabbed = new();
    internal Queue<(Act act, int amount)> intents = new();
    PlayerAvatar avatar;
    void Awake() => intents = new();
    PlayerAvatar Avatar => avatar != null ? avatar : avatar = GetComponent<PlayerAvatar>();

    internal PhysGrabObject GrabTarget() => FindObjectsOfType<PhysGrabObject>()
        .Where(o => !o.dead && !o.grabbed && WorldKit.HaulValue(o, out int value) && (value > 0 || o.GetComponent<CosmeticWorldObject>() != null) &&
            !FindObjectsOfType<ExtractionPoint>().Any(p => p.InZone(o)))
        .OrderBy(o => WorldKit.Distance(o, this)).FirstOrDefault();
    internal ExtractionPoint ExtractTarget() => FindObjectsOfType<ExtractionPoint>()
        .Where(p => p.currentState == ExtractionPoint.State.Active && (grabbed.Count > 0 || p.haulList.Count > 0))
        .OrderBy(p => WorldKit.Distance(p, this)).FirstOrDefault();
    internal EnemyParent AttackTarget() => FindObjectsOfType<EnemyParent>()
        .Where(e => e.Spawned && e.enemy != null && !e.enemy.health.dead).OrderBy(e => WorldKit.Distance(e.enemy, this)).FirstOrDefault();

    [MethodImpl(NoInlining)]
    void Update()
    {
        grabbed.RemoveAll(o => o == null || o.dead);
        if (Avatar.deadSet) { intents.Clear(); return; }
        if (intents.Count > 0) Do(intents.Dequeue());
        for (int i = 0; i < grabbed.Count; i++) grabbed[i].transform.position = transform.position + new Vector3(0, 1 + .4f * i, .6f);
    }

    void Do((Act act, int amount) intent)
    {
        switch (intent.act)
        {
            case Act.Grab:
                var target = GrabTarget();
                if (target == null) return;
                transform.position = target.transform.position + new Vector3(0, -.5f, -1);
                target.grabbed = true; grabbed.Add(target);
                break;
            case Act.Extract:
                var point = ExtractTarget();
                if (point == null) return;
                transform.position = point.transform.position + new Vector3(0, 0, -point.radius * .5f);
                LayDown(point.transform.position, point.radius * .5f);
                point.ButtonPress();
                break;
            case Act.Store:
                var box = FindObjectOfType<ItemValuableBox>();
                if (box == null) return;
                transform.position = box.transform.position + new Vector3(0, 0, -1.5f);
                LayDown(box.transform.position, box.absorbRange * .5f, o => o.GetComponent<ValuableObject>() != null);
                break;
            case Act.Attack:
                var enemy = AttackTarget();
                if (enemy == null) return;
                transform.position = enemy.enemy.transform.position + new Vector3(0, 0, -1);
                enemy.enemy.health.Hurt(intent.amount);
                break;
        }
    }

    /// <summary>Puts carried objects down in a ring around a spot.</summary>
    void LayDown(Vector3 center, float ring, System.Func<PhysGrabObject, bool> which = null)
    {
        var down = grabbed.Where(o => which == null || which(o)).ToList();
        for (int i = 0; i < down.Count; i++)
        {
            float a = i * Mathf.PI * 2 / Mathf.Max(1, down.Count);
            down[i].transform.position = center + new Vector3(Mathf.Cos(a) * ring, .5f, Mathf.Sin(a) * ring);
            down[i].grabbed = false; grabbed.Remove(down[i]);
        }
    }

    /// <summary>Drops everything; each dropped object takes a knock of the given strength.</summary>
    public void ReleaseAll(float impact)
    {
        foreach (var o in grabbed.Where(o => o != null && !o.dead).ToList())
        {
            o.grabbed = false;
            o.transform.position = transform.position + new Vector3(0, .5f, 0);
            o.GetComponent<PhysGrabObjectImpactDetector>()?.Impact(impact);
        }
        grabbed.Clear();
    }
    internal void Forget(PhysGrabObject o) => grabbed.Remove(o);
}

/// <summary>A player's voice: the microphone recorder (local player) and the played-back voice, muted by settings.</summary>
public class PlayerVoiceChat : MonoBehaviour
{
    public static PlayerVoiceChat instance;
    internal Recorder recorder;
    internal PlayerAvatar playerAvatar;
    internal AudioSource audioSource;
    public AudioSource ttsAudioSource;
    public AudioMixerGroup mixerMicrophoneSpectate;
    internal bool microphoneEnabled = true, isTalking;
    internal float microphoneVolumeMultiplier = 1f;
    void Awake()
    {
        playerAvatar = GetComponentInParent<PlayerAvatar>();
        audioSource = GetComponent<AudioSource>();
        if (audioSource == null) audioSource = gameObject.AddComponent<AudioSource>();
        ttsAudioSource = gameObject.AddComponent<AudioSource>();
    }
    void Start()
    {
        if (playerAvatar == null || !playerAvatar.isLocal) return;
        instance = this;
        recorder = gameObject.AddComponent<Recorder>();
    }
    /// <summary>Follows the settings: the recorder runs while the microphone is on; talking is what goes out.</summary>
    [MethodImpl(NoInlining)]
    void Update()
    {
        if (recorder != null) recorder.RecordingEnabled = microphoneEnabled && PhotonNetwork.InRoom;
        isTalking = recorder != null && recorder.IsCurrentlyTransmitting;
    }
    /// <summary>Playback follows its player, silent while that player is dead.</summary>
    [MethodImpl(NoInlining)]
    public void LateUpdate()
    {
        if (playerAvatar == null) return;
        transform.position = playerAvatar.transform.position + Vector3.up * 1.6f;
        if (audioSource != null) audioSource.volume = playerAvatar.deadSet ? 0 : 1;
    }
}
