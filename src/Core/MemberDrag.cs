/*
 * Tracks one press on a member entry and decides on release whether it was a drag or a click.
 */
namespace ZALDEDEX.ScoreRace.Core {
 public sealed class MemberDrag {
  private float originX,originY;
  public string Selected{get;private set;}="";
  public bool Pressed{get;private set;}
  public bool Dragging{get;private set;}
  public void Press(string id,float x,float y){Selected=id;Pressed=true;Dragging=false;originX=x;originY=y;}
  /// <summary>
  /// Dragging turns on once the pointer moves 6 units or more from where it was pressed (squared
  /// distance of at least 36) and stays on until release.
  /// </summary>
  public void Move(float x,float y){if(!Pressed)return;float dx=x-originX,dy=y-originY;if(dx*dx+dy*dy>=36)Dragging=true;}
  /// <summary>
  /// Selected is kept after release so the caller can act on the clicked entry. Only Clear resets
  /// it.
  /// </summary>
  public bool Release(){bool wasDragging=Dragging;Pressed=Dragging=false;return wasDragging;}
  public void Clear(){Selected="";Pressed=Dragging=false;}
 }
}
