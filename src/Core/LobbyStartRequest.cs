/*
 * Holds at most one pending start request, which lapses after more than 60 time units. Take
 * consumes it once the lobby reports ready.
 */
namespace ZALDEDEX.ScoreRace.Core {
 public sealed class LobbyStartRequest {
  private double requestedAt;
  public bool Pending{get;private set;}
  /// <summary>
  /// Any earlier request is cancelled first, so a rejected request leaves nothing pending.
  /// </summary>
  public bool Request(int competitors,double now){Cancel();if(competitors<1||competitors>Rules.MaximumCompetitors||!Rules.Finite(now))return false;Pending=true;requestedAt=now;return true;}
  public void Cancel(){Pending=false;requestedAt=0;}
  public bool Expire(double now){if(!Pending||now-requestedAt<=60)return false;Cancel();return true;}
  /// <summary>
  /// Expiry is checked before readiness, so a stale request is dropped even when the lobby is
  /// ready.
  /// </summary>
  public bool Take(bool ready,double now){if(Expire(now)||!Pending||!ready)return false;Cancel();return true;}
 }
}
