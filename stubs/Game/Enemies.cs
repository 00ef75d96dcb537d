// Stand-in for the game's enemies (setups, director, parent spawn logic, the enemy and its health), written from the plug-in's calls.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;
using static System.Runtime.CompilerServices.MethodImplOptions;

/// <summary>An enemy group: the prefabs spawned together.</summary>
public class EnemySetup : ScriptableObject
{
    public List<GameObject> spawnObjects = new();
}

/// <summary>Which enemy groups a level gets, by difficulty tier.</summary>
public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new(), enemiesDifficulty2 = new(), enemiesDifficulty3 = new();
    public List<EnemySetup> enemyList = new();
    static EnemySetup[][] tiers;

    void Awake()
    {
        instance = this;
        tiers ??= new[]
        {
            new[] { Setup("Crawler", 0, 60, 8, 1.4f, 1), Setup("Swarm", 0, 30, 4, 1.8f, 3) },
            new[] { Setup("Lurker", 1, 120, 15, 1.2f, 1), Setup("Stalker", 1, 150, 20, 1.5f, 1) },
            new[] { Setup("Brute", 2, 300, 35, 1f, 1), Setup("Wraith", 2, 200, 45, 1.6f, 1) },
        };
        enemiesDifficulty1.AddRange(tiers[0]); enemiesDifficulty2.AddRange(tiers[1]); enemiesDifficulty3.AddRange(tiers[2]);
    }

    /// <summary>A group of <paramref name="count"/> copies of one enemy prefab (parent, and its enemy as an inactive child).</summary>
    static EnemySetup Setup(string name, int tier, int health, int damage, float speed, int count)
    {
        var root = WorldKit.Template("Enemies/", "Enemy - " + name);
        var parent = root.AddComponent<EnemyParent>();
        parent.difficulty = (EnemyParent.Difficulty)tier; parent.enemyName = name;
        var body = new GameObject("Enemy");
        body.transform.SetParent(root.transform, false);
        body.SetActive(false);
        var enemy = body.AddComponent<Enemy>(); enemy.damage = damage; enemy.speed = speed;
        body.AddComponent<EnemyHealth>().health = health;
        body.AddComponent<NavMeshAgent>();
        var setup = ScriptableObject.CreateInstance<EnemySetup>();
        setup.name = "Enemy Group - " + name + (count > 1 ? " x" + count : "");
        for (int i = 0; i < count; i++) setup.spawnObjects.Add(root);
        return setup;
    }

    /// <summary>Draws the level's groups: more of them, and harder ones, the further the run has gone.</summary>
    [MethodImpl(NoInlining)]
    public void AmountSetup(int level)
    {
        enemyList.Clear();
        int count = Mathf.Min(1 + level / 2, 8);
        for (int i = 0; i < count; i++)
        {
            float r = Random.value;
            enemyList.Add(GetEnemy(level >= 8 && r < .25f ? 3 : level >= 3 && r < .6f ? 2 : 1));
        }
    }

    [MethodImpl(NoInlining)]
    public EnemySetup GetEnemy(int tier)
    {
        var list = tier == 3 ? enemiesDifficulty3 : tier == 2 ? enemiesDifficulty2 : enemiesDifficulty1;
        return list[Random.Range(0, list.Count)];
    }
}

/// <summary>Spawns its enemy after a while, despawns it a little after it dies and spawns it again later; tells it when a
/// player is near.</summary>
public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }
    public Difficulty difficulty;
    public string enemyName;
    public bool Spawned;
    internal bool playerClose;
    public float closeRange = 8f;
    internal Enemy enemy;

    [MethodImpl(NoInlining)]
    public void Awake()
    {
        enemy = GetComponentInChildren<Enemy>(true);
        if (enemy != null) { enemy.parent = this; enemy.health = enemy.GetComponent<EnemyHealth>(); }
    }
    [MethodImpl(NoInlining)] void Start() { StartCoroutine(Logic()); StartCoroutine(PlayerCloseLogic()); }

    /// <summary>The spawn cycle. Its waits count frame time inside this routine, so no time passes while it is held.</summary>
    [MethodImpl(NoInlining)]
    IEnumerator Logic()
    {
        for (float wait = Random.Range(10f, 20f); (wait -= Time.deltaTime) > 0;) yield return null;
        while (enemy != null)
        {
            if (!Spawned) Spawn();
            while (Spawned && !enemy.health.dead) yield return null;
            for (float wait = 3; (wait -= Time.deltaTime) > 0;) yield return null;
            Despawn();
            for (float wait = Random.Range(40f, 80f); (wait -= Time.deltaTime) > 0;) yield return null;
        }
    }

    [MethodImpl(NoInlining)]
    IEnumerator PlayerCloseLogic()
    {
        while (true)
        {
            playerClose = Spawned && enemy != null && enemy.Target(closeRange) != null;
            yield return new WaitForSeconds(.5f);
        }
    }

    [MethodImpl(NoInlining)]
    public void Spawn()
    {
        Spawned = true;
        enemy.transform.localPosition = Vector3.zero;
        enemy.gameObject.SetActive(true);
        enemy.health.OnSpawn();
    }

    [MethodImpl(NoInlining)]
    public void Despawn()
    {
        Spawned = false; playerClose = false;
        enemy.gameObject.SetActive(false);
    }
}

/// <summary>The enemy itself: when a player is near it closes in and strikes every two seconds.</summary>
public class Enemy : MonoBehaviour
{
    internal bool MasterClient = true;
    public int damage = 10;
    public float speed = 1.2f, attackRange = 1.5f;
    internal EnemyParent parent;
    internal EnemyHealth health;
    float attackTimer;

    [MethodImpl(NoInlining)] void Awake() => MasterClient = SemiFunc.IsMasterClientOrSingleplayer();

    internal PlayerAvatar Target(float range) => FindObjectsOfType<PlayerAvatar>()
        .Where(p => !p.deadSet && WorldKit.Distance(p, this) <= range).OrderBy(p => WorldKit.Distance(p, this)).FirstOrDefault();

    [MethodImpl(NoInlining)]
    void Update()
    {
        if (!MasterClient || health == null || health.dead || parent == null || !parent.playerClose) return;
        var agent = GetComponent<NavMeshAgent>();
        if (agent != null && agent.enabled && agent.isOnNavMesh && agent.isStopped) return;
        var target = Target(parent.closeRange);
        if (target == null) return;
        var to = target.transform.position - transform.position;
        to.y = 0;
        float distance = to.magnitude;
        if (distance > attackRange) transform.position += to / distance * Mathf.Min(distance - attackRange * .5f, speed * Time.deltaTime);
        else if ((attackTimer -= Time.deltaTime) <= 0)
        {
            attackTimer = 2f;
            target.playerHealth.Hurt(damage, true, Object.FindObjectsOfType<EnemyParent>().ToList().IndexOf(parent));
        }
    }
}

/// <summary>The enemy's health; it dies at zero.</summary>
public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    internal int healthCurrent = 100;
    internal bool dead;
    [MethodImpl(NoInlining)] public void OnSpawn() { dead = false; healthCurrent = health; }
    public void Hurt(int damage)
    {
        if (dead || damage <= 0) return;
        healthCurrent -= damage;
        if (healthCurrent <= 0) Death();
    }
    void Death() { dead = true; DeathImpulseRPC(); }
    /// <summary>The dying enemy is thrown back and lies still.</summary>
    [MethodImpl(NoInlining)]
    public void DeathImpulseRPC()
    {
        dead = true; healthCurrent = 0;
        var away = FindObjectsOfType<PlayerAvatar>().OrderBy(p => WorldKit.Distance(p, this)).FirstOrDefault();
        if (away != null) { var d = transform.position - away.transform.position; d.y = 0; if (d.magnitude > 0) transform.position += d.normalized * 2; }
    }
}
