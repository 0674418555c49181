/*
 * Captures a departing player's health, death flag, stamina, equipped inventory slots and grabbed
 * item on the host, and replays them onto the player's new avatar through the game's own RPCs.
 * Private game fields are read through reflection handles resolved when the class is first used.
 * Capture and ApplyHost run only on the MasterClient, and ApplyOwnerLocal then runs on the
 * rejoined owner's client for stamina and a local re-grab of the item ApplyHost moved. Items are
 * matched to the exact captured object and are never recreated; any item that fails a check only
 * has its StatsManager slot reservation cleared. AppliedToAvatarViewId makes repeated host applies
 * no-ops, and MergePendingOwnerState carries it into a newer capture.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
namespace RepoRejoin;

/// <summary>
/// Health is stored clamped to [0, MaxHealth], and a null Stamina means no usable value was
/// reported. AvatarViewId is the view ID of the avatar the state was taken from, so a rejoin always
/// has a different one.
/// </summary>
public sealed class PlayerSnapshot{
 public string SteamId{get;set;}=string.Empty;public int ActorNumber{get;set;}public int AvatarViewId{get;set;}
 public int Health{get;set;}public int MaxHealth{get;set;}public bool Dead{get;set;}public float? Stamina{get;set;}
 public bool FinalHeal{get;set;}public NativeItemReference? HeldItem{get;set;}
 public List<NativeItemReference> Inventory{get;}=new();
 /// <summary>
 /// Set by ApplyHost to the view ID of the held item it teleported, or 0 when nothing was moved;
 /// the owner-side apply grabs only this item.
 /// </summary>
 public int RestoredHeldViewId{get;internal set;}
 internal int AppliedToAvatarViewId{get;set;}
}
public sealed class NativeItemReference{
 /// <summary>
 /// Slot keeps -1 for the held item; Capture adds inventory references only when the read slot is
 /// zero or more.
 /// </summary>
 public int ViewId{get;set;}public string InstanceName{get;set;}=string.Empty;public int Slot{get;set;}=-1;
 public bool SharedAtCapture{get;set;}
 /// <summary>
 /// ResolveOriginal compares against this exact object, so a different object now reusing the same
 /// view ID never resolves.
 /// </summary>
 internal PhysGrabObject? OriginalObject{get;set;}
}
public sealed class OwnerTelemetry{
 public float Stamina{get;set;}public int HeldViewId{get;set;}
}
public static class NativeState{
 // Mod-owned sentinel passed to PlayerDeathRPC; only accepted when sent by the MasterClient.
 internal const int ReconnectDeathMarker=-2074193;
 static readonly System.Reflection.FieldInfo SteamIdField=RequiredField(typeof(PlayerAvatar),"steamID");
 static readonly System.Reflection.FieldInfo SpawnedField=RequiredField(typeof(PlayerAvatar),"spawned");
 static readonly System.Reflection.FieldInfo DeadField=RequiredField(typeof(PlayerAvatar),"deadSet");
 static readonly System.Reflection.FieldInfo FinalHealField=RequiredField(typeof(PlayerAvatar),"finalHeal");
 static readonly System.Reflection.FieldInfo HealthField=RequiredField(typeof(PlayerHealth),"health");
 static readonly System.Reflection.FieldInfo MaxHealthField=RequiredField(typeof(PlayerHealth),"maxHealth");
 static readonly System.Reflection.FieldInfo HealthReadyField=RequiredField(typeof(PlayerHealth),"healthSet");
 static readonly System.Reflection.FieldInfo OriginalMoveSpeedField=RequiredField(typeof(PlayerController),"playerOriginalMoveSpeed");
 static readonly System.Reflection.FieldInfo GrabbedObjectField=RequiredField(typeof(PhysGrabber),"grabbedPhysGrabObject");
 static readonly System.Reflection.FieldInfo ItemNameField=RequiredField(typeof(ItemAttributes),"instanceName");
 static readonly System.Reflection.FieldInfo SlotField=RequiredField(typeof(ItemEquippable),"inventorySpotIndex");
 internal static readonly System.Reflection.FieldInfo ItemOwnerField=RequiredField(typeof(ItemEquippable),"ownerPlayerId");
 /// <summary>
 /// A missing field throws while the static fields initialize, so the first use of NativeState
 /// fails as a whole instead of returning null handles later.
 /// </summary>
 static System.Reflection.FieldInfo RequiredField(Type type,string name)=>
  HarmonyLib.AccessTools.Field(type,name)??throw new MissingFieldException(type.FullName,name);
 /// <summary>
 /// Reading SteamIdField forces the static initializers to run. It also checks the penaltyDeath
 /// field and the exact RPC overloads that other code reaches only by name or string, so an
 /// incompatible game build fails at once.
 /// </summary>
 public static void ValidateBindings(){
  _=SteamIdField;RequiredField(typeof(ProgressionManager),"penaltyDeath");
  RequireMethod(typeof(PlayerHealth),nameof(PlayerHealth.UpdateHealthRPC),typeof(int),typeof(int),typeof(bool),typeof(bool),typeof(PhotonMessageInfo));
  RequireMethod(typeof(PlayerAvatar),nameof(PlayerAvatar.PlayerDeathRPC),typeof(int),typeof(PhotonMessageInfo));
  RequireMethod(typeof(ItemEquippable),nameof(ItemEquippable.RPC_UpdateItemState),typeof(int),typeof(int),typeof(int),typeof(PhotonMessageInfo));
 }
 static void RequireMethod(Type type,string name,params Type[] parameters){
  if(HarmonyLib.AccessTools.Method(type,name,parameters)==null)throw new MissingMethodException(type.FullName,name);
 }
 static bool IsHost=>PhotonNetwork.InRoom&&PhotonNetwork.IsMasterClient;
 static bool Finite(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value);
 /// <summary>
 /// Prefers the Photon owner's UserId. When both IDs are set but differ (native "A", transport
 /// "B"), it returns empty, and Capture and ApplyHost then reject the avatar. The native steamID is
 /// used only when Photon reports no UserId.
 /// </summary>
 public static string GetStableId(PlayerAvatar? avatar)
 {
  if(!avatar||!avatar.photonView)return string.Empty;
  string boundId=SteamIdField.GetValue(avatar) as string??string.Empty;
  string transportId=avatar.photonView.Owner?.UserId??string.Empty;
  if(transportId.Length>0){
   // If transport identity disagrees with native SteamID assignment, refuse key collisions.
   if(boundId.Length>0&&boundId!=transportId)return string.Empty;
   return transportId;
  }
  return boundId;
 }
 public static bool IsSpawned(PlayerAvatar? avatar)=>avatar!=null&&(bool)SpawnedField.GetValue(avatar);
 /// <summary>
 /// Ready requires the native steamID to already equal the stable ID and the health-set flag, so an
 /// avatar whose ID or health has not synchronized yet is skipped and retried later.
 /// </summary>
 public static bool IsReady(PlayerAvatar? avatar)
 {
  if(!avatar||!avatar.photonView||!avatar.playerHealth||!avatar.physGrabber||!IsSpawned(avatar))return false;
  string id=GetStableId(avatar);return id.Length>0&&(string)SteamIdField.GetValue(avatar)==id
   &&(bool)HealthReadyField.GetValue(avatar.playerHealth);
 }
 /// <summary>
 /// A positive original move speed is used as the sign that the local controller has finished
 /// initializing. The local Inventory must also exist before owner-side restoration runs.
 /// </summary>
 public static bool IsOwnerReady()
 {
  PlayerAvatar? avatar=PlayerAvatar.instance;PlayerController? controller=PlayerController.instance;
  return avatar&&avatar.photonView&&avatar.photonView.IsMine&&IsReady(avatar)&&controller
   &&(float)OriginalMoveSpeedField.GetValue(controller)>0f&&Inventory.instance!=null;
 }
 /// <summary>
 /// Stamina is clamped to [0, EnergyStart]. HeldViewId is 0 when nothing is grabbed or the grabbed
 /// object has no PhotonView.
 /// </summary>
 public static OwnerTelemetry? CaptureOwnerTelemetry()
 {
  if(!IsOwnerReady()||PlayerController.instance==null)return null;
  PlayerAvatar avatar=PlayerAvatar.instance!;
  PhysGrabObject? held=(PhysGrabObject?)GrabbedObjectField.GetValue(avatar.physGrabber);
  PhotonView? heldView=held?held.GetComponent<PhotonView>():null;
  return new OwnerTelemetry{
   Stamina=Mathf.Clamp(PlayerController.instance.EnergyCurrent,0f,PlayerController.instance.EnergyStart),
   HeldViewId=heldView?heldView.ViewID:0
  };
 }
 /// <summary>
 /// Returns null off-host, for an avatar that is not ready, or when max health is zero or less.
 /// Health -5 with max 100 is stored as Health 0 with Dead true. A reported stamina that is NaN,
 /// infinite or negative is stored as null.
 /// </summary>
 public static PlayerSnapshot? Capture(PlayerAvatar? avatar,float? latestStamina)
 {
  if(!IsHost||!IsReady(avatar))return null;
  PlayerHealth health=avatar!.playerHealth!;int current=(int)HealthField.GetValue(health);
  int max=(int)MaxHealthField.GetValue(health);
  if(max<=0)return null;
  var snapshot=new PlayerSnapshot{
   SteamId=GetStableId(avatar),ActorNumber=avatar.photonView.OwnerActorNr,AvatarViewId=avatar.photonView.ViewID,
   Health=Mathf.Clamp(current,0,max),MaxHealth=max,Dead=(bool)DeadField.GetValue(avatar)||current<=0,
   Stamina=latestStamina!=null&&Finite(latestStamina.Value)&&latestStamina.Value>=0f?latestStamina:null,
   FinalHeal=(bool)FinalHealField.GetValue(avatar)
  };
  // Includes inactive objects and keeps only items equipped to this avatar's view ID, with a valid
  // reference and a non-negative slot.
  foreach(ItemEquippable item in UnityEngine.Object.FindObjectsByType<ItemEquippable>(FindObjectsInactive.Include,FindObjectsSortMode.None))
  {
   if(item.IsEquipped()&&(int)ItemOwnerField.GetValue(item)==snapshot.AvatarViewId)
   {
    NativeItemReference? reference=Reference(item.GetComponent<PhysGrabObject>());
    if(reference!=null){reference.Slot=(int)SlotField.GetValue(item);if(reference.Slot>=0)snapshot.Inventory.Add(reference);}
   }
  }
  // Only objects with ItemAttributes count as a held item. SharedAtCapture records whether any
  // other avatar was grabbing it at the same moment.
  PhysGrabObject? held=(PhysGrabObject?)GrabbedObjectField.GetValue(avatar.physGrabber);
  if(held!=null&&held.GetComponent<ItemAttributes>())
  {
   snapshot.HeldItem=Reference(held);
   if(snapshot.HeldItem!=null)snapshot.HeldItem.SharedAtCapture=HasOtherGrabber(held,snapshot.AvatarViewId,0);
  }
  return snapshot;
 }
 /// <summary>
 /// Returns null for a destroyed or dead object, a missing view, a view ID of zero or less, or an
 /// empty instance name.
 /// </summary>
 static NativeItemReference? Reference(PhysGrabObject? item)
 {
  if(!item||item.dead)return null;
  PhotonView? view=item.GetComponent<PhotonView>();
  ItemAttributes? attrs=item.GetComponent<ItemAttributes>();string name=attrs?ItemNameField.GetValue(attrs) as string??string.Empty:string.Empty;
  return view&&view.ViewID>0&&name.Length>0?new NativeItemReference{ViewId=view.ViewID,InstanceName=name,OriginalObject=item}:null;
 }
 /// <summary>
 /// All three must still agree: the view ID finds a live object, it is the captured instance, and
 /// its instance name is unchanged.
 /// </summary>
 static PhysGrabObject? ResolveOriginal(NativeItemReference reference)
 {
  PhotonView? view=PhotonView.Find(reference.ViewId);if(!view)return null;
  PhysGrabObject? item=view.GetComponent<PhysGrabObject>();
  if(item==null||item.dead||reference.OriginalObject==null||item!=reference.OriginalObject)return null;
  ItemAttributes? attrs=item.GetComponent<ItemAttributes>();
  return attrs&&(string)ItemNameField.GetValue(attrs)==reference.InstanceName?item:null;
 }
 /// <summary>
 /// Checks both the item's playerGrabbing list and every avatar's private grabbed field, because a
 /// grab may appear in only one of them. Both given view IDs are ignored; callers pass 0 when only
 /// one avatar should be excluded.
 /// </summary>
 static bool HasOtherGrabber(PhysGrabObject item,int oldAvatarId,int newAvatarId)
 {
  foreach(PhysGrabber grabber in item.playerGrabbing){
   if(!grabber)continue;PhotonView? view=grabber.GetComponent<PhotonView>();
   if(view&&view.ViewID!=oldAvatarId&&view.ViewID!=newAvatarId)return true;
  }
  foreach(PlayerAvatar avatar in UnityEngine.Object.FindObjectsByType<PlayerAvatar>(FindObjectsInactive.Include,FindObjectsSortMode.None))
  {
   if(!avatar.photonView||!avatar.physGrabber||avatar.photonView.ViewID==oldAvatarId||avatar.photonView.ViewID==newAvatarId)continue;
   PhysGrabObject? grabbed=(PhysGrabObject?)GrabbedObjectField.GetValue(avatar.physGrabber);
   if(grabbed==item)return true;
  }
  return false;
 }
 /// <summary>
 /// Returns true once the snapshot is applied to this avatar, and false when it should be retried
 /// or refused: off-host, not ready, a different stable ID, or a stale owner.
 /// </summary>
 public static bool ApplyHost(PlayerSnapshot snapshot,PlayerAvatar? avatar,Action<string> log)
 {
  if(!IsHost||!IsReady(avatar)||snapshot.SteamId!=GetStableId(avatar))return false;
  // The owner must be the room's current Player object for that actor number, which rejects a view
  // still tied to an outdated Player.
  if(avatar!.photonView.Owner==null||!ReferenceEquals(PhotonNetwork.CurrentRoom.GetPlayer(avatar.photonView.OwnerActorNr,false),avatar.photonView.Owner))return false;
  // A repeated call for the same avatar resends nothing.
  if(snapshot.AppliedToAvatarViewId==avatar.photonView.ViewID)return true;
  if(snapshot.AvatarViewId==avatar.photonView.ViewID||snapshot.MaxHealth<=0)return false;
  int newAvatarViewId=avatar.photonView.ViewID;
  // A dead snapshot sends health 0 and its death is replayed below. A living one is clamped to at
  // least 1, so Health 40 with max 100 is sent as 40.
  avatar.photonView.RPC("UpdateHealthRPC",RpcTarget.All,snapshot.Dead?0:Mathf.Clamp(snapshot.Health,1,snapshot.MaxHealth),snapshot.MaxHealth,false,false);
  FinalHealField.SetValue(avatar,snapshot.FinalHeal);
  // A second reference to a slot or item already used has its slot reservation cleared instead of
  // being equipped twice.
  var appliedSlots=new HashSet<int>();var appliedItems=new HashSet<int>();
  foreach(NativeItemReference reference in snapshot.Inventory)
  {
   PhysGrabObject? item=ResolveOriginal(reference);ItemEquippable? equippable=item?item.GetComponent<ItemEquippable>():null;
   if(item==null||equippable==null||reference.Slot<0||(Inventory.instance!=null&&reference.Slot>=Inventory.instance.GetAllSpots().Count)
    ||!appliedSlots.Add(reference.Slot)||!appliedItems.Add(reference.ViewId))
   {ClearMatchingSlot(snapshot.SteamId,reference);log("An original inventory item no longer exists or its slot is invalid; no replacement was created.");continue;}
   int owner=(int)ItemOwnerField.GetValue(equippable);
   // The owner may already be the new avatar if an earlier equip RPC arrived. Any other owner, an
   // unequipped item, or another grabber means ownership changed while the player was away.
   if(!equippable.IsEquipped()||(owner!=snapshot.AvatarViewId&&owner!=newAvatarViewId)||HasOtherGrabber(item,snapshot.AvatarViewId,newAvatarViewId))
   {ClearMatchingSlot(snapshot.SteamId,reference);log("An inventory item changed ownership/state while the player was away; native ownership was preserved.");continue;}
   // State 2 equips the item into the slot for the new avatar on all clients. The
   // IdempotentNativeInventorySync patch skips it where the item is already equipped that way.
   equippable.photonView.RPC("RPC_UpdateItemState",RpcTarget.All,2,reference.Slot,newAvatarViewId);
  }
  // Reset first, so a failed held-item restore leaves 0 and the owner-side apply does not try to
  // grab.
  snapshot.RestoredHeldViewId=0;
  // Skipped for a dead player, or when the held item was also an inventory item handled above.
  if(!snapshot.Dead&&snapshot.HeldItem!=null&&!appliedItems.Contains(snapshot.HeldItem.ViewId))
  {
   NativeItemReference reference=snapshot.HeldItem;PhysGrabObject? item=ResolveOriginal(reference);
   ItemEquippable? equippable=item?item.GetComponent<ItemEquippable>():null;
   if(item!=null&&!reference.SharedAtCapture&&(equippable==null||!equippable.IsEquipped())&&!HasOtherGrabber(item,snapshot.AvatarViewId,newAvatarViewId))
   {
    // The target is 1.1 up and 1.3 forward, about 1.70 from the avatar, inside the 4-unit range
    // ApplyOwnerLocal needs before it grabs.
    Vector3 target=avatar.transform.position+Vector3.up*1.1f+avatar.transform.forward*1.3f;
    item.Teleport(target,item.transform.rotation);
    if(item.rb){item.rb.linearVelocity=Vector3.zero;item.rb.angularVelocity=Vector3.zero;}
    snapshot.RestoredHeldViewId=reference.ViewId;
   }
   else log("The held item is shared, destroyed or currently held/equipped by another player; it was left in native world state.");
  }
  // Death is replayed last, after health and items. The marker lets the PlayerDeathRPC prefix keep
  // the owner's death penalty.
  if(snapshot.Dead)avatar.photonView.RPC("PlayerDeathRPC",RpcTarget.All,ReconnectDeathMarker);
  // Marked only after every RPC has been sent.
  snapshot.AppliedToAvatarViewId=newAvatarViewId;
  return true;
 }
 /// <summary>
 /// True means nothing more is to be done. False means retry later: the owner is not ready, the
 /// item has not synchronized, it is too far away, or a grab was just issued and the next call
 /// confirms it through currentlyHeld. Passing applyScalarState false lets retries skip stamina and
 /// finalHeal.
 /// </summary>
 public static bool ApplyOwnerLocal(float? stamina,int heldViewId,string heldInstanceName,bool finalHeal,Action<string> log,
  bool applyScalarState=true)
 {
  if(!IsOwnerReady())return false;PlayerAvatar avatar=PlayerAvatar.instance!;
  if(applyScalarState)
  {
   if(stamina.HasValue&&Finite(stamina.Value))PlayerController.instance!.EnergyCurrent=Mathf.Clamp(stamina.Value,0f,PlayerController.instance.EnergyStart);
   FinalHealField.SetValue(avatar,finalHeal);
  }
  // With no restored item, or a dead avatar, only the scalar state applies.
  if(heldViewId<=0||(bool)DeadField.GetValue(avatar))return true;
  PhotonView? view=PhotonView.Find(heldViewId);PhysGrabObject? item=view?view.GetComponent<PhysGrabObject>():null;
  ItemAttributes? attrs=item?item.GetComponent<ItemAttributes>():null;
  if(item==null||item.dead||attrs==null||(string)ItemNameField.GetValue(attrs)!=heldInstanceName)
  {log("Original held item has not synchronized yet; owner restore will retry.");return false;}
  ItemEquippable? equippable=item.GetComponent<ItemEquippable>();
  // The owner's own avatar is excluded, so only another player's grab or an equipped state stops
  // the restore.
  if(equippable!=null&&equippable.IsEquipped()||HasOtherGrabber(item,0,avatar.photonView.ViewID))
  {log("Held item changed ownership before the local grab; no ownership was overridden.");return true;}
  PhysGrabObject? currentlyHeld=(PhysGrabObject?)GrabbedObjectField.GetValue(avatar.physGrabber);
  if(currentlyHeld==item)return true;
  if(currentlyHeld!=null){log("The player has already picked up another object; the restored item remains at the start spawn.");return true;}
  // Farther than 4 units away, nothing is grabbed yet; the call returns false so it is retried.
  if(Vector3.Distance(item.transform.position,avatar.transform.position)>4f)return false;
  avatar.physGrabber.OverrideGrab(item,1f,false);return false;
 }
 /// <summary>
 /// Uses RestoredHeldViewId, so only an item the host actually teleported is re-grabbed.
 /// </summary>
 public static bool ApplyOwnerLocal(PlayerSnapshot snapshot,Action<string> log)=>ApplyOwnerLocal(snapshot.Stamina,
  snapshot.RestoredHeldViewId,snapshot.HeldItem?.InstanceName??string.Empty,snapshot.FinalHeal,log);
 /// <summary>Carry over owner stamina and a still-valid restored held item from an already applied snapshot.</summary>
 public static void MergePendingOwnerState(PlayerSnapshot current,PlayerSnapshot pending)
 {
  // Runs only when pending was already applied to the avatar that current was captured from, which
  // means the player left again after the restore. Stamina is copied as-is, including null.
  if(!IsHost||current.SteamId!=pending.SteamId||pending.AppliedToAvatarViewId!=current.AvatarViewId)return;
  current.Stamina=pending.Stamina;
  NativeItemReference? reference=pending.HeldItem;
  // The held item carries over only when current has none, the player is alive, it is the item the
  // host restored, and it was not shared.
  if(current.Dead||current.HeldItem!=null||reference==null||reference.SharedAtCapture
   ||reference.ViewId!=pending.RestoredHeldViewId)return;
  PhysGrabObject? item=ResolveOriginal(reference);if(item==null)return;
  ItemEquippable? equippable=item.GetComponent<ItemEquippable>();
  if(equippable!=null&&equippable.IsEquipped()||HasOtherGrabber(item,0,current.AvatarViewId))return;
  current.HeldItem=reference;
 }
 /// <summary>MasterClient releases the inventory slot reservations of an offline player. Item objects are never destroyed.</summary>
 public static void ReleaseAttempt(PlayerSnapshot snapshot,Action<string> log)
 {
  if(!IsHost||StatsManager.instance==null)return;
  // Collects view IDs of avatars with this stable ID whose Photon player is still present and not
  // inactive.
  var activeAvatarIds=new HashSet<int>();
  foreach(PlayerAvatar avatar in UnityEngine.Object.FindObjectsByType<PlayerAvatar>(FindObjectsInactive.Include,FindObjectsSortMode.None))
  {
   if(!avatar.photonView||avatar.photonView.Owner==null||GetStableId(avatar)!=snapshot.SteamId)continue;
   Player? player=PhotonNetwork.CurrentRoom.GetPlayer(avatar.photonView.OwnerActorNr,false);
   if(player!=null&&!player.IsInactive)activeAvatarIds.Add(avatar.photonView.ViewID);
  }
  // Never clear the native inventory of an avatar with this id that is still live.
  if(activeAvatarIds.Contains(snapshot.AvatarViewId))return;
  // Clears each slot unless its item is still equipped to a live avatar of the same player. Items
  // that no longer resolve are always cleared.
  foreach(NativeItemReference reference in snapshot.Inventory)
  {
   PhysGrabObject? item=ResolveOriginal(reference);ItemEquippable? equippable=item?.GetComponent<ItemEquippable>();
   if(equippable==null||!equippable.IsEquipped()||!activeAvatarIds.Contains((int)ItemOwnerField.GetValue(equippable)))
   ClearMatchingSlot(snapshot.SteamId,reference);
  }
  log("Expired offline-player inventory reservations were released; native item objects were not created or destroyed.");
 }
 /// <summary>
 /// Only slots 0 to 2 map to StatsManager dictionaries, and others are ignored. The slot is cleared
 /// only when its stored value equals InstanceName.GetHashCode(), so a slot already refilled with a
 /// different item stays.
 /// </summary>
 static void ClearMatchingSlot(string id,NativeItemReference reference)
 {
  if(!IsHost||StatsManager.instance==null||string.IsNullOrEmpty(reference.InstanceName))return;
  var map=reference.Slot switch{0=>StatsManager.instance.playerInventorySpot1,1=>StatsManager.instance.playerInventorySpot2,2=>StatsManager.instance.playerInventorySpot3,_=>null};
  if(map!=null&&map.TryGetValue(id,out int hash)&&hash==reference.InstanceName.GetHashCode())
  StatsManager.instance.PlayerInventoryUpdate(id,string.Empty,reference.Slot,true);
 }
}
