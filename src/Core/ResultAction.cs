namespace ZALDEDEX.ScoreRace.Core;

/// <summary>
/// What the result screen does next; None until a choice is made.
/// </summary>
public enum ResultAction { None, MainMenu, Rematch, Lobby }
