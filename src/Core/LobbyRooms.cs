/*
 * Splits a lobby across up to eight rooms of at most twenty players each. The first room keeps the
 * basis name, and each later room adds an overflow suffix with its index.
 */
using System;
using System.Linq;
namespace ZALDEDEX.ScoreRace.Core {
 public static class LobbyRooms {
  public const int Size=20;
  public static int Count=>8;
  /// <summary>
  /// Each room takes up to Size players from what remains of Rules.MaximumPlayers after the earlier
  /// rooms.
  /// </summary>
  public static byte Capacity(int index){if(index<0||index>=Count)throw new ArgumentOutOfRangeException(nameof(index));return (byte)Math.Min(Size,Rules.MaximumPlayers-index*Size);}
  /// <summary>
  /// Capacity is called only for its range check.
  /// </summary>
  public static string Name(string basis,int index){Capacity(index);return index==0?basis:basis+"-ScoreRace-overflow-"+index;}
 }
}
