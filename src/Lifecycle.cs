/*
 * Records what each valuable is worth and which box absorbed its value, reseeds Unity's random
 * numbers per call site during level generation, and builds a hashed manifest of the game, loader,
 * plugins, configs and files. DeliveryTracker is driven in pairs: BeforeAbsorb then AfterAbsorb
 * around an absorb, and BeforeUpdate then AfterUpdate around a box update, with each Before result
 * handed to its After call. Determinism only acts after Install has patched the game's methods.
 * EnvironmentScan reuses file hashes between Capture calls. Access caches reflected fields for the
 * other classes, and StatSnapshot puts an object's fields back to their captured values.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using HarmonyLib;
using UnityEngine;
using ZALDEDEX.ScoreRace.Core;

namespace ZALDEDEX.ScoreRace;

/// <summary>
/// Keeps prices and box credits in Ledger under object ids, and remembers which valuable each box
/// absorption entry came from until that entry leaves the box.
/// </summary>
internal sealed class DeliveryTracker
{
    public readonly DeliveryLedger Ledger = new();
    public int ExtractionDepth; public int TaxReturnDepth;
    /// <summary>
    /// Keys are the box's absorption entry objects, values are the ledger id of the valuable that
    /// started them; AfterUpdate drops an entry once it leaves the box's list.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<object, int> absorbedSources = new();
    public void Clear() { Ledger.Clear(); absorbedSources.Clear(); ExtractionDepth = TaxReturnDepth = 0; }
    /// <summary>
    /// Starts from an empty state, then registers each valuable with its original price cut to a
    /// whole number, e.g. 1234.9 becomes 1234.
    /// </summary>
    public void Capture(System.Collections.Generic.IEnumerable<ValuableObject> valuables)
    {
        Clear();
        foreach (var valuable in valuables)
            Ledger.Register(TeamRuntime.ObjectId(valuable), (long)Access.Read<float>(valuable, "dollarValueOriginal"));
    }
    /// <summary>
    /// Registers a valuable missed by Capture on first use, but throws while its price is unset, so
    /// an unready price is never written to the ledger.
    /// </summary>
    public int Source(ValuableObject valuable)
    {
        int id = TeamRuntime.ObjectId(valuable);
        if (!Ledger.Known(id))
        {
            if (!Access.Read<bool>(valuable, "dollarValueSet")) throw new InvalidOperationException("Delivered valuable price is not ready.");
            Ledger.Register(id, (long)Access.Read<float>(valuable, "dollarValueOriginal"));
        }
        return id;
    }
    /// <summary>
    /// Copies the live list so later Except calls compare a fixed snapshot with whatever the list
    /// holds after the game changes it.
    /// </summary>
    private static object[] Absorptions(ItemValuableBox box)
    {
        return Access.Read<System.Collections.IList>(box, "activeAbsorptions").Cast<object>().ToArray();
    }
    public AbsorbStart BeforeAbsorb(ItemValuableBox box, PhysGrabObject target)
    {
        var valuable = target.GetComponent<ValuableObject>();
        // Targets without a ValuableObject get Source 0 and never reach Source, so they neither
        // register nor throw.
        return new AbsorbStart { Before = Absorptions(box), Source = valuable == null ? 0 : Source(valuable) };
    }
    public void AfterAbsorb(ItemValuableBox box, AbsorbStart state)
    {
        // Only entries that appeared during the absorb are tied to the source found beforehand; an
        // absorb that adds nothing records nothing.
        foreach (var added in Absorptions(box).Except(state.Before))
            absorbedSources[added] = state.Source;
    }
    /// <summary>
    /// Captures the entries, the box value and the entries about to finish: a mesh copy still
    /// exists and the timer has reached 2.2 times the effective duration, e.g. duration 1 and timer
    /// 2.2 give a ratio of 1.
    /// </summary>
    public BoxUpdate BeforeUpdate(ItemValuableBox box)
    {
        var entries = Absorptions(box);
        return new BoxUpdate
        {
            Before = entries,
            Value = box.CurrentValue,
            Ready = Enumerable.Reverse(entries).Where(entry =>
                 {
                     var copy = Access.Read<GameObject>(entry, "meshCopy");
                     if (copy == null) return false;
                     return Mathf.Clamp01(Access.Read<float>(entry, "timer") / (Access.Read<float>(entry, "effectiveDuration") * 2.2f)) >= 1f;
                 }).ToArray()
        };
    }
    /// <summary>
    /// Entries that were ready before the update and are gone after it count as finished. The
    /// expected value is rebuilt from them with the cap, and a mismatch over 0.05 throws before any
    /// credit is stored.
    /// </summary>
    public void AfterUpdate(ItemValuableBox box, BoxUpdate state)
    {
        var entries = Absorptions(box);
        var added = state.Ready.Except(entries).ToArray();
        float expected = state.Value;
        foreach (var entry in added)
            expected = Mathf.Min(expected + Access.Read<float>(entry, "valueToAdd"), box.valueLimit);
        if (Math.Abs(expected - box.CurrentValue) > .05f) throw new InvalidOperationException("Valuable box accounting changed during absorption.");
        float projected = state.Value;
        foreach (var entry in added)
        {
            float next = Mathf.Min(projected + Access.Read<float>(entry, "valueToAdd"), box.valueLimit);
            if (absorbedSources.TryGetValue(entry, out int sourceId))
                Ledger.Store(TeamRuntime.ObjectId(box), sourceId, (long)Math.Max(0f, next - projected));
            projected = next;
        }
        // Forgets every entry that left the box, finished or not, so absorbedSources does not keep
        // stale entries.
        foreach (var removed in state.Before.Except(entries)) absorbedSources.Remove(removed);
    }
    /// <summary>
    /// Carry state from a Before call to its matching After call.
    /// </summary>
    internal sealed class AbsorbStart { public object[] Before = Array.Empty<object>(); public int Source; }
    internal sealed class BoxUpdate { public object[] Before = Array.Empty<object>(); public object[] Ready = Array.Empty<object>(); public float Value; }
}

/// <summary>Seeds Unity's random numbers per call site while a level is being generated.</summary>
internal static class Determinism
{
    /// <summary>
    /// Wraps a coroutine with its own random state, seeded once without touching the global state
    /// and swapped in only around each inner step. Random draws made elsewhere between frames
    /// therefore do not shift the coroutine's sequence.
    /// </summary>
    private sealed class Stream(System.Collections.IEnumerator inner, int seed, bool pause) : System.Collections.IEnumerator, IDisposable
    {
        private UnityEngine.Random.State state = Seeded(seed);
        private bool held;
        public object? Current => held ? null : inner.Current;
        private static UnityEngine.Random.State Seeded(int seed)
        {
            var saved = UnityEngine.Random.state;
            UnityEngine.Random.InitState(seed);
            var seeded = UnityEngine.Random.state;
            UnityEngine.Random.state = saved;
            return seeded;
        }
        public bool MoveNext()
        {
            // When pausing is on and the game is active and frozen, the step reports true with a
            // null Current and does not advance the inner coroutine.
            held = pause && Plugin.Instance!.Game.Active && Plugin.Instance.Game.Frozen;
            if (held) return true;
            // While the game is inactive the inner coroutine runs on the global random state.
            if (!Plugin.Instance!.Game.Active) return inner.MoveNext();
            var saved = UnityEngine.Random.state;
            UnityEngine.Random.state = state;
            // The finally keeps the advanced state for the next step and restores the global state
            // even if the step throws.
            try { return inner.MoveNext(); }
            finally { state = UnityEngine.Random.state; UnityEngine.Random.state = saved; }
        }
        public void Reset() => throw new NotSupportedException();
        public void Dispose() { if (inner is IDisposable d) d.Dispose(); }
    }
    /// <summary>
    /// Counts calls per path so repeated calls on the same site get different seeds; Reset empties
    /// it.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, int> calls = new();
    public static bool Enabled => Plugin.Instance?.Game.Active == true && Plugin.Instance.Race?.State == Phase.Generating;
    public static void Reset()
    { calls.Clear(); }
    /// <summary>
    /// The path is type and method name, plus the transform pose for components, so the same method
    /// on objects at different poses gets different seeds. Count is read before it is raised, so
    /// the first call on a path hashes with 0 and the second with 1.
    /// </summary>
    private static int Seed(object instance, MethodBase method)
    {
        var path = method.DeclaringType!.Name + "." + method.Name;
        if (instance is UnityEngine.Component component) path = path + "/" + GameBridge.Pose(component.transform);
        calls.TryGetValue(path, out int count);
        calls[path] = count + 1;
        return Hash.Seed(Plugin.Instance!.Game.Plan!.Seed.ToString() + "/" + path + "/" + count.ToString());
    }
    /// <summary>
    /// Prefix that saves the global random state and reseeds it; __state stays null when disabled,
    /// so Leave then changes nothing.
    /// </summary>
    public static void Enter(object __instance, MethodBase __originalMethod, out UnityEngine.Random.State? __state)
    {
        __state = null;
        if (!Enabled) return;
        __state = UnityEngine.Random.state;
        UnityEngine.Random.InitState(Seed(__instance, __originalMethod));
    }
    /// <summary>
    /// Finalizer that restores the saved state even when the method throws, and returns the
    /// exception unchanged so it still propagates.
    /// </summary>
    public static Exception? Leave(Exception __exception, UnityEngine.Random.State? __state)
    {
        if (__state.HasValue) UnityEngine.Random.state = __state.Value;
        return __exception;
    }
    /// <summary>
    /// The seed is taken when the coroutine is created, not when it runs. Only EnemyParent Logic
    /// and PlayerCloseLogic get the pause behaviour.
    /// </summary>
    public static void Wrap(object __instance, MethodBase __originalMethod, ref System.Collections.IEnumerator? __result)
    {
        if (Enabled && __result is not null)
        {
            __result = new Stream(__result, Seed(__instance, __originalMethod),
                __originalMethod.DeclaringType == typeof(EnemyParent) && (__originalMethod.Name == "Logic" || __originalMethod.Name == "PlayerCloseLogic"));
        }
    }
    /// <summary>
    /// Types missing from the game assembly are skipped. Coroutine methods get the Wrap postfix,
    /// other methods only when their names match the list, and all remaining methods are left
    /// unpatched.
    /// </summary>
    public static void Install(Harmony harmony)
    {
        foreach (var name in new[] { "LevelGenerator", "ValuableDirector", "ValuableObject", "Module", "ModulePropSwitch", "ModulePropLight", "ModuleProp",
            "EnemyDirector", "EnemyParent", "Enemy", "RoundDirector", "ExtractionPoint", "LevelPoint", "LevelPointEnemy", "LevelPointNavMesh", "PhysGrabObject", "ItemAttributes" })
        {
            var type = typeof(LevelGenerator).Assembly.GetType(name, false);
            if (type is null) continue;
            foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (method.IsGenericMethod || method.IsAbstract) continue;
                if (method.ReturnType == typeof(System.Collections.IEnumerator))
                    harmony.Patch(method, postfix: new HarmonyMethod(typeof(Determinism), nameof(Wrap)));
                else if (method.Name == "Start" || method.Name == "Awake" || method.Name.Contains("Setup") || method.Name.Contains("Generation") ||
                    method.Name.Contains("Spawn") || method.Name == "DollarValueSetLogic" || method.Name == "GetEnemy" || method.Name == "GetValue")
                    harmony.Patch(method, prefix: new HarmonyMethod(typeof(Determinism), nameof(Enter)),
                        finalizer: new HarmonyMethod(typeof(Determinism), nameof(Leave)));
            }
        }
    }
}

/// <summary>
/// Capture reads versions, the plugin list and live config values on the calling thread, then reads
/// and hashes files in Task.Run. Any path ConfigPolicy treats as this plugin's own config is left
/// out.
/// </summary>
internal sealed class EnvironmentScan(string ownConfigPath)
{
    private readonly string ownConfig = System.IO.Path.GetFullPath(ownConfigPath);
    /// <summary>
    /// Cache keyed by path, ignoring case; a hash is reused while size and last-write ticks match
    /// and force is false.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, (long size, long time, string hash)> cache = new(StringComparer.OrdinalIgnoreCase);
    public Task<Manifest> Capture(bool force)
    {
        var entries = new System.Collections.Generic.List<ManifestEntry>();
        var errors = new System.Collections.Generic.List<string>();
        var configs = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.SortedDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        // Digest holds a hash of the value, while Display keeps a readable form.
        void Add(string category, string key, string value, string display) => entries.Add(new() { Category = category, Key = key, Digest = Hash.Text(value), Display = display });
        Add("runtime", "game", Application.version, Application.version);
        Add("runtime", "loader", typeof(BepInEx.BaseUnityPlugin).Assembly.GetName().Version.ToString(),
            typeof(BepInEx.BaseUnityPlugin).Assembly.GetName().Version.ToString());
        foreach (var plugin in BepInEx.Bootstrap.Chainloader.PluginInfos.Values.OrderBy(x => x.Metadata.GUID, StringComparer.Ordinal))
        {
            Add("mod", plugin.Metadata.GUID, plugin.Metadata.Version.ToString(), plugin.Metadata.Name + " " + plugin.Metadata.Version);
            if (plugin.Instance == null) { errors.Add("Cannot inspect plugin: " + plugin.Metadata.GUID); continue; }
            string configPath = System.IO.Path.GetFullPath(plugin.Instance.Config.ConfigFilePath);
            if (!Same(configPath, ownConfig))
            {
                if (!configs.TryGetValue(configPath, out var values)) configs[configPath] = values = new System.Collections.Generic.SortedDictionary<string, string>(StringComparer.Ordinal);
                // Keys join section and key with a NUL so no name can hold the separator; it
                // becomes a slash when shown.
                foreach (var entry in plugin.Instance.Config) values[entry.Key.Section + "\0" + entry.Key.Key] = entry.Value.GetSerializedValue();
            }
        }
        return Task.Run(() =>
        {
            try
            {
                // Covers config files on disk plus plugin configs stored outside the config
                // folder.
                var configFiles = new System.Collections.Generic.HashSet<string>(configs.Keys, StringComparer.OrdinalIgnoreCase);
                if (System.IO.Directory.Exists(BepInEx.Paths.ConfigPath))
                    foreach (var file in System.IO.Directory.EnumerateFiles(BepInEx.Paths.ConfigPath, "*", System.IO.SearchOption.AllDirectories))
                        configFiles.Add(System.IO.Path.GetFullPath(file));
                foreach (var path in configFiles.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    if (Same(path, ownConfig)) continue;
                    string logical = Logical(path, BepInEx.Paths.ConfigPath);
                    try
                    {
                        var options = new System.Collections.Generic.SortedDictionary<string, string>(StringComparer.Ordinal);
                        if (System.IO.File.Exists(path))
                        {
                            // Files over 8 MiB go to the errors list instead of being read.
                            if (new System.IO.FileInfo(path).Length > 8L * 1024 * 1024) throw new System.IO.InvalidDataException("Config exceeds 8 MiB.");
                            string kind = System.IO.Path.GetExtension(path).ToLowerInvariant();
                            if (kind == ".cfg" || kind == ".ini")
                            {
                                foreach (var item in Ini.Parse(System.IO.File.ReadAllText(path))) options[item.Key] = item.Value;
                            }
                            else
                            {
                                // Files other than .cfg and .ini are recorded as a whole-file
                                // hash, shown by its first 12 characters.
                                Add("config-file", logical, FileHash(path, force), "SHA256 " + FileHash(path, force).Substring(0, 12));
                                continue;
                            }
                        }
                        // Live plugin values replace file values for the same key; a config that
                        // exists only in memory uses these values alone.
                        if (configs.TryGetValue(path, out var values)) foreach (var item in values) options[item.Key] = item.Value;
                        foreach (var item in options) Add("config", logical + "/" + item.Key.Replace('\0', '/'), item.Value, Ini.Display(item.Key, item.Value));
                    }
                    catch (Exception x) { errors.Add("Config " + logical + ": " + x.Message); }
                }
                foreach (var root in new[] { BepInEx.Paths.PluginPath, System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "patchers"), System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "core") })
                {
                    if (!System.IO.Directory.Exists(root)) continue;
                    foreach (var path in System.IO.Directory.EnumerateFiles(root, "*", System.IO.SearchOption.AllDirectories).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    {
                        if (Same(path, ownConfig)) continue;
                        string extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
                        // Logs, symbol files and the listed documentation and metadata names are
                        // skipped.
                        if (extension == ".log" || extension == ".pdb" ||
                            new[] { "readme.md", "changelog.md", "license", "license.txt", "manifest.json", "icon.png" }.Contains(System.IO.Path.GetFileName(path).ToLowerInvariant())) continue;
                        string key = Logical(path, BepInEx.Paths.BepInExRootPath);
                        try { string hash = FileHash(path, force); entries.Add(new() { Category = "file", Key = key, Digest = hash, Display = "SHA256 " + hash.Substring(0, 12) }); }
                        catch (Exception x) { errors.Add("File " + key + ": " + x.Message); }
                    }
                }
                string managed = System.IO.Path.Combine(BepInEx.Paths.ManagedPath, "Assembly-CSharp.dll");
                entries.Add(new() { Category = "runtime", Key = "Assembly-CSharp", Digest = FileHash(managed, force), Display = "Game binary" });
            }
            catch (Exception x) { errors.Add("Scan failed: " + x.Message); }
            // At most 200 errors are kept.
            var manifest = new Manifest { Entries = entries.ToArray(), Errors = errors.Take(200).ToArray() };
            manifest.Seal();
            return manifest;
        });
    }
    private string FileHash(string path, bool force)
    {
        var info = new System.IO.FileInfo(path);
        if (!force && cache.TryGetValue(path, out var previous) && previous.size == info.Length && previous.time == info.LastWriteTimeUtc.Ticks) return previous.hash;
        string hash = Hash.File(path);
        cache[path] = (info.Length, info.LastWriteTimeUtc.Ticks, hash);
        return hash;
    }
    private static bool Same(string a, string b) => ConfigPolicy.IsOwn(a, b);
    /// <summary>
    /// Gives a path relative to the root, with forward slashes and lower case, so keys match
    /// whatever the case or separator of the disk path.
    /// </summary>
    private static string Logical(string path, string root) => System.IO.Path.GetRelativePath(root, path).Replace('\\', '/').ToLowerInvariant();
}

/// <summary>
/// Caches reflected fields by full type name and field name; a field AccessTools cannot find throws
/// MissingFieldException. Read and Set look up the object's runtime type, and Read throws if the
/// value cannot be cast to T.
/// </summary>
internal static class Access
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, FieldInfo> fields = new();
    public static FieldInfo Field(System.Type t, string name)
    {
        string key = t.FullName + "." + name;
        return fields.GetOrAdd(key, _ => HarmonyLib.AccessTools.Field(t, name) ?? throw new System.MissingFieldException(key));
    }
    public static T Read<T>(object o, string name) => (T)Field(o.GetType(), name).GetValue(o)!;
    public static void Set(object o, string name, object? value) => Field(o.GetType(), name).SetValue(o, value);
}

/// <summary>
/// Captures an object's fields so Restore can put them back. Supported dictionaries and lists are
/// refilled in place with shallow copies of their contents, and Level values are set back by
/// reference. Readonly fields are otherwise skipped, primitives, enums and strings are restored by
/// value, and other fields are ignored.
/// </summary>
internal sealed class StatSnapshot
{
    private readonly System.Collections.Generic.List<Action> restore = new();
    public StatSnapshot(object instance)
    {
        foreach (var fieldInfo in instance.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
        {
            object? value = fieldInfo.GetValue(instance);
            if (value is System.Collections.Generic.Dictionary<string, int> intTable)
            { var copy = intTable.ToArray(); restore.Add(() => { intTable.Clear(); foreach (var entry in copy) intTable[entry.Key] = entry.Value; }); continue; }
            if (value is System.Collections.Generic.Dictionary<string, string> stringTable)
            { var copy = stringTable.ToArray(); restore.Add(() => { stringTable.Clear(); foreach (var entry in copy) stringTable[entry.Key] = entry.Value; }); continue; }
            if (value is System.Collections.Generic.List<string> stringList)
            { var copy = stringList.ToArray(); restore.Add(() => { stringList.Clear(); stringList.AddRange(copy); }); continue; }
            if (value is System.Collections.Generic.List<EnemySetup> setupList)
            { var copy = setupList.ToArray(); restore.Add(() => { setupList.Clear(); setupList.AddRange(copy); }); continue; }
            // Collection checks come before the readonly test, so readonly collection fields are
            // still refilled in place.
            if (value is Level)
            { restore.Add(() => fieldInfo.SetValue(instance, value)); continue; }
            if (fieldInfo.IsInitOnly)
                continue;
            if (fieldInfo.FieldType.IsPrimitive || fieldInfo.FieldType.IsEnum || fieldInfo.FieldType == typeof(string))
                restore.Add(() => fieldInfo.SetValue(instance, value));
        }
    }
    public void Restore() { foreach (var action in restore) action(); }
}
