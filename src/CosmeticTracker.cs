/*
 * Tracks the scene's cosmetic boxes and which of them have been delivered through extraction.
 * Capture finds every CosmeticWorldObject, checks its health, and stores it under its
 * TeamRuntime.ObjectId with an Id hashed from its pose; it yields one text line per box. During
 * play, BeforeExtract takes a snapshot of a tracked, undelivered box and of the length of
 * RoundDirector's extracted-rarity list. AfterExtract records the delivery only if that list grew
 * by exactly one entry with the same rarity. Restore replaces all deliveries from a checkpoint
 * after checking them against the captured boxes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZALDEDEX.ScoreRace.Core;
using UnityEngine;

namespace ZALDEDEX.ScoreRace;

internal sealed class CosmeticTracker
{
    private readonly Dictionary<int, CosmeticBox> boxes = new();
    private readonly Dictionary<string, CosmeticDelivery> delivered = new();
    /// <summary>
    /// Both arrays are sorted by Id with ordinal comparison, so their order is the same on every
    /// machine, whatever order the dictionary holds them in.
    /// </summary>
    public CosmeticBox[] Initial => boxes.Values.OrderBy(b => b.Id, StringComparer.Ordinal).ToArray();
    public CosmeticDelivery[] Delivered => delivered.Values.OrderBy(b => b.Id, StringComparer.Ordinal).ToArray();
    /// <summary>
    /// The checkpoint is checked before anything is cleared, so a rejected checkpoint leaves the
    /// current deliveries unchanged.
    /// </summary>
    public void Restore(CosmeticDelivery[] values)
    {
        if (!Cosmetics.Matches(values, Initial)) throw new InvalidOperationException("Invalid team cosmetic checkpoint.");
        delivered.Clear();
        foreach (var value in values) delivered[value.Id] = value;
    }
    public int Count => delivered.Count;
    public int ReferenceWeight => Cosmetics.ReferenceWeight(Initial);
    public double Bonus => Cosmetics.Bonus(Delivered);
    public void Clear()
    {
        boxes.Clear();
        delivered.Clear();
    }
    /// <summary>
    /// This is an iterator, so Clear and the scan run only when the result is enumerated. If it
    /// throws part way through, boxes keeps only the entries added before the failure.
    /// </summary>
    public IEnumerable<string> Capture()
    {
        Clear();
        foreach (var box in UnityEngine.Object.FindObjectsOfType<CosmeticWorldObject>())
        {
            var item = box.GetComponent<NotValuableObject>();
            if (item == null || !item.hasHealth || item.healthMax <= 0) throw new InvalidOperationException("A cosmetic box has no valid health data.");
            Cosmetics.RarityWeight((int)box.rarity);
            int health = Access.Read<int>(item, "healthCurrent");
            if (health < 0 || health > item.healthMax) throw new InvalidOperationException("Invalid initial cosmetic box health.");
            string pose = GameBridge.Pose(box.transform);
            string id = Hash.Text("cosmetic:" + pose);
            // Two boxes with the same pose would hash to the same Id, and then a delivery could
            // not be matched to one box, so the whole capture is rejected.
            if (boxes.Values.Any(b => b.Id == id)) throw new InvalidOperationException("Cosmetic box positions are ambiguous.");
            if (boxes.Count >= Cosmetics.MaximumBoxes) throw new InvalidOperationException("Too many cosmetic boxes.");
            boxes.Add(TeamRuntime.ObjectId(box), new CosmeticBox { Id = id, Rarity = (int)box.rarity, MaximumHealth = item.healthMax, InitialHealth = health });
            // Numbers are formatted with the invariant culture, so the line reads the same in
            // every locale.
            yield return "cosmetic:" + pose + ":" + ((int)box.rarity).ToString(CultureInfo.InvariantCulture) + ":" + health.ToString(CultureInfo.InvariantCulture) + "/" + item.healthMax.ToString(CultureInfo.InvariantCulture);
        }
    }
    internal sealed class Pending
    {
        public int Before;
        public int Rarity;
        public CosmeticDelivery Delivery;
    }
    private static List<SemiFunc.Rarity> Extracted => Access.Read<List<SemiFunc.Rarity>>(RoundDirector.instance, "cosmeticWorldObjectsExtracted");
    public Pending? BeforeExtract(CosmeticWorldObject box)
    {
        // Untracked boxes and boxes already delivered give null, so each box can be delivered at
        // most once.
        if (!boxes.TryGetValue(TeamRuntime.ObjectId(box), out var cosmetic) || delivered.ContainsKey(cosmetic.Id)) return null;
        var item = box.GetComponent<NotValuableObject>();
        return new Pending { Before = Extracted.Count, Rarity = (int)box.rarity, Delivery = new CosmeticDelivery { Id = cosmetic.Id, Rarity = (int)box.rarity, Health = Math.Max(0, Access.Read<int>(item, "healthCurrent")), MaximumHealth = item.healthMax } };
    }
    public void AfterExtract(Pending? pending)
    {
        // The delivery counts only if the game appended exactly one rarity and it matches. For
        // example, with Before = 3 the list must now hold 4 entries, and its last entry must equal
        // pending.Rarity.
        if (pending == null || Extracted.Count != pending.Before + 1 || (int)Extracted[^1] != pending.Rarity) return;
        if (!Cosmetics.Matches(new[] { pending.Delivery }, Initial)) throw new InvalidOperationException("Invalid cosmetic box extraction health.");
        if (!delivered.ContainsKey(pending.Delivery.Id)) delivered.Add(pending.Delivery.Id, pending.Delivery);
    }
}
