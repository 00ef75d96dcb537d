// Stand-in for the game's grabbable world objects (valuables, cosmetic boxes, impacts and breaking), written from the plug-in's calls.
using System.Runtime.CompilerServices;
using UnityEngine;
using static System.Runtime.CompilerServices.MethodImplOptions;

/// <summary>Anything a player can pick up and carry.</summary>
public class PhysGrabObject : MonoBehaviour
{
    public bool grabbed, dead;
    public Rigidbody rb;
    float overrideIndestructibleTimer;
    public bool Indestructible => overrideIndestructibleTimer > 0;
    [MethodImpl(NoInlining)] void Awake() => rb = GetComponent<Rigidbody>();
    void Update() { if (overrideIndestructibleTimer > 0) overrideIndestructibleTimer -= Time.deltaTime; }
    /// <summary>Cannot break for the given seconds from now.</summary>
    public void OverrideIndestructible(float time) => overrideIndestructibleTimer = time;
    /// <summary>Removes the object from the world (extracted, absorbed or broken).</summary>
    [MethodImpl(NoInlining)]
    public void DestroyPhysGrabObject()
    {
        if (dead) return;
        dead = true;
        if (grabbed) foreach (var g in FindObjectsOfType<PhysGrabber>()) g.Forget(this);
        grabbed = false;
        Destroy(gameObject);
    }
}

/// <summary>Takes impacts: valuables lose value, cosmetic boxes health, valuable boxes content; too much and they break apart.</summary>
public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    float indestructibleSpawnTimer = 5f, impulseTimerDeactivateImpacts = 1f;
    PhysGrabObject Body => GetComponent<PhysGrabObject>();
    public bool Protected => indestructibleSpawnTimer > 0 || impulseTimerDeactivateImpacts > 0 || Body != null && Body.Indestructible;
    [MethodImpl(NoInlining)]
    void Update()
    {
        IndestructibleSpawnTimer();
        if (impulseTimerDeactivateImpacts > 0) impulseTimerDeactivateImpacts -= Time.deltaTime;
    }
    /// <summary>Counts down the protection a freshly spawned object has.</summary>
    [MethodImpl(NoInlining)]
    public void IndestructibleSpawnTimer() { if (indestructibleSpawnTimer > 0) indestructibleSpawnTimer = Mathf.Max(0, indestructibleSpawnTimer - Time.deltaTime); }
    /// <summary>A knock of the given strength (0..1); ignored while protected.</summary>
    public void Impact(float strength)
    {
        if (Protected || strength <= 0) return;
        impulseTimerDeactivateImpacts = .5f;
        Break(strength);
    }
    /// <summary>Breaks off a part proportional to the strength; a wreck (or a full-strength hit) is destroyed.</summary>
    [MethodImpl(NoInlining)]
    public void Break(float strength)
    {
        var v = GetComponent<ValuableObject>();
        var n = GetComponent<NotValuableObject>();
        var box = GetComponent<ItemValuableBox>();
        float lost = v != null ? v.dollarValueOriginal * strength * .5f : n != null ? n.healthMax * strength * .5f : box != null ? box.CurrentValue * strength * .5f : 0;
        BreakRPC(lost);
        if (strength >= 1 || v != null && v.dollarValueCurrent < v.dollarValueOriginal * .15f || n != null && n.hasHealth && n.healthCurrent <= 0) DestroyObject();
    }
    [MethodImpl(NoInlining)]
    public void BreakRPC(float valueLost)
    {
        var v = GetComponent<ValuableObject>();
        if (v != null) v.dollarValueCurrent = Mathf.Max(0, Mathf.Round(v.dollarValueCurrent - valueLost));
        var n = GetComponent<NotValuableObject>();
        if (n != null && n.hasHealth) n.healthCurrent = Mathf.Max(0, n.healthCurrent - Mathf.CeilToInt(valueLost));
        var box = GetComponent<ItemValuableBox>();
        if (box != null) box.UpdateValueRPC(box.CurrentValue - valueLost);
    }
    [MethodImpl(NoInlining)] public void DestroyObject() => DestroyObjectRPC();
    [MethodImpl(NoInlining)]
    public void DestroyObjectRPC()
    {
        var box = GetComponent<ItemValuableBox>();
        if (box != null) box.ExplodeValuableBox(); else Body?.DestroyPhysGrabObject();
    }
}

/// <summary>A valuable: its worth in dollars, set once when the level is made.</summary>
public class ValuableObject : MonoBehaviour
{
    internal float dollarValueOriginal, dollarValueCurrent;
    internal bool dollarValueSet;
    public float valueMin = 100, valueMax = 500;
    public PhysGrabObject physGrabObject;
    [MethodImpl(NoInlining)] void Awake() => physGrabObject = GetComponent<PhysGrabObject>();
    [MethodImpl(NoInlining)] void Start() => DollarValueSetLogic();
    /// <summary>The host draws the worth within the valuable's range; in a room every member draws the same from the shared seed (valuables carry no views).</summary>
    [MethodImpl(NoInlining)]
    public void DollarValueSetLogic()
    {
        if (dollarValueSet) return;
        DollarValueSet(Mathf.Round(Random.Range(valueMin, valueMax)));
    }
    public void DollarValueSet(float value) { dollarValueOriginal = dollarValueCurrent = value; dollarValueSet = true; }
}

/// <summary>A drink: carrying it spills a little every few seconds.</summary>
public class ValuableCocktail : MonoBehaviour
{
    float carried;
    [MethodImpl(NoInlining)] void Update() => Jostle.Step(this, ref carried, 6f, .1f);
}

/// <summary>A loaded tray: carrying it rattles something loose now and then.</summary>
public class ValuableTray : MonoBehaviour
{
    float carried;
    [MethodImpl(NoInlining)] void Update() => Jostle.Step(this, ref carried, 8f, .06f);
}

static class Jostle
{
    internal static void Step(Component c, ref float carried, float every, float strength)
    {
        var body = c.GetComponent<PhysGrabObject>();
        if (body == null || !body.grabbed) { carried = 0; return; }
        if ((carried += Time.deltaTime) < every) return;
        carried = 0;
        c.GetComponent<PhysGrabObjectImpactDetector>()?.Impact(strength);
    }
}

/// <summary>A grabbable that is not a valuable; it may have health (cosmetic boxes do).</summary>
public class NotValuableObject : MonoBehaviour
{
    public bool hasHealth = true;
    public int healthMax = 100;
    public int healthCurrent = 100;
}

/// <summary>A box holding a cosmetic of some rarity; extracting it adds the rarity to the round's list.</summary>
public class CosmeticWorldObject : MonoBehaviour
{
    public SemiFunc.Rarity rarity;
    [MethodImpl(NoInlining)]
    public void ExtractRPC()
    {
        if (RoundDirector.instance != null) RoundDirector.instance.CosmeticExtracted(rarity);
        GetComponent<PhysGrabObject>()?.DestroyPhysGrabObject();
    }
}
