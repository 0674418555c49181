/*
 * Two Harmony prefixes on game RPCs. One lets the reconnect death replay through PlayerDeathRPC
 * without changing the owner's death penalty. The other skips equip RPCs that would repeat a state
 * already in place.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
namespace RepoRejoin;

/// <summary>Keep the owner's death penalty unchanged when a reconnect restoration replays a death. Normal death untouched.</summary>
[HarmonyPatch(typeof(PlayerAvatar),nameof(PlayerAvatar.PlayerDeathRPC))]
internal static class PreserveReconnectDeathPenalty
{
 static readonly System.Reflection.FieldInfo PenaltyField=AccessTools.Field(typeof(ProgressionManager),"penaltyDeath");
 /// <summary>
 /// Other enemyIndex values run unchanged with a null __state. A marker from anyone but the
 /// MasterClient is dropped by returning false. Otherwise the owner saves penaltyDeath, the marker
 /// becomes -1 for the original method, and Postfix writes the saved value back.
 /// </summary>
 static bool Prefix(PlayerAvatar __instance,ref int enemyIndex,PhotonMessageInfo _info,out float? __state)
 {
  __state=null;if(enemyIndex!=NativeState.ReconnectDeathMarker)return true;
  if(!PhotonNetwork.InRoom||_info.Sender==null||_info.Sender!=PhotonNetwork.MasterClient)return false;
  if(__instance.photonView&&__instance.photonView.IsMine&&ProgressionManager.instance)__state=
   (float)PenaltyField.GetValue(ProgressionManager.instance);
  enemyIndex=-1;return true;
 }
 static void Postfix(float? __state){if(__state.HasValue&&ProgressionManager.instance)PenaltyField.SetValue(ProgressionManager.instance,__state.Value);}
}
/// <summary>Make the mod's repeated native inventory RPCs idempotent without remote private ownership access.</summary>
[HarmonyPatch(typeof(ItemEquippable),nameof(ItemEquippable.RPC_UpdateItemState))]
internal static class IdempotentNativeInventorySync
{
 static readonly System.Reflection.FieldInfo SlotField=AccessTools.Field(typeof(ItemEquippable),"inventorySpotIndex");
 /// <summary>
 /// The original is skipped only for state 2 matching the current owner and slot, sent under
 /// MasterAndOwnerOnlyRPC for an avatar this client owns, when the local Inventory already reports
 /// the item equipped.
 /// </summary>
 static bool Prefix(ItemEquippable __instance,int state,int spotIndex,int ownerId,PhotonMessageInfo _info)
 {
  if(state!=2||!__instance.IsEquipped()||(int)NativeState.ItemOwnerField.GetValue(__instance)!=ownerId
   ||(int)SlotField.GetValue(__instance)!=spotIndex)return true;
  PhotonView? avatarView=PhotonView.Find(ownerId);
  if(avatarView==null||!avatarView.IsMine||!SemiFunc.MasterAndOwnerOnlyRPC(_info,avatarView)||Inventory.instance==null)return true;
  return !Inventory.instance.IsItemEquipped(__instance);
 }
}
