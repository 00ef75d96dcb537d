/*
 * Holds a round's level, stat and upgrade values, per-category item counts and set code.
 */
namespace ZALDEDEX.ScoreRace.Core;

public sealed class Loadout
{
    public int Level;
    public int Health, Stamina, Speed, Strength, Range, CrouchRest;
    public int ExtraJump, TumbleLaunch, TumbleWings, TumbleClimb;
    public int Carts, Heals, Melee, Control, Ranged;
    public string Set = string.Empty;
}
