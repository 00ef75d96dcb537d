/*
 * Streams small camera frames between race participants over Steam P2P, so that dead or eliminated
 * players can watch a living one. Tick runs once per frame. It broadcasts the local presence,
 * decides whether the local player is watching, keeps a chosen target alive with "watch" requests,
 * and drains incoming image packets into a texture. Peers who sent requests are kept for 3 seconds
 * after their last one. While any remain, Capture renders the main camera at 320x180 every 0.2
 * seconds and sends it as JPEG packets. Render draws the received image and the target buttons on
 * a lazily built HUD overlay. Dispose frees the GPU resources.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZALDEDEX.ScoreRace.Core;
namespace ZALDEDEX.ScoreRace;
internal sealed class SpectatorRuntime
{
    /// <summary>
    /// Both the read loop in Tick and the sends in Capture use this P2P channel.
    /// </summary>
    private const int Channel = 94;
    private readonly Plugin plugin;
    /// <summary>
    /// Last validated presence per sender, with the Transport.Now time it arrived. Presence ignores
    /// entries older than 3 seconds.
    /// </summary>
    private readonly Dictionary<string, (SpectatorPresence State,double Time)> peers = new();
    /// <summary>
    /// Peers that asked to watch the local player, mapped to the time of their latest request.
    /// </summary>
    private readonly Dictionary<string,double> watchers = new();
    private readonly MediaPackets.ImageReceiver receiver = new();
    /// <summary>
    /// round caches the plan id so that a change resets everything. target is the watched peer id,
    /// or empty. lastPresence is the last broadcast encoding, used for change detection.
    /// </summary>
    private string round = "", target = "", lastPresence = "";
    private double nextPresence, nextRequest, nextCapture, lastFrame;
    private int sequence;
    /// <summary>
    /// preferWatch is the F1 toggle; it is set true again on each new round and on each death.
    /// wasDead detects that transition, and resultSeen keeps the finish delay to once per round.
    /// </summary>
    private bool capturing, wasDead, resultSeen, preferWatch = true;
    private double watchAfter;
    public bool Watching { get; private set; }
    private Texture2D receivedTexture;
    private Texture2D captureTexture;
    private RenderTexture buffer;
    private RectTransform root;private RawImage screen;
    private SimpleButton label,previous,next,results;
    public SpectatorRuntime(Plugin plugin) { this.plugin=plugin; }
    /// <summary>
    /// Observers report team -1. Others report their plan team number, or 0 when there is no plan
    /// or no team.
    /// </summary>
    public SpectatorPresence Local => new()
    { Round=plugin.Race.Plan?.Id ?? "", Name=plugin.Race.Net.Name, Observer=plugin.Race.Observing,
        Team=plugin.Race.Observing?-1:(plugin.Race.Plan?.Team(plugin.Race.Net.Self)?.Number ?? 0),
        Dead=plugin.Race.LocalDead,Wiped=plugin.Race.LocalEliminated,Running=plugin.Race.State==Phase.Running,
        VoiceChannel=plugin.Voice.EffectiveChannel };
    public void ReceivePresence(string sender,SpectatorPresence state)
    {
        // Drops presence unless it is for the current round and comes from a participant. Its
        // observer flag and team must also match what the local plan says for that sender.
        // Example: a spectating sender must claim Observer true and Team -1. The name must be
        // non-null and at most 128 characters.
        if(plugin.Race.Plan is null||state.Round!=plugin.Race.Plan.Id||!plugin.Race.IsParticipant(sender)||
           state.Observer!=plugin.Race.IsSpectator(sender)||state.Team!=(plugin.Race.IsSpectator(sender)?-1:plugin.Race.Plan.Team(sender)?.Number ?? 0)||state.Name is not {}||
           state.Name.Length>128||!VoiceAudience.Valid(state.VoiceChannel))return;
        peers[sender]=(state,Transport.Now);
    }
    public SpectatorPresence? Presence(string id)
    {
        if(id==plugin.Race.Net.Self)return Local;
        // A peer that stops sending stops counting for CanWatch, CanTalk and Targets 3 seconds
        // after its last presence. The local player is always built fresh.
        return peers.TryGetValue(id,out var entry)&&Transport.Now-entry.Time<3?entry.State:null;
    }
    /// <summary>
    /// Both sides need a current presence. The subject counts as alive only while it is not dead
    /// and the race is running.
    /// </summary>
    public bool CanWatch(string viewer,string subject)=>Presence(viewer) is {} watcher&&Presence(subject) is {} candidate&&
        Teams.CanWatch(watcher.Team,watcher.Dead,watcher.Wiped,candidate.Team,!candidate.Dead && candidate.Running);
    public bool CanTalk(string other)
    {
        var me = Local;
        return Presence(other) is {} candidate&&VoiceAudience.CanTalk(me.Team,me.Dead,me.Wiped,me.VoiceChannel,
            candidate.Team,candidate.Dead,candidate.Wiped,candidate.VoiceChannel);
    }
    public void Request(string sender,string wantedRound)
    {
        // A request is kept only when the round matches and the requester may watch the local
        // player. Each accepted request restarts that watcher's 3-second window.
        if(wantedRound==plugin.Race.Plan?.Id&&CanWatch(sender,plugin.Race.Net.Self))watchers[sender]=Transport.Now;
    }
    /// <summary>
    /// Ordinal sorting gives the same order every frame, so stepping by -1 or +1 is consistent.
    /// </summary>
    private string[] Targets=>peers.Keys.Where(id=>CanWatch(plugin.Race.Net.Self,id)).OrderBy(id=>id,StringComparer.Ordinal).ToArray();
    /// <summary>
    /// After choosing a target, old frames are cleared. Setting lastFrame to 0 shows a black
    /// "CONNECTING" view, and setting nextRequest to 0 sends a watch request on the next Tick.
    /// </summary>
    private void Select(int direction)
    {
        var targets=Targets;
        if(targets.Length==0){target="";receiver.Clear();return;}
        target=SpectatorTargets.Select(targets,target,direction,plugin.Race.Net.Self,round);
        receiver.Clear();lastFrame=0;nextRequest=0;
    }
    public void Tick()
    {
        if(!plugin.Game.Active||!plugin.Race.Multiplayer||plugin.Race.Plan is null||plugin.Race.State is < Phase.Countdown or > Phase.Finished)
        { Watching=false;watchers.Clear();peers.Clear();round="";if(root)root.gameObject.SetActive(false);return; }
        if(round!=plugin.Race.Plan.Id){round=plugin.Race.Plan.Id;peers.Clear();watchers.Clear();receiver.Clear();
            preferWatch=true;wasDead=false;target="";lastPresence="";sequence=0;resultSeen=false;watchAfter=0;}
        double now=Transport.Now;var state=Local;string encoded=Codec.Write(state);
        // Sends once per second, or at once when the encoded presence changes, so that peers'
        // 3-second freshness window never lapses.
        if(now>=nextPresence||encoded!=lastPresence)
        {nextPresence=now+1;lastPresence=encoded;foreach(var other in plugin.Race.Participants.Where(x=>x!=plugin.Race.Net.Self))plugin.Race.SendPeer(other,"presence",state);}
        if(state.Dead&&!wasDead)preferWatch=true;
        wasDead=state.Dead;
        // Only dead players may watch, and then only when Team is 0, Wiped is set or Observer is
        // set. Example: a dead player with Team 3 and Wiped false cannot watch.
        bool mayWatch=state.Dead&&(state.Team==0||state.Wiped||state.Observer);
        if(mayWatch&&Input.GetKeyDown(KeyCode.F1))preferWatch=!preferWatch;
        // A participant who reaches Finished sees 2 seconds pass before spectating resumes.
        if(!state.Observer&&plugin.Race.State==Phase.Finished&&!resultSeen){resultSeen=true;watchAfter=now+2;}
        // Once results exist and no one is watchable, watching turns off, so the results are shown
        // instead.
        if((plugin.Race.FinalResults||plugin.Race.State==Phase.Finished)&&Targets.Length==0)preferWatch=false;
        Watching=mayWatch&&preferWatch&&now>=watchAfter;
        if(Watching)
        {
            // An empty or no-longer-valid target fails CanWatch, so Select(0) picks a new one.
            if(!CanWatch(plugin.Race.Net.Self,target))Select(0);
            if(Input.GetKeyDown(KeyCode.LeftArrow))Select(-1);
            if(Input.GetKeyDown(KeyCode.RightArrow))Select(1);
            // The target keeps a watcher for only 3 seconds, so a request every second keeps
            // frames coming.
            if(target.Length>0&&now>=nextRequest){nextRequest=now+1;plugin.Race.SendPeer(target,"watch",round);}
        }
        else target="";
        // ToArray takes a copy of the keys first, because removing from the dictionary while
        // enumerating it would throw.
        foreach(var id in watchers.Keys.Where(id=>now-watchers[id]>3||!CanWatch(id,plugin.Race.Net.Self)).ToArray())watchers.Remove(id);
        // The capturing flag stops a new coroutine from overlapping a running one, and nextCapture
        // caps captures at five per second.
        if(watchers.Count>0&&now>=nextCapture&&!capturing){nextCapture=now+0.2;plugin.StartCoroutine(Capture());}
        if(!SteamClient.IsValid)return;
        // Reads at most 256 packets per Tick. Packets that arrive while not watching, or from
        // anyone but the target, are still read and then discarded.
        for(int i=0;i<256&&SteamNetworking.IsP2PPacketAvailable(Channel);i++)
        {
            var packet=SteamNetworking.ReadP2PPacket(Channel);
            if(packet is null)break;
            if(!Watching||packet.Value.SteamId.ToString()!=target||!CanWatch(plugin.Race.Net.Self,target))continue;
            // Nothing is decoded until Accept yields a JPEG for this round and that JPEG passes
            // SafeJpeg.
            var jpeg=receiver.Accept(round,packet.Value.Data,now);if(jpeg is null||!MediaPackets.SafeJpeg(jpeg))continue;
            // Created once at 2x2. LoadImage resizes it to the decoded image.
            if(receivedTexture==null)receivedTexture=new Texture2D(2,2,TextureFormat.RGB24,false);
            // A failed decode leaves lastFrame unchanged, so the view can still go black after 2
            // seconds.
            if(!receivedTexture.LoadImage(jpeg))continue;
            lastFrame=now;if(screen)screen.texture=receivedTexture;
        }
    }
    private IEnumerator Capture()
    {
        capturing=true;
        // Waiting for the end of the frame makes the camera's output for this frame complete
        // before it is read.
        yield return new WaitForEndOfFrame();
        try
        {
            // Dead players never stream. The watcher check is repeated because the list can empty
            // while the coroutine waits.
            var camera=GameDirector.instance?.MainCamera;if(camera==null||watchers.Count==0||Local.Dead)yield break;
            // Allocated once and reused. Dispose releases the buffer and both textures.
            if(buffer==null){buffer=new RenderTexture(320,180,16);buffer.Create();captureTexture=new Texture2D(320,180,TextureFormat.RGB24,false);}
            var saved=camera.targetTexture;var savedActive=RenderTexture.active;
            try
            {
                // A camera that already renders into a texture is copied. Otherwise it is pointed
                // at the buffer for a single render.
                if(saved!=null)Graphics.Blit(saved,buffer);
                else {camera.targetTexture=buffer;
                    camera.Render();}
                // ReadPixels reads from the active RenderTexture, so the buffer must be made
                // active first.
                RenderTexture.active=buffer;
                captureTexture.ReadPixels(new Rect(0,0,320,180),0,0);
                captureTexture.Apply(false);
            }
            finally {camera.targetTexture=saved;
                RenderTexture.active=savedActive;}
            var jpeg=captureTexture.EncodeToJPG(45);
            // sequence increases by one per captured frame. The same packets go to every watcher
            // still allowed.
            var packets=MediaPackets.Image(round,sequence++,jpeg).ToArray();
            foreach(var id in watchers.Keys.Where(id=>CanWatch(id,plugin.Race.Net.Self)).ToArray())
                foreach(var packet in packets)SteamNetworking.SendP2PPacket(ulong.Parse(id),packet,packet.Length,Channel,P2PSend.Unreliable);
        }
        catch(Exception e){plugin.LogMessage("Spectator capture unavailable: "+e.GetType().Name);watchers.Clear();nextCapture=Transport.Now+10;}
        finally{capturing=false;}
    }
    public void Render()
    {
        // The overlay stays hidden while not watching, while the native menu is open, or while the
        // loading screen is active.
        if(!Watching||ResultButtons.NativeMenuOpen||(LoadingUI.instance!=null&&LoadingUI.instance.gameObject.activeInHierarchy))
        {if(root)root.gameObject.SetActive(false);return;}
        if(root==null)
        {
            // The overlay is built only once BigMessageUI text and the HUD canvas exist, and it
            // reuses that text's font. Until then nothing is drawn.
            var native=BigMessageUI.instance?.GetComponent<TextMeshProUGUI>();if(native==null||HUDCanvas.instance==null)return;
            root=new GameObject("ScoreRace Spectator",typeof(RectTransform),typeof(Canvas)).GetComponent<RectTransform>();
            root.SetParent(HUDCanvas.instance.transform,false);root.gameObject.layer=native.gameObject.layer;
            root.anchorMin=Vector2.zero;root.anchorMax=Vector2.one;root.offsetMin=root.offsetMax=Vector2.zero;
            var canvas=root.GetComponent<Canvas>();canvas.overrideSorting=true;canvas.sortingOrder=80;
            var viewObject=new GameObject("Live view",typeof(RectTransform),typeof(RawImage));viewObject.transform.SetParent(root,false);
            viewObject.layer=root.gameObject.layer;screen=viewObject.GetComponent<RawImage>();screen.raycastTarget=false;screen.color=Color.white;
            label=new(root,native,"");previous=new(root,native,"< PLAYER");next=new(root,native,"PLAYER >");
            results=new(root,native,"RESULTS [F1]");
        }
        root.gameObject.SetActive(true);
        // Layout numbers are for a 720-unit-high screen. At 1080 the scale is 1.5, so y -300 sits
        // 450 units below center.
        float scale=root.rect.height/720;
        screen.rectTransform.pivot=new(0.5f,0.5f);screen.rectTransform.anchorMin=screen.rectTransform.anchorMax=new(.5f,.5f);
        // Width is 16:9 of the root height, capped at the root width. Example: a 1280x1080 root
        // gives min(1280, 1920) = 1280.
        screen.rectTransform.sizeDelta=new(Math.Min(root.rect.width,root.rect.height*16/9),root.rect.height);
        // With no new frame for 2 seconds the view turns black, so a stale image is never shown.
        screen.texture=receivedTexture;screen.color=Transport.Now-lastFrame<2?Color.white:Color.black;
        label.Place(0,300,980,60,27,scale);
        label.Label.text=target.Length==0?"WAITING FOR A PLAYER TO SPECTATE":
            "SPECTATING "+(Presence(target)?.Name??target)+(Transport.Now-lastFrame>=2?" - CONNECTING":"");
        label.Draw(input:false);
        previous.Place(-320,-300,280,58,27,scale);next.Place(320,-300,280,58,27,scale);results.Place(0,-300,290,58,27,scale);
        // Stepping is disabled unless at least two targets exist.
        if(previous.Draw(enabled:Targets.Length>1))Select(-1);
        if(next.Draw(enabled:Targets.Length>1))Select(1);
        if(results.Draw())
        {
            // F1 can turn watching back on only while watching is allowed.
            preferWatch=false;Watching=false;
        }
    }
    public void Dispose()
    {
        if(root!=null)UnityEngine.Object.Destroy(root.gameObject);
        // Release frees the GPU memory before the object itself is destroyed.
        if(buffer!=null){buffer.Release();UnityEngine.Object.Destroy(buffer);}
        if(captureTexture!=null)UnityEngine.Object.Destroy(captureTexture);
        if(receivedTexture!=null)UnityEngine.Object.Destroy(receivedTexture);
        Watching=false;root=null;buffer=null;captureTexture=receivedTexture=null;watchers.Clear();peers.Clear();
    }
}
/// <summary>
/// A background Image with a centered TextMeshPro label. Raycasts are off, so clicks come from
/// polling the mouse in Draw rather than from the event system.
/// </summary>
internal sealed class SimpleButton
{
    public RectTransform Rect; public Image Background; public TextMeshProUGUI Label;
    private readonly NativeButtonVisual visual=new();private float scale=1;
    public SimpleButton(RectTransform root,TextMeshProUGUI native,string text)
    {
        var backgroundObject=new GameObject(text,typeof(RectTransform),typeof(Image));backgroundObject.transform.SetParent(root,false);backgroundObject.layer=root.gameObject.layer;
        Rect=backgroundObject.GetComponent<RectTransform>();Background=backgroundObject.GetComponent<Image>();Background.raycastTarget=false;
        var textObject=new GameObject("Label",typeof(RectTransform),typeof(TextMeshProUGUI));textObject.transform.SetParent(backgroundObject.transform,false);textObject.layer=backgroundObject.layer;
        Label=textObject.GetComponent<TextMeshProUGUI>();Label.font=native.font;Label.fontSharedMaterial=native.fontSharedMaterial;Label.text=text;
        // Rich text is off, so player names are shown literally. The label fills the button less 5
        // units on each side.
        Label.richText=false;Label.raycastTarget=false;Label.alignment=TextAlignmentOptions.Center;Label.enableWordWrapping=false;Label.overflowMode=TextOverflowModes.Overflow;Label.rectTransform.anchorMin=Vector2.zero;Label.rectTransform.anchorMax=Vector2.one;Label.rectTransform.offsetMin=new(5,0);Label.rectTransform.offsetMax=new(-5,0);
    }
    public void Place(float x,float y,float width,float height,float size,float scale)
    {
        this.scale=scale;
        // Position is measured from the parent's center, and position, size and font are
        // multiplied by scale. The scale is also stored for visual.Draw.
        Rect.pivot=Rect.anchorMin=Rect.anchorMax=new(.5f,.5f);Rect.anchoredPosition=new Vector2(x,y)*scale;Rect.sizeDelta=new Vector2(width,height)*scale;Label.fontSize=size*scale;
    }
    /// <summary>
    /// Never true while the app is unfocused. On an overlay root canvas it tests the mouse
    /// directly. Otherwise it maps the game's UI mouse position through the menu cursor's parent
    /// into this rect, and returns false when there is no menu cursor.
    /// </summary>
    public bool Over()
    {
        if(!Application.isFocused)
            return false;
        var canvas=Rect.GetComponentInParent<Canvas>();
        if(canvas!=null&&canvas.rootCanvas.renderMode==RenderMode.ScreenSpaceOverlay)
            return RectTransformUtility.RectangleContainsScreenPoint(Rect,Input.mousePosition);
        if(MenuCursor.instance?.transform.parent is not {} cursorParent)
            return false;
        var bounds=Rect.rect;
        return bounds.Contains(Rect.InverseTransformPoint(cursorParent.TransformPoint(SemiFunc.UIMousePosToUIPos())));
    }
    public bool Draw(bool selected=false,bool enabled=true,
        bool input=true,bool? focused=null)
    {
        // A focused value overrides the hover test. A disabled button is never hovered or pressed.
        bool over=enabled&&(focused??(input&&Over()));
        if(input&&enabled&&Application.isFocused)
        {CursorManager.instance?.Unlock(0.2f);MenuCursor.instance?.Show();MenuPointerOverlay.Request();}
        // Draw must run every frame, because GetMouseButtonDown is true only on the frame the left
        // button goes down.
        bool pressed=input&&over&&Input.GetMouseButtonDown(0);
        visual.Draw(Background,Label,selected,enabled,over,pressed,scale,input||focused.HasValue);
        return pressed;
    }
}
