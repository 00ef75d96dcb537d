/*
 * Installs Harmony hooks that let a race take over a game session. While a race is active, the
 * hooks block saving, the native start and level changes, and they suppress input, AI, damage and
 * healing during a freeze. They also pass menu, lobby, network, voice, revive, health and delivery
 * events to the plugin's race, team, voice and lobby objects. Install resolves every target method
 * and named field before any race runs, and it throws when a target is absent. Most prefixes
 * return bool: true lets the game method run, false skips it. Tracking pairs pass data from prefix
 * to postfix or finalizer through Harmony's __state, and any accounting exception becomes
 * P.Race.Fail instead of propagating.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ZALDEDEX.ScoreRace.Core;
namespace ZALDEDEX.ScoreRace;
internal static class Patches{
 /// <summary>
 /// Depth of nested Hurt calls on the local player's health: HurtBefore stores the current value as
 /// __state and increments it, and HurtFinally decrements it without going below zero.
 /// </summary>
 private static int hurtDepth;
 private static Plugin P=>Plugin.Instance;
 /// <summary>
 /// False means no plugin instance or no active game, and most prefixes then return true so the
 /// native game runs unchanged.
 /// </summary>
 public static bool Isolated=>P!=null&&P.Game.Active;
 /// <summary>
 /// A frozen race: Input, AI, heal, death and damage prefixes return false while this holds.
 /// </summary>
 public static bool Hold=>Isolated&&P.Game.Frozen;
 public static void Install(Harmony h){
  foreach(string n in new[]{"SaveGame","SaveFileSave","SaveFileDelete"})
   Hook(typeof(StatsManager),n, "Save");
  Hook(typeof(StatsManager),"SaveFileCreate","SaveCreate");
  // Hook always installs a prefix, so postfix-only patches like this one call h.Patch directly.
  h.Patch(AccessTools.Method(typeof(BuildName),"Start"),postfix:new HarmonyMethod(typeof(Patches),nameof(TitleVersion)));
  // Priority.Last makes this postfix run after other postfixes on MenuPageMain.Start, so the title
  // customisation is applied last.
  h.Patch(AccessTools.Method(typeof(MenuPageMain),"Start"),postfix:new HarmonyMethod(typeof(Patches),nameof(MainMenuReady)){priority=Priority.Last});
  Hook(typeof(MenuPageRegions),"PickRegion","RegionPicked");
  // Both singleplayer entry points share one prefix, so either path is redirected into a race
  // start.
  Hook(typeof(MenuPageMain),"ButtonEventSinglePlayer","Singleplayer");
  Hook(typeof(SemiFunc),"MenuActionSingleplayerGame","Singleplayer");
  Hook(typeof(SemiFunc),"MenuActionHostGame","NativeHost");
  Hook(typeof(MenuPageLobby),"ButtonStart","LobbyStart");
  Hook(typeof(MenuPageEsc),"ButtonEventQuitToMenu","QuitToMenu");
  Hook(typeof(MenuPageEsc),"ButtonEventQuit","QuitGame");
  Hook(typeof(DataDirector),"SaveDeleteCheck","Save");
  Hook(typeof(NetworkManager),"OnMasterClientSwitched","MasterChanged");
  // These connection callbacks are skipped while a race is active or while teams are connecting.
  foreach(string n in new[]{
   nameof(NetworkConnect.OnConnectedToMaster),nameof(NetworkConnect.OnJoinedRoom),
   nameof(NetworkConnect.OnCreateRoomFailed),nameof(NetworkConnect.OnDisconnected),
   nameof(NetworkConnect.OnDestroy)})Hook(typeof(NetworkConnect),n,"TeamNetwork");
  Hook(typeof(NetworkConnect),nameof(NetworkConnect.TryJoiningRoom),"LobbyJoin");
  Hook(typeof(NetworkConnect),"OnJoinRoomFailed","LobbyJoinFailed");
  // OnJoinedRoom also has the TeamNetwork prefix from the loop above; Harmony still runs postfixes
  // when a prefix skips the original, so LobbyJoined fires in both cases.
  h.Patch(AccessTools.Method(typeof(NetworkConnect),"OnJoinedRoom"),postfix:new HarmonyMethod(typeof(Patches),nameof(LobbyJoined)));
  Hook(typeof(GameManager),nameof(GameManager.SetMaxPlayers),"LobbyMaximum");
  Hook(typeof(SteamManager),"LockLobby","LobbyLock");
  Hook(typeof(PlayerAvatar),"Revive","TeamRevive");
  Hook(typeof(PlayerAvatar),"ReviveRPC","TeamReviveRpc","TeamRevived");
  Hook(typeof(EnemyParent),"Despawn","TeamDespawn");
  // The same gate runs after both Update and LateUpdate, so it is applied again after each native
  // voice pass.
  h.Patch(AccessTools.Method(typeof(PlayerVoiceChat),"Update"),postfix:new HarmonyMethod(typeof(Patches),nameof(VoiceGate)));
  h.Patch(AccessTools.Method(typeof(PlayerVoiceChat),nameof(PlayerVoiceChat.LateUpdate)),postfix:new HarmonyMethod(typeof(Patches),nameof(VoiceGate)));
  Hook(typeof(NetworkManager),nameof(NetworkManager.OnDisconnected),"Network");
  Hook(typeof(GameDirector),nameof(GameDirector.SetStart),"SetStart");
  Hook(typeof(RunManager),"ChangeLevel","ChangeLevel");
  Hook(typeof(ItemManager),"GetPurchasedItems","Purchase");
  Hook(typeof(ChargingStation),"ChargeAreaCheck","Input");
  Hook(typeof(PunManager),"TruckPopulateItemVolumes","Spawn");
  // The finalizer lets hurtDepth be decremented even when Hurt throws.
  Hook(typeof(PlayerHealth),nameof(PlayerHealth.Hurt),"HurtBefore","HurtAfter","HurtFinally");
  Hook(typeof(PlayerHealth),nameof(PlayerHealth.Death),"DeathBefore","DeathAfter");
  Hook(typeof(PlayerHealth),"Heal","HealBefore");
  Hook(typeof(PlayerAvatar),"PlayerDeathRPC","DeathNotice");
  // Prefix and finalizer bracket enemy group creation; the finalizer runs on success and on
  // exception and reports which one happened.
  Hook(typeof(LevelGenerator),"EnemySpawn",nameof(EnemyGroupBegin),null,nameof(EnemyGroupEnd));
  // BoxAlways is a prefix that always returns true; it fills Hook's required prefix where only the
  // postfix matters.
  Hook(typeof(EnemyParent),nameof(EnemyParent.Awake),"BoxAlways",nameof(EnemyCreated));
  Hook(typeof(EnemyHealth),"DeathImpulseRPC","BoxAlways",nameof(EnemyDefeated));
  Hook(typeof(EnemyHealth),nameof(EnemyHealth.OnSpawn),"BoxAlways",nameof(EnemySpawned));
  Hook(typeof(CosmeticWorldObject),"ExtractRPC","CosmeticBefore","CosmeticAfter");
  // Both haul-destroy methods raise ExtractionDepth for their duration, so DestroyPhysGrabObject
  // calls made inside them count as deliveries.
  foreach(string name in new[]
   {"DestroyTheFirstPhysObjectsInHaulList","DestroyAllPhysObjectsInHaulList"}
  )Hook(typeof(ExtractionPoint),name,nameof(DeliveryBegin),null,nameof(DeliveryEnd));
  // Brackets tax-return spawning so the valuables it creates can be excluded from the ledger.
  Hook(typeof(ExtractionPoint),"SpawnTaxReturn",nameof(TaxReturnBegin),null,nameof(TaxReturnEnd));
  Hook(typeof(ValuableObject),"Awake","BoxAlways",nameof(ValuableAwake));
  Hook(typeof(PhysGrabObject),nameof(PhysGrabObject.DestroyPhysGrabObject),"DeliveryBefore","DeliveryAfter");
  Hook(typeof(ItemValuableBox),nameof(ItemValuableBox.StartAbsorbLocal),nameof(BoxAbsorbBefore),nameof(BoxAbsorbAfter));
  Hook(typeof(ItemValuableBox),nameof(ItemValuableBox.UpdateAbsorptions),nameof(BoxUpdateBefore),nameof(BoxUpdateAfter));
  Hook(typeof(ItemValuableBox),nameof(ItemValuableBox.UpdateValueRPC),nameof(BoxValueBefore),nameof(BoxValueAfter));
  Hook(typeof(ItemValuableBox),"TriggerExtracting","BoxAlways",nameof(BoxExtractReady));
  Hook(typeof(ItemValuableBox),"OnExtracted","BoxAlways",nameof(BoxExtracted));
  Hook(typeof(ItemValuableBox),"CancelExtraction","BoxAlways",nameof(BoxCancel));
  Hook(typeof(ItemValuableBox),"ExplodeValuableBox","BoxAlways",nameof(BoxDestroyed));
  // The same freeze guard covers the per-frame update and the spawn timer.
  Hook(typeof(PhysGrabObjectImpactDetector),"Update",nameof(SpawnProtection));
  Hook(typeof(PhysGrabObjectImpactDetector),
   nameof(PhysGrabObjectImpactDetector.IndestructibleSpawnTimer),
   nameof(SpawnProtection));
  foreach(Type t in new[]{typeof(ValuableCocktail),typeof(ValuableTray)})Hook(t,"Update","Input");
  foreach(string n in new[]{"Break","BreakRPC","DestroyObject","DestroyObjectRPC"})
   Hook(typeof(PhysGrabObjectImpactDetector),n,nameof(ValuableDamage));
  // Only parameterless Update/FixedUpdate methods declared directly on each type are hooked; a
  // type without one is skipped.
  foreach(Type t in new[]{typeof(PlayerController),typeof(PhysGrabber)})
   foreach(string n in new[]{"Update","FixedUpdate"})
    if(t.GetMethod(n,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly,null,Type.EmptyTypes,null)!=null)
     Hook(t,n,"Input");
  // Scans the game assembly for every MonoBehaviour whose name starts with "Enemy" (ordinal,
  // case-sensitive) and puts the AI prefix on each declared Update, FixedUpdate or LateUpdate; a
  // type declaring two of them gets two hooks.
  foreach(Type t in typeof(Enemy).Assembly.GetTypes().Where(t=>t.Name.StartsWith("Enemy",StringComparison.Ordinal)&&typeof(MonoBehaviour).IsAssignableFrom(t))){
   foreach(string n in new[]{"Update","FixedUpdate","LateUpdate"})
    if(t.GetMethod(n,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly,null,Type.EmptyTypes,null)!=null)
     Hook(t,n,"AI");
  }
  // Each named field the plugin uses is passed to Access.Field here, during install.
  foreach((Type t,string f)in new[]{
   (typeof(SteamManager),"currentLobby"),(typeof(PlayerHealth),"health"),
   (typeof(PlayerHealth),"maxHealth"),(typeof(ValuableObject),"dollarValueSet"),
   (typeof(ValuableObject),"dollarValueOriginal"),(typeof(ValuableObject),"dollarValueCurrent"),
   (typeof(PhysGrabObjectImpactDetector),"indestructibleSpawnTimer"),
   (typeof(PhysGrabObjectImpactDetector),"impulseTimerDeactivateImpacts"),
   (typeof(RoundDirector),"totalHaul"),(typeof(RoundDirector),"haulGoal"),
   (typeof(RoundDirector),"haulGoalMax"),
   (typeof(RoundDirector),"extractionPoints"),
   (typeof(StatsManager),"takenItemNames"),(typeof(StatsManager),"saveFileReady")})
   Access.Field(t,f);
  foreach(string n in new[]{
   "restarting","restartingDone","waitToChangeScene","lobbyJoin","levelFailed","gameOver","allPlayersDead",
   "masterSwitched","levelIsShop",
   "runLives","runStarted","levelPrevious","previousRunLevel","loadLevel","saveLevel"
   ,"cosmeticWorldObjectCooldown","cosmeticWorldObjectBadLuckCount","enemiesSpawnedToDelete"})
   Access.Field(typeof(RunManager),n);
  foreach(string n in new[]{nameof(ChargingStation.chargeTotal),nameof(ChargingStation.chargeInt),nameof(ChargingStation.chargeFloat)})
   Access.Field(typeof(ChargingStation),n);
  Access.Field(typeof(NotValuableObject),nameof(NotValuableObject.healthCurrent));
  Access.Field(typeof(RoundDirector),"cosmeticWorldObjectsExtracted");
  foreach((Type t,string f)in new[]{
   (typeof(MenuPageRegions),"type"),(typeof(MenuButton),"originalButtonPosition"),
   (typeof(MenuButton),"disabled"),
   (typeof(MenuPageMain),"tutorialButtonBlinkActive"),(typeof(MenuPage),"selectableElements"),
   (typeof(MenuPage),"bottomElementYPos"),(typeof(StatsManager),"saveFileCurrent"),
   (typeof(DataDirector),"networkRegion")})Access.Field(t,f);
  // Only the method's presence is checked; install throws if it cannot be found.
  if(AccessTools.Method(typeof(StatsManager),nameof(StatsManager.PlayersAddAll))==null)
   throw new MissingMethodException("StatsManager.PlayersAddAll");
  Access.Field(typeof(MenuManager),"currentMenuPage");Access.Field(typeof(MenuPage),"currentPageState");
  Access.Field(typeof(MenuPageLobby),"joiningPlayer");Access.Field(typeof(MoonUI),nameof(MoonUI.state));
  Access.Field(typeof(PlayerController),nameof(PlayerController.JumpExtra));
  Access.Field(typeof(PlayerTumble),nameof(PlayerTumble.tumbleLaunch));
  foreach(string n in new[]{"upgradeCrouchRest","upgradeTumbleWings","upgradeTumbleClimb","tumble"})
   Access.Field(typeof(PlayerAvatar),n);
  Access.Field(typeof(EnemyHealth),"dead");
  foreach((Type t,string f)in new[]{
   (typeof(PlayerAvatar),"deadSet"),(typeof(PlayerAvatar),"playerDeathHead"),
   (typeof(Enemy),"MasterClient"),(typeof(DataDirector),"toggleMute"),
   (typeof(DataDirector),"networkPassword"),
   (typeof(AudioManager),"pushToTalk"),(typeof(SessionManager),"micDeviceCurrent"),
   (typeof(NetworkConnect),"RoomName"),(typeof(GameManager),"connectRandom")})
   Access.Field(t,f);
  foreach(string n in new[]{"recorder","playerAvatar","audioSource","microphoneEnabled","microphoneVolumeMultiplier","isTalking"})
   Access.Field(typeof(PlayerVoiceChat),n);
  foreach(string n in new[]{"voice","inputSource"})Access.Field(typeof(Photon.Voice.Unity.Recorder),n);
  Access.Field(typeof(ItemValuableBox),nameof(ItemValuableBox.activeAbsorptions));
  // The nested private type is looked up by name, and install throws if it is absent, so its
  // fields can be registered next.
  Type absorbingType=typeof(ItemValuableBox).GetNestedType("AbsorbingValuable",BindingFlags.NonPublic)
   ?? throw new MissingMemberException("ItemValuableBox.AbsorbingValuable");
  foreach(string n in new[]{"meshCopy","timer","effectiveDuration","valueToAdd"})Access.Field(absorbingType,n);
  // Voice frames are intercepted in both sample formats, float and short, before Photon pushes
  // them.
  h.Patch(AccessTools.Method(typeof(Photon.Voice.LocalVoiceFramed<float>),"PushData"),
   prefix:new HarmonyMethod(typeof(Patches),nameof(VoiceInputFloat)));
  h.Patch(AccessTools.Method(typeof(Photon.Voice.LocalVoiceFramed<short>),"PushData"),
   prefix:new HarmonyMethod(typeof(Patches),nameof(VoiceInputShort)));
  foreach(string n in new[]{"OnSelect","RegisterHover","ProcessHover"})
   Hook(typeof(MenuButton),n,"LobbyPanelInput");
  Determinism.Install(h);
  // Resolves the target or throws MissingMethodException with the type and method names, then
  // patches with the required prefix and the optional postfix and finalizer; the transpiler slot
  // is always null.
  void Hook(Type type,string methodName,string prefix,string postfix=null,string finalizer=null){
   MethodInfo method=AccessTools.Method(type,methodName)??throw new MissingMethodException(type.Name,methodName);
   h.Patch(method,new HarmonyMethod(typeof(Patches),prefix),
    postfix==null?null:new HarmonyMethod(typeof(Patches),postfix),
    null,finalizer==null?null:new HarmonyMethod(typeof(Patches),finalizer));}}
 /// <summary>
 /// Tracking starts only while the race is Generating; otherwise __state is null and EnemyGroupEnd
 /// does nothing.
 /// </summary>
 public static bool EnemyGroupBegin(EnemySetup enemySetup,out HuntTracker.Spawn __state){
  __state=Isolated&&P.Race.State==Phase.Generating?P.Game.Hunts.Begin(enemySetup):null;return true;}
 /// <summary>
 /// Success is reported as "no exception", and returning __exception unchanged lets an original
 /// exception propagate as before.
 /// </summary>
 public static Exception EnemyGroupEnd(Exception __exception,HuntTracker.Spawn __state){
  if(__state!=null)try{P.Game.Hunts.End(__state,__exception==null);}
  catch(Exception e){P.Race.Fail("Enemy group accounting: "+e.Message,true);}
  return __exception;}
 public static void EnemyCreated(EnemyParent __instance){
  if(Isolated&&P.Race.State==Phase.Generating)P.Game.Hunts.Created(__instance);}
 public static void EnemySpawned(EnemyHealth __instance){if(CountingDelivery)DeliveryGuard(()=>P.Game.Hunts.Spawned(__instance));}
 public static void EnemyDefeated(EnemyHealth __instance){if(CountingDelivery)DeliveryGuard(()=>P.Game.Hunts.Defeated(__instance));}
 /// <summary>
 /// With teams enabled, only the authority client records deliveries and enemy events, so the same
 /// event is not counted on every client.
 /// </summary>
 private static bool CountingDelivery=>Isolated&&P.Race.State==Phase.Running&&
  (!P.Teams.Enabled||P.Teams.Authority);
 private static DeliveryTracker Deliveries=>P.Game.Deliveries;
 /// <summary>
 /// Runs one accounting step and flushes team state; any exception ends the race through Fail
 /// instead of escaping into game code.
 /// </summary>
 private static void DeliveryGuard(Action action){
  try{action();if(P.Teams.Enabled)P.Teams.Flush();}
  catch(Exception e){P.Race.Fail("Delivery accounting: "+e.Message,true);}}
 /// <summary>
 /// Snapshots every ValuableObject before tax-return spawning; for example, 10 before and 12 after
 /// means the 2 new objects are excluded in TaxReturnEnd.
 /// </summary>
 public static bool TaxReturnBegin(out ValuableObject[] __state){
  __state=CountingDelivery?UnityEngine.Object.FindObjectsOfType<ValuableObject>():null;
  if(__state!=null)Deliveries.TaxReturnDepth++;
  return true;}
 public static Exception TaxReturnEnd(Exception __exception,ValuableObject[] __state){
  if(__state!=null){
   Deliveries.TaxReturnDepth--;
   // The objects that are not in the snapshot are the ones the spawn call created.
   foreach(ValuableObject created in UnityEngine.Object.FindObjectsOfType<ValuableObject>().Except(__state))
    Deliveries.Ledger.Exclude(TeamRuntime.ObjectId(created));
   if(P.Teams.Enabled)P.Teams.Flush();}
  return __exception;}
 /// <summary>
 /// While TaxReturnDepth is above zero, valuables are excluded as soon as they wake, during the
 /// spawn call itself.
 /// </summary>
 public static void ValuableAwake(ValuableObject __instance){
  if(Isolated&&Deliveries.TaxReturnDepth>0)Deliveries.Ledger.Exclude(TeamRuntime.ObjectId(__instance));}
 public static bool DeliveryBegin(out bool __state){__state=CountingDelivery;
  if(__state)Deliveries.ExtractionDepth++;return true;}
 public static Exception DeliveryEnd(Exception __exception,bool __state){
  if(__state)Deliveries.ExtractionDepth--;return __exception;}
 /// <summary>
 /// The source and value are read before the object is destroyed, while the ValuableObject
 /// component is still there; the cast truncates, so 1234.9 is recorded as 1234.
 /// </summary>
 public static bool DeliveryBefore(PhysGrabObject __instance,out (int Source,long Value)? __state){
  __state=null;
  if(CountingDelivery&&Deliveries.ExtractionDepth>0){
   try{ValuableObject valuable=__instance.GetComponent<ValuableObject>();
    if(valuable!=null)__state=(Deliveries.Source(valuable),(long)Access.Read<float>(valuable,"dollarValueCurrent"));
   }catch(Exception e){P.Race.Fail("Delivery accounting: "+e.Message,true);}}
  return true;}
 /// <summary>
 /// CountingDelivery is checked again because the race state can change during the destroy call.
 /// </summary>
 public static void DeliveryAfter((int Source,long Value)? __state){
  if(CountingDelivery&&__state!=null)DeliveryGuard(()=>
   Deliveries.Ledger.Extract(__state.Value.Source,__state.Value.Value));}
 /// <summary>
 /// Unlike the other box hooks, absorption is tracked whenever the race is Running, including on
 /// team clients that are not the authority.
 /// </summary>
 public static bool BoxAbsorbBefore(ItemValuableBox __instance,
  PhysGrabObject target,out DeliveryTracker.AbsorbStart __state){
  __state=null;
  if(Isolated&&P.Race.State==Phase.Running)
   try{__state=Deliveries.BeforeAbsorb(__instance,target);}
   catch(Exception e){P.Race.Fail("Delivery accounting: "+e.Message,true);}
  return true;}
 public static void BoxAbsorbAfter(ItemValuableBox __instance,
  DeliveryTracker.AbsorbStart __state){
  if(Isolated&&P.Race.State==Phase.Running&&__state!=null)
   DeliveryGuard(()=>Deliveries.AfterAbsorb(__instance,__state));}
 public static bool BoxUpdateBefore(ItemValuableBox __instance,out DeliveryTracker.BoxUpdate __state){
  __state=null;
  if(CountingDelivery)
   try{__state=Deliveries.BeforeUpdate(__instance);}
   catch(Exception e){P.Race.Fail("Delivery accounting: "+e.Message,true);}
  return true;}
 public static void BoxUpdateAfter(ItemValuableBox __instance,
  DeliveryTracker.BoxUpdate __state){
  if(CountingDelivery&&__state!=null)DeliveryGuard(()=>Deliveries.AfterUpdate(__instance,__state));}
 /// <summary>
 /// Captures the box value before the RPC so the postfix can report the old and new values.
 /// </summary>
 public static bool BoxValueBefore(ItemValuableBox __instance,out float __state){
  __state=__instance.CurrentValue;return true;}
 public static void BoxValueAfter(ItemValuableBox __instance,float __state){
  if(CountingDelivery)Deliveries.Ledger.ValueReduced(
   TeamRuntime.ObjectId(__instance),__state,__instance.CurrentValue);}
 public static bool BoxAlways(){return true;}
 public static void BoxExtractReady(ItemValuableBox __instance){
  if(CountingDelivery)Deliveries.Ledger.BeginBoxExtraction(TeamRuntime.ObjectId(__instance));}
 public static void BoxExtracted(ItemValuableBox __instance){
  // A box counts as extracted only inside an ExtractionDepth bracket.
  if(CountingDelivery&&Deliveries.ExtractionDepth>0)
   Deliveries.Ledger.ExtractBox(TeamRuntime.ObjectId(__instance),__instance.ExtractionValue);}
 public static void BoxCancel(ItemValuableBox __instance){
  if(CountingDelivery)Deliveries.Ledger.CancelBoxExtraction(
   TeamRuntime.ObjectId(__instance),__instance.CurrentValue);}
 public static void BoxDestroyed(ItemValuableBox __instance){
  if(CountingDelivery)Deliveries.Ledger.DestroyBox(TeamRuntime.ObjectId(__instance));}
 /// <summary>
 /// During a freeze, the object's indestructible window is renewed for 0.1 seconds and the native
 /// impact update is skipped, so nothing breaks while held.
 /// </summary>
 public static bool SpawnProtection(PhysGrabObjectImpactDetector __instance){
  if(!Hold)return true;
  PhysGrabObject grabObject=__instance.GetComponent<PhysGrabObject>();
  if(grabObject!=null)grabObject.OverrideIndestructible(.1f);
  return false;}
 /// <summary>
 /// During a freeze, break and destroy are skipped only for objects with a ValuableObject; other
 /// objects still break.
 /// </summary>
 public static bool ValuableDamage(PhysGrabObjectImpactDetector __instance){
  return!Hold||__instance.GetComponent<ValuableObject>()==null;}
 /// <summary>
 /// A void prefix never skips the original; it only fills __state for CosmeticAfter.
 /// </summary>
 public static void CosmeticBefore(CosmeticWorldObject __instance,out CosmeticTracker.Pending __state){
  __state=null;if(!CountingDelivery)return;
  try{__state=P.Game.Cosmetics.BeforeExtract(__instance);}
  catch(Exception e){P.Race.Fail("Cosmetic extraction: "+e.Message,true);}}
 public static void CosmeticAfter(CosmeticTracker.Pending __state){
  if(!CountingDelivery)return;
  try{P.Game.Cosmetics.AfterExtract(__state);if(P.Teams.Enabled)P.Teams.Flush();}
  catch(Exception e){P.Race.Fail("Cosmetic extraction: "+e.Message,true);}}
 public static void TitleVersion(BuildName __instance){
  try{RaceHud.AddTitleVersion(__instance);}catch(Exception e){Plugin.Log.LogError("Title version label failed: "+e);}}
 /// <summary>
 /// Saving runs only outside a race and only when the game is not protected.
 /// </summary>
 public static bool Save(){return!Isolated&&!P.Game.Protected;}
 public static bool SaveCreate(){return!Isolated&&!P.Game.Protected;}
 /// <summary>
 /// Once the plugin is ready, the native singleplayer start is replaced by a race start request.
 /// </summary>
 public static bool Singleplayer(){if(!P.Ready)return true;SemiFunc.MainMenuSetSingleplayer();P.Race.RequestNativeStart(true);return false;}
 public static void MainMenuReady(MenuPageMain __instance){try{NativeMenus.CustomizeTitle(__instance);}catch(Exception e){Plugin.Log.LogError("Main menu update failed: "+e);}}
 public static bool RegionPicked(MenuPageRegions __instance,string _region)
  =>NativeMenus.PickRegion(__instance,_region);
 public static bool NativeHost(){
  if(!P.Ready)return true;
  try{P.Game.OpenPrivateLobby();}
  catch(Exception e){Plugin.Log.LogError("Private lobby setup failed: "+e);
   P.Race.Fail("Private lobby setup failed.",true);}
  return false;}
 /// <summary>
 /// Once the plugin is ready, the native lobby start never runs: it is ignored while the team panel
 /// is open or a player is joining, and otherwise it requests a race start.
 /// </summary>
 public static bool LobbyStart(MenuPageLobby __instance){if(!P.Ready)return true;
  if(TeamLobbyUI.Open)return false;
  if(Access.Read<bool>(__instance,"joiningPlayer"))return false;
  P.Race.RequestNativeStart(false);return false;}
 /// <summary>
 /// After a finished race, the exit goes through result selection; in other phases it exits the
 /// race.
 /// </summary>
 public static bool QuitToMenu(){if(!P.Game.Active)return true;
  if(P.Race.State==Phase.Finished){P.Race.SelectResult(ResultAction.MainMenu);MenuManager.instance.PageCloseAll();}
  else P.Race.Exit();return false;}
 public static bool QuitGame(){if(!P.Game.Active)return true;Application.Quit();return false;}
 /// <summary>
 /// Teams are notified first. Native handling then runs only outside a race, and never while the
 /// race is Preparing.
 /// </summary>
 public static bool MasterChanged(){
  if(P.Teams.Enabled)P.Teams.MasterChanged();
  return!Isolated&&P.Race.State!=Phase.Preparing;}
 public static bool LobbyJoin(NetworkConnect __instance)
  =>LobbyCapacity.Join(__instance);
 public static bool LobbyJoinFailed(NetworkConnect __instance,short returnCode)
  =>LobbyCapacity.Failed(__instance,returnCode);
 public static void LobbyJoined(){LobbyCapacity.Joined();}
 /// <summary>
 /// While spectators are accepted, locking the lobby is replaced by opening it to spectators.
 /// </summary>
 public static bool LobbyLock(){
  if(P.Race.AcceptingSpectators){
   P.Race.OpenSpectatorLobby();
   return false;
  }
  return true;
 }
 public static bool LobbyMaximum(GameManager __instance)
  =>LobbyCapacity.SetMaximum(__instance);
 public static bool Network(){return!Isolated&&P.Race.State!=Phase.Preparing;}
 /// <summary>
 /// The native start runs outside a race, when the game allows it, or while exiting.
 /// </summary>
 public static bool SetStart(){return!Isolated||P.Game.AllowStart||P.Race.State==Phase.Exiting;}
 public static bool Input(){return!Hold;}
 public static bool AI(){return!Hold;}
 /// <summary>
 /// During a race, native purchasing is replaced by the plugin's own; a failure ends the race.
 /// </summary>
 public static bool Purchase(){if(!Isolated||P.Race.State==Phase.Exiting)return true;
  try{P.Game.PurchaseItems();}catch(Exception e){P.Race.Fail(e.Message,true);}return false;}
 public static bool Spawn(){if(!Isolated||P.Race.State==Phase.Exiting)return true;
  try{P.Game.SpawnItems();}catch(Exception e){P.Race.Fail(e.Message,true);}return false;}
 /// <summary>
 /// With no voice handler, true lets Photon push the frame unchanged.
 /// </summary>
 public static bool VoiceInputFloat(object __instance,float[] buf)
  =>P.Voice==null||P.Voice.Input(__instance,buf);
 public static bool VoiceInputShort(object __instance,short[] buf)
  =>P.Voice==null||P.Voice.Input(__instance,buf);
 public static bool LobbyPanelInput()=>!TeamLobbyUI.Open;
 public static bool TeamNetwork()=>!Isolated&&!P.Teams.Connecting;
 /// <summary>
 /// __0 binds Revive's first argument by position.
 /// </summary>
 public static bool TeamRevive(PlayerAvatar __instance,bool __0)=>P.Teams.Revive(__instance,__0);
 public static bool TeamReviveRpc(PlayerAvatar __instance,
  Photon.Pun.PhotonMessageInfo _info)=>P.Teams.ReviveRpc(__instance,_info);
 public static void TeamRevived(PlayerAvatar __instance)=>P.Teams.Revived(__instance);
 public static bool TeamDespawn()=>!P.Teams.Resuming;
 public static void VoiceGate(PlayerVoiceChat __instance)=>P.Voice?.GateNative(__instance);
 /// <summary>
 /// In a race, the native level change never runs. While Running, a failed level wins: (completed,
 /// failed) = (true, true) gives "death", (true, false) gives "complete", and (false, false) gives
 /// "aborted".
 /// </summary>
 public static bool ChangeLevel(bool _completedLevel,bool _levelFailed){if(!Isolated)return true;
  if(P.Race.State==Phase.Running)
   if(P.Teams.Enabled){if(P.Teams.Authority)
    P.Teams.Finish(_levelFailed?"death":_completedLevel?"complete":"aborted");}
   else P.Race.Finish(_levelFailed?"death":_completedLevel?"complete":"aborted",
    _levelFailed,"");
  return false;}
 /// <summary>
 /// In a race outside Running, damage is skipped. Only the local player's hurt is observed before
 /// and after; for other players __state stays at -1, so the postfix and finalizer do nothing.
 /// </summary>
 public static bool HurtBefore(PlayerHealth __instance,out int __state){__state=-1;
  if(!Isolated)return true;if(P.Race.State!=Phase.Running)return false;
  if(__instance==PlayerAvatar.instance.playerHealth){P.Race.ObserveHealth();__state=hurtDepth++;}
  return true;}
 public static void HurtAfter(PlayerHealth __instance,int __state){if(__state>=0)P.Race.ObserveHealth();}
 public static Exception HurtFinally(Exception __exception,int __state){
  if(__state>=0)hurtDepth=Math.Max(0,hurtDepth-1);return __exception;}
 /// <summary>
 /// Health is observed before the heal, and the heal itself is blocked during a freeze.
 /// </summary>
 public static bool HealBefore(){if(Isolated&&P.Race.State==Phase.Running)P.Race.ObserveHealth();
  return!Hold;}
 public static bool DeathBefore(PlayerHealth __instance){if(Isolated&&P.Race.State==Phase.Running)P.Race.ObserveHealth();
  return!Hold;}
 /// <summary>
 /// Only in solo races does the local player's death finish the race directly.
 /// </summary>
 public static void DeathAfter(PlayerHealth __instance){if(Isolated&&!Hold&&P.Race.State==Phase.Running&&__instance==PlayerAvatar.instance.playerHealth){P.Race.ObserveHealth();if(!P.Teams.Enabled)P.Race.Finish("death",true,"");}}
 /// <summary>
 /// Marks the local player's death in solo races; during a freeze the native death RPC is skipped.
 /// </summary>
 public static bool DeathNotice(PlayerAvatar __instance){if(Isolated&&!P.Teams.Enabled&&P.Race.State==Phase.Running&&__instance==PlayerAvatar.instance)P.Race.DeathObserved=true;return !Hold;}
}
