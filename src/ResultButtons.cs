/*
 * Builds three result action buttons and two page buttons under a root rect, then shows, lays out
 * and hit-tests them by hand on each Render call. Render picks visibility from the race phase and
 * scales every size against a 720-unit reference height. It maps the menu cursor into world space
 * and passes the result to Draw. Draw tests each button rect against that point and invokes
 * onClick itself on a press, which moves a page or selects a result action on the plugin's race.
 * Clicks and page keys are read as per-frame key-down events, so a press only registers on a frame
 * where Render runs.
 */
using System;
using System.Linq;
using ZALDEDEX.ScoreRace.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace ZALDEDEX.ScoreRace;
internal sealed class ResultButtons {
  /// <summary>
  /// A nonzero PageDelta marks a page button, whose click moves pages instead of selecting Action.
  /// </summary>
  private sealed class Entry {
    public ResultAction Action;
    public int PageDelta;
    public RectTransform Rect;
    public Image Background;
    public TextMeshProUGUI Label;
    public Button Button;
    public readonly NativeButtonVisual Visual = new();
  }
  private readonly RectTransform root;
  /// <summary>
  /// entries holds the three action buttons in row order, and pages holds PREV (-1) then NEXT (+1).
  /// </summary>
  private readonly Entry[] entries, pages;
  public ResultButtons(RectTransform root, TextMeshProUGUI native) {
    this.root=root; entries=new[]{Create(ResultAction.Rematch,"REMATCH",0),Create(ResultAction.Lobby,"BACK TO LOBBY",0),Create(ResultAction.MainMenu,"MAIN MENU",0)};
    pages=new[]{Create(ResultAction.None,"< PREV",-1),Create(ResultAction.None,"NEXT >",1)};
    // Each button sits on root's layer. Its label copies the native font and material and
    // stretches over the button with 8 units of side padding. The background ignores raycasts and
    // the Button transition is off, so only NativeButtonVisual draws its states.
    Entry Create(ResultAction action,string label,int pageDelta=0){GameObject go=new(label,typeof(RectTransform),typeof(Image),typeof(Button));go.layer=root.gameObject.layer;go.transform.SetParent(root,false);GameObject labelObject=new("Label",typeof(RectTransform),typeof(TextMeshProUGUI)){layer=go.layer};labelObject.transform.SetParent(go.transform,false);var tmp=labelObject.GetComponent<TextMeshProUGUI>();tmp.font=native.font;tmp.fontSharedMaterial=native.fontSharedMaterial;tmp.text=label;tmp.alignment=TextAlignmentOptions.Center;tmp.richText=false;tmp.raycastTarget=false;tmp.enableWordWrapping=false;tmp.enableAutoSizing=false;tmp.rectTransform.anchorMin=Vector2.zero;tmp.rectTransform.anchorMax=Vector2.one;tmp.rectTransform.offsetMin=new Vector2(8,0);tmp.rectTransform.offsetMax=new Vector2(-8,0);var e=new Entry{Action=action,PageDelta=pageDelta,Rect=go.GetComponent<RectTransform>(),Background=go.GetComponent<Image>(),Label=tmp,Button=go.GetComponent<Button>()};e.Background.raycastTarget=false;e.Button.transition=Selectable.Transition.None;e.Button.onClick.AddListener(()=>{if(pageDelta!=0)Plugin.Instance.Race.Pages.Move(pageDelta);else Plugin.Instance.Race.SelectResult(action);});return e;}
  }
  /// <summary>
  /// Reads the native menu's current page and state by reflection. It is true only for an active
  /// page that is not handling or closing, and while it is true Render takes no pointer or key
  /// input.
  /// </summary>
  public static bool NativeMenuOpen=>MenuManager.instance!=null&&Access.Read<MenuPage>(MenuManager.instance,"currentMenuPage") is var page&&page!=null&&page.gameObject.activeInHierarchy&&Access.Read<MenuPage.PageState>(page,"currentPageState") is{}state&&state!=MenuPage.PageState.Handling_Page&&state!=MenuPage.PageState.Closing_Page&&state!=MenuPage.PageState.Closing;
  public void Render(Race race) {
    // Shown after the race finishes, or while it runs for an observer. Pages refresh from the
    // results only when the buttons are shown.
    var visible=race.State==Phase.Finished||race.Observing&&race.State==Phase.Running;
    if(visible)race.Pages.Refresh(race.Results.Values);
    foreach(var entry in pages)entry.Rect.gameObject.SetActive(visible&&race.Pages.PageCount>1);
    foreach(var entry in entries)entry.Rect.gameObject.SetActive(visible&&ResultNavigation.Allowed(entry.Action,race.Multiplayer,race.Host));
    if(!visible)return;
    const float minimumUiScale=0.1f;
    // For example, a root 1080 high gives a scale of 1.5, and the scale never drops below 0.1.
    float scale=Mathf.Max(minimumUiScale,root.rect.height/720f);
    var visibleEntries=entries.Where(e=>e.Rect.gameObject.activeSelf).ToArray();
    float buttonSpacing=16f*scale;
    const float preferredButtonWidth=310f; float preferredWidth=preferredButtonWidth*scale;
    // For example, a root 1000 wide at scale 1 with three buttons gives (900 - 32) / 3 ≈ 289.3,
    // which is below 310, so that width is used.
    float width=Mathf.Min(preferredWidth,(root.rect.width*0.9f-buttonSpacing*(visibleEntries.Length-1))/visibleEntries.Length);
    var cursor=MenuCursor.instance;
    var pointerRoot=cursor!=null?cursor.transform.parent:null;
    bool input=Application.isFocused&&!NativeMenuOpen&&cursor!=null&&pointerRoot!=null&&CameraOverlay.instance!=null;
    Vector3 pointer=Vector3.zero;
    if(input){
      if(CursorManager.instance!=null)CursorManager.instance.Unlock(0.2f);
      // The UI mouse position is converted to world space through the cursor's parent, so Draw can
      // map it into each button's local space.
      cursor.Show();MenuPointerOverlay.Request();pointer=pointerRoot.TransformPoint(SemiFunc.UIMousePosToUIPos());
    }
    // Key-down events are true only on the frame of the press, so holding a key does not repeat
    // the click.
    bool click=input&&(Input.GetMouseButtonDown(0)||Input.GetKeyDown(KeyCode.Return)||Input.GetKeyDown(KeyCode.KeypadEnter));
    for(int index=0;index<visibleEntries.Length;index++){
      var entry=visibleEntries[index];entry.Rect.pivot=entry.Rect.anchorMin=entry.Rect.anchorMax=new Vector2(0.5f,0.5f);
      // Centres the row. With three buttons the index offsets are -1, 0 and 1 times (width +
      // spacing), placed 266 scaled units below the root centre.
      entry.Rect.anchoredPosition=new Vector2((index-(visibleEntries.Length-1)*0.5f)*(width+buttonSpacing),-266f*scale);
      entry.Rect.sizeDelta=new Vector2(width,64f*scale);entry.Label.fontSize=32f*scale;
      Draw(entry,race.Navigation.Selection==entry.Action,true,input,pointer,click,scale);
    }
    foreach(var pageButton in pages.Where(e=>e.Rect.gameObject.activeSelf)){
      pageButton.Rect.pivot=pageButton.Rect.anchorMin=pageButton.Rect.anchorMax=new Vector2(0.5f,0.5f);
      pageButton.Rect.anchoredPosition=new Vector2(pageButton.PageDelta*320*scale,216f*scale);pageButton.Rect.sizeDelta=new Vector2(150f*scale,32f*scale);
      // PREV is enabled only after the first page and NEXT only before the last. A disabled button
      // never hovers, so Draw never fires it.
      pageButton.Label.fontSize=24f*scale;Draw(pageButton,false,pageButton.PageDelta<0?race.Pages.Page>0:race.Pages.Page<race.Pages.PageCount-1,input,pointer,click,scale);
    }
    // Scrolling down or PageDown or the right arrow moves forward one page; the opposite inputs
    // move back.
    if(input&&race.Pages.PageCount>1){ if(Input.GetKeyDown(KeyCode.PageDown)||Input.GetKeyDown(KeyCode.RightArrow)||Input.mouseScrollDelta.y<0)race.Pages.Move(1);
      if(Input.GetKeyDown(KeyCode.PageUp)||Input.GetKeyDown(KeyCode.LeftArrow)||Input.mouseScrollDelta.y>0)race.Pages.Move(-1); }
  }
  /// <summary>
  /// Hover needs input, an enabled button, and the pointer's local point inside the rect. The click
  /// is invoked directly rather than through the EventSystem.
  /// </summary>
  private static void Draw(Entry entry,bool selected,bool enabled,bool input,Vector3 pointer,bool click,float scale){bool hover=input&&enabled&&entry.Rect.rect.Contains((Vector2)entry.Rect.InverseTransformPoint(pointer));bool press=hover&&click;entry.Visual.Draw(entry.Background,entry.Label,selected,enabled,hover,press,scale,true);if(press)entry.Button.onClick.Invoke();}
}
