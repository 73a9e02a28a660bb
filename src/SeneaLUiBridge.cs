/*
 * Hooks an optional BepInEx UI plugin's character-creator and barber views with Harmony patches
 * when that plugin is loaded and active, and mounts a SeneaLEditorPane inside each view's card.
 * Install looks up private fields of both view types by reflection. If any required member is
 * missing, it patches nothing and leaves the native UI in place. After a successful install, each
 * Tick postfix calls TryUpdate, which creates, repositions or closes the pane held in _creator or
 * _barber. Dispose and Reset prefixes and Shutdown close the panes, while BarberApply and
 * BarberCancel pass the barber's commit or rollback to the pane that owns the customization.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
namespace PlayerColors{internal static class SeneaLUiBridge{internal const string OptionalUiGuid="seneaL.valheim.ui";static Assembly _optionalUiAssembly;static bool _installed;static FieldInfo _newRoot,_newCard,_newPc,_newShown,_newTitle,_barberRoot,_barberCard,_barberPc,_barberShown,_barberTitle,_barberCurrent;static SeneaLEditorPane _creator,_barber;
/// <summary>
/// Returns the assembly only when the plugin entry exists, has a live instance, and that instance
/// is active and enabled. Any exception while reading the Chainloader data is swallowed and treated
/// as absent, so Install just returns.
/// </summary>
static Assembly FindActiveUiAssembly(){try{Dictionary<string,PluginInfo> plugins=Chainloader.PluginInfos;PluginInfo info;if(plugins!=null&&plugins.TryGetValue(OptionalUiGuid,out info)&&info!=null&&info.Instance!=null&&info.Instance.isActiveAndEnabled)return info.Instance.GetType().Assembly;}catch(Exception){}return null;}
/// <summary>
/// Returns null before a successful Install or after Shutdown, because _optionalUiAssembly is set
/// only once every patch succeeds. GetType with false returns null for unknown names instead of
/// throwing.
/// </summary>
internal static Type ResolveUiType(string fullName){return _optionalUiAssembly!=null?_optionalUiAssembly.GetType(fullName,false):null;}
internal static bool Installed{get{return _installed;}}
/// <summary>
/// True when either mounted pane reports that it edits pc. False for a null pc or when no pane is
/// mounted.
/// </summary>
internal static bool Owns(PlayerCustomizaton pc){return pc!=null&&((_creator!=null&&_creator.Owns(pc))||(_barber!=null&&_barber.Owns(pc)));}
/// <summary>
/// A mounted barber pane that owns pc decides first. Otherwise the method reads the static Current
/// barber view by reflection and checks that the view is shown and that its _pc field holds this
/// same instance, compared by reference. Any reflection failure counts as not active.
/// </summary>
internal static bool IsActiveBarberFor(PlayerCustomizaton pc){if(pc==null)return false;if(_barber!=null&&_barber.Owns(pc))return true;if(!_installed||_barberCurrent==null||_barberPc==null||_barberShown==null)return false;try{object view=_barberCurrent.GetValue(null);return Shown(view,_barberShown)&&_barberPc.GetValue(view)==(object)pc;}catch{return false;}}
/// <summary>
/// A null harmony or an absent plugin leaves _installed false, so a later call can retry. Tick must
/// be an instance method on both views because the postfixes receive __instance. The _title fields
/// are optional, since TryUpdate accepts a null title. Every other listed field and the slider's
/// Root must resolve, or the method warns once and patches nothing.
/// </summary>
internal static void Install(Harmony harmony){if(_installed||harmony==null)return;Assembly assembly=FindActiveUiAssembly();if(assembly==null)return;Type newView;Type barberView;try{newView=assembly.GetType("SeneaLUI.Hud.NewCharView",false);barberView=assembly.GetType("SeneaLUI.Hud.BarberView",false);}catch(Exception){return;}if(newView==null||barberView==null)return;MethodInfo createTick=AccessTools.Method(newView,"Tick",Type.EmptyTypes);MethodInfo barberTick=AccessTools.Method(barberView,"Tick",Type.EmptyTypes);if(createTick==null||barberTick==null||createTick.IsStatic||barberTick.IsStatic){Launch.LogWarningOnce("SeneaL:surface","BralaTor: SeneaL view contract changed; compatibility UI not installed.");return;}_newRoot=AccessTools.Field(newView,"_root");_newCard=AccessTools.Field(newView,"_card");_newPc=AccessTools.Field(newView,"_pc");_newShown=AccessTools.Field(newView,"_shown");_newTitle=AccessTools.Field(newView,"_title");_barberRoot=AccessTools.Field(barberView,"_root");_barberCard=AccessTools.Field(barberView,"_card");_barberPc=AccessTools.Field(barberView,"_pc");_barberShown=AccessTools.Field(barberView,"_shown");_barberTitle=AccessTools.Field(barberView,"_title");_barberCurrent=AccessTools.Field(barberView,"Current");Type sliderType=assembly.GetType("SeneaLUI.Components.SliderBar",false);if(_newRoot==null||_newCard==null||_newPc==null||_newShown==null||_barberRoot==null||_barberCard==null||_barberPc==null||_barberShown==null||_barberCurrent==null||(AccessTools.Field(newView,"_genderRow")==null)||(AccessTools.Field(newView,"_skin")==null)||(AccessTools.Field(newView,"_tone")==null)||(AccessTools.Field(newView,"_level")==null)||(AccessTools.Field(newView,"_lLevel")==null)||(AccessTools.Field(newView,"_hHair")==null)||(AccessTools.Field(barberView,"_tone")==null)||(AccessTools.Field(barberView,"_level")==null)||(AccessTools.Field(barberView,"_lLevel")==null)||sliderType==null||AccessTools.Field(sliderType,"Root")==null){Launch.LogWarningOnce("SeneaL:fields","BralaTor: SeneaL 1.2.5 field contract incomplete; leaving native UI untouched.");return;}
// Dispose and Reset are optional. When either is absent, that pane is closed only by the Tick path
// or by Shutdown.
MethodInfo createDispose=AccessTools.Method(newView,"Dispose",Type.EmptyTypes);
MethodInfo barberReset=AccessTools.Method(barberView,"Reset",Type.EmptyTypes);
// The assembly and _installed are set only after all patches succeed. If any Patch throws, each
// patch is removed again under this harmony Id and the state stays uninstalled. Rollback failures
// are logged under their own key.
try{harmony.Patch(createTick,postfix:new HarmonyMethod(AccessTools.Method(typeof(SeneaLUiBridge),"CreatorTick")));harmony.Patch(barberTick,postfix:new HarmonyMethod(AccessTools.Method(typeof(SeneaLUiBridge),"BarberTick")));if(createDispose!=null)harmony.Patch(createDispose,prefix:new HarmonyMethod(AccessTools.Method(typeof(SeneaLUiBridge),"CreatorDisposed")));if(barberReset!=null)harmony.Patch(barberReset,prefix:new HarmonyMethod(AccessTools.Method(typeof(SeneaLUiBridge),"BarberReset")));_optionalUiAssembly=assembly;_installed=true;if(Launch.DebugDiagnosticsEnabled)Debug.Log("BralaTor: optional SeneaL UI bridge installed.");}catch(Exception ex){try{harmony.Unpatch(createTick,HarmonyPatchType.Postfix,harmony.Id);harmony.Unpatch(barberTick,HarmonyPatchType.Postfix,harmony.Id);if(createDispose!=null)harmony.Unpatch(createDispose,HarmonyPatchType.Prefix,harmony.Id);if(barberReset!=null)harmony.Unpatch(barberReset,HarmonyPatchType.Prefix,harmony.Id);}catch(Exception cleanupEx){Launch.LogWarningOnce("SeneaL:unpatch","BralaTor: SeneaL failed-install rollback warning: "+cleanupEx);}_optionalUiAssembly=null;_installed=false;Launch.LogWarningOnce("SeneaL:install","BralaTor: optional SeneaL bridge installation failed: "+ex);}}
/// <summary>
/// Shown treats a null flag, a null view or a non-bool value as hidden. CreatorDisposed closes the
/// creator pane before the view is torn down.
/// </summary>
static bool Shown(object view,FieldInfo flag){if(flag==null||view==null)return false;object value=flag.GetValue(view);return value is bool&&(bool)value;}static void CreatorDisposed(){if(_creator!=null)_creator.Close();_creator=null;}
static void BarberReset(){if(_barber!=null)_barber.Close();_barber=null;}
/// <summary>
/// Both postfixes share TryUpdate. Passing barber true selects the local player, and false selects
/// the start screen's preview player.
/// </summary>
static void CreatorTick(object __instance){TryUpdate(__instance,false,_newRoot,_newCard,_newPc,_newShown,_newTitle,ref _creator);}
static void BarberTick(object __instance){TryUpdate(__instance,true,_barberRoot,_barberCard,_barberPc,_barberShown,_barberTitle,ref _barber);}
/// <summary>
/// A hidden view, a missing root, card or pc, an inactive root, or no player closes the pane. An
/// appearance state that is not yet ready leaves the pane untouched until a later tick. A pane
/// whose Matches fails is replaced. A new pane is parented to card with worldPositionStays false.
/// Each tick then refreshes placement, suppresses the view's controls and maintains the model. Any
/// exception logs once per view kind and closes the pane.
/// </summary>
static void TryUpdate(object view,bool barber,FieldInfo rootField,FieldInfo cardField,FieldInfo pcField,FieldInfo shownField,FieldInfo titleField,ref SeneaLEditorPane current){try{if(!Shown(view,shownField)){if(current!=null)current.Close();current=null;return;}RectTransform root=rootField.GetValue(view) as RectTransform;RectTransform card=cardField.GetValue(view) as RectTransform;PlayerCustomizaton pc=pcField.GetValue(view) as PlayerCustomizaton;if(root==null||card==null||pc==null||!root.gameObject.activeInHierarchy){if(current!=null){current.Close();current=null;}return;}Player player=barber?Player.m_localPlayer:(FejdStartup.instance!=null?FejdStartup.instance.GetPreviewPlayer():null);if(player==null){if(current!=null){current.Close();current=null;}return;}BrivovelPlayerCustomization state=player.GetComponent<BrivovelPlayerCustomization>();if(state==null||!state.AppearanceStateReady)return;if(current!=null&&!current.Matches(pc,root,card,player)){current.Close();current=null;}if(current==null){TextMeshProUGUI title=titleField!=null?titleField.GetValue(view) as TextMeshProUGUI:null;GameObject go=new GameObject("PELVITIX_SeneaL_Appearance",typeof(RectTransform));go.transform.SetParent(card,false);current=go.AddComponent<SeneaLEditorPane>();current.Initialize(pc,player,root,card,view,barber,title);}current.RefreshPlacement();current.SuppressSeneaLControls();current.MaintainModel();}catch(Exception ex){Launch.LogWarningOnce(barber?"SeneaL:barber":"SeneaL:creator","BralaTor: SeneaL UI bridge error; native UI remains available: "+ex);if(current!=null)current.Close();current=null;}}
/// <summary>
/// Only the pane that owns pc commits or rolls back; calls for any other customization do nothing.
/// </summary>
internal static void BarberApply(PlayerCustomizaton pc){if(_barber!=null&&_barber.Owns(pc))_barber.Commit();}
internal static void BarberCancel(PlayerCustomizaton pc){if(_barber!=null&&_barber.Owns(pc))_barber.Rollback();}
/// <summary>
/// Closes both panes and clears the flag and assembly, so Installed reports false and ResolveUiType
/// returns null.
/// </summary>
internal static void Shutdown(){if(_creator!=null)_creator.Close();if(_barber!=null)_barber.Close();_creator=null;_barber=null;_installed=false;_optionalUiAssembly=null;}}}
