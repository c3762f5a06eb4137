/*
 * Registers two buildable stations cloned from the mixing station. When a station is built, it
 * either starts the station's runtime controller or, for other item types, adds an interaction
 * prompt that opens GeneticsPanel. Two Harmony prefixes stop a station from being packed while it
 * still holds culture, batch, beaker or output state. HeavenlyLiquidIcons queues icon recolour
 * jobs and renders them on Refresh once StrainPersistence is ready. Prompt bookkeeping is shared
 * static state keyed by Unity instance ID, and Clear resets it so the next Scan attaches again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppFishNet;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ItemFramework.Extensions;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Stations;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.VoiceOver;
using Il2CppTMPro;
using HarmonyLib;
using MelonLoader;
using S1API.Building;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BrateVo;

internal static class GeneticsStations {
    /// <summary>
    /// Keyed by item ID and kept across Ensure calls, so each definition is built once and only
    /// re-retained afterwards.
    /// </summary>
    private static readonly Dictionary<string, S1API.Items.Buildable.BuildableItemDefinition> Definitions = new();
    /// <summary>
    /// An entry means Attach already gave that built item a prompt, which blocks duplicates.
    /// </summary>
    private static readonly Dictionary<int, S1API.Interaction.InteractionPrompt> Prompts = new();
    /// <summary>
    /// Instance IDs whose prompt creation threw; Attach skips them until Clear, so the warning is
    /// logged once per item.
    /// </summary>
    private static readonly HashSet<int> FailedPrompts = new();
    internal const string FilterId="strainonator.filter";
    internal const string ChamberId="strainonator.sporechamber";
    /// <summary>
    /// Matches only renderers that have ancestors carrying both the build-time activation component
    /// and the ghost material override. A null renderer throws because of the null-forgiving
    /// dereference.
    /// </summary>
    internal static bool IsNativePlacementArrow(Renderer? renderer)=>renderer!.GetComponentInParent<ActivateDuringBuild>()!=null && renderer.GetComponentInParent<OverrideGhostMaterial>()!=null;
    /// <summary>
    /// The arrow's local rotation is the mixing station's native arrow rotation, pre-multiplied by
    /// a 180° yaw when reversed. It throws unless both arrows exist and this arrow has both build
    /// components. With show set, it also enables every child renderer, inactive ones included.
    /// </summary>
    internal static void ConfigurePlacementArrow(Transform root,Vector3 position,bool reversed,bool show){var arrow=root.Find("Arrow"); var native=GeneticsItems.Get("mixingstation").Cast<BuildableItemDefinition>().BuiltItem.transform.Find("Arrow"); if(arrow==null||native==null||arrow.GetComponent<ActivateDuringBuild>()==null||arrow.GetComponent<OverrideGhostMaterial>()==null) throw new InvalidOperationException(ModText.T("The native placement direction arrow is unavailable.")); arrow.localPosition=position;arrow.localRotation=(reversed?Quaternion.Euler(0,180,0):Quaternion.identity)*native.localRotation; if(show){arrow.gameObject.SetActive(true);foreach(var r in arrow.GetComponentsInChildren<Renderer>(true))r.enabled=true;}}
    internal static void Ensure() {
        // Definitions from earlier calls are retained again before any missing ones are built.
        foreach(var d in Definitions) GeneticsItems.RetainStation(d.Key,d.Value);
        // Built only on the first call. The price comes from settings and 0.5 is passed as the
        // second pricing argument.
        if(!Definitions.ContainsKey(FilterId))Definitions[FilterId]=S1API.Items.Buildable.BuildableItemCreator.CloneFrom("mixingstation").WithBasicInfo(FilterId,"Heisenberg-O-Nator",SonProductDescriptions.Fixed(FilterId,""),S1API.Items.ItemCategory.Furniture).WithPricing(ModConfig.Settings.ChemicalRefineryPrice,0.5f).WithStackLimit(1).WithGhostVisual(RefineryRuntime.CreateGhost,false).Build();
        // Retaining right after the build covers both the cached and the freshly built definition
        // before the placement prefab is prepared.
        GeneticsItems.RetainStation(FilterId,Definitions[FilterId]);RefineryPlacement.EnsurePrefab();
        if(!Definitions.ContainsKey(ChamberId))Definitions[ChamberId]=S1API.Items.Buildable.BuildableItemCreator.CloneFrom("mixingstation").WithBasicInfo(ChamberId,"Spore-O-Nator",SonProductDescriptions.Fixed(ChamberId,""),S1API.Items.ItemCategory.Furniture).WithPricing(ModConfig.Settings.Son.BlendOSporePrice,0.5f).WithStackLimit(1).WithGhostVisual(SporeChamberPlacement.CreateGhost,false).Build();
        GeneticsItems.RetainStation(ChamberId,Definitions[ChamberId]);SporeChamberPlacement.EnsurePrefab();
    }
    /// <summary>
    /// Builds a furniture definition from copies of a donor's visible meshes rather than cloning
    /// the donor definition.
    /// </summary>
    private static void Create(string id,string name,string description,string donorId,float price) {
        var donor = GeneticsItems.Get(donorId).Cast<BuildableItemDefinition>();
        var model = new GameObject(name+"_Visual");model.transform.SetParent(GeneticsItems.Root,false);
        // Keeps enabled renderers whose chain up to the donor root is active and that are not part
        // of a footprint tile.
        foreach(var r in donor.BuiltItem.GetComponentsInChildren<MeshRenderer>(true).Where(r=>r.enabled && IsVisibleModel(r.transform,donor.BuiltItem.transform)&&r.GetComponentInParent<FootprintTile>()==null)){
            // A renderer is skipped only when every material is null, has no shader or uses an
            // unsupported shader.
            if(r.sharedMaterials.ToArray().All(m=>m==null||m.shader==null||!m.shader.isSupported)) continue;
            var f=r.GetComponent<MeshFilter>();if(f?.sharedMesh==null)continue;
            // Bakes each renderer's pose relative to the donor root, so parts keep their layout
            // under the new model. World lossyScale is used as the local scale.
            var child=new GameObject(r.name);child.transform.SetParent(model.transform,false);child.transform.localPosition=donor.BuiltItem.transform.InverseTransformPoint(r.transform.position);child.transform.localRotation=Quaternion.Inverse(donor.BuiltItem.transform.rotation)*r.transform.rotation;child.transform.localScale=r.transform.lossyScale;child.AddComponent<MeshFilter>().sharedMesh=f.sharedMesh;child.AddComponent<MeshRenderer>().sharedMaterials=r.sharedMaterials;
        }
        // Throws if the donor cannot be placed on a grid.
        var grid = (donor.BuiltItem.TryCast<GridItem>()??throw new InvalidOperationException(ModText.T("Station donor is not grid-placeable."))).CoordinateFootprintTilePairs.ToArray();
        var w=TentFootprint.GetWidth(grid.Select(p=>(p.coord.x,p.coord.y)).ToArray());
        // The height is the largest y coordinate plus one: tiles at y 0 and 1 give 2. An empty
        // footprint makes Max throw.
        var h=grid.Max(p=>p.coord.y)+1;
        Definitions[id]=S1API.Items.Buildable.FurnitureCreator.CreateBuilder().WithBasicInfo(id,name,description).WithModel(model).WithFootprint(w,h).WithPricing(price,0.5f).WithStackLimit(1).WithIcon(donor.Icon).Build();
    }
    private static bool IsVisibleModel(Transform child, Transform root) {
        // Walks from child up to, but not including, root and fails at the first self-inactive
        // object. The root's own active state is ignored.
        for(Transform t=child;t!=null&&t!=root;t=t.parent)if(!t.gameObject.activeSelf)return false;
        return true;
    }
    internal static void AddToShops() {
        GeneticsActions.RemoveLegacyListings();
    }

    internal static void OnInitialized(S1API.Building.BuildEventArgs args) {
        if(args.ItemId is FilterId or ChamberId) Attach(args.GameObject.GetComponent<BuildableItem>());
    }
    internal static void Attach(BuildableItem? item) {
        // Skips ghosts, half-built or destroyed items, and items already handled or already
        // failed.
        if(item==null||item.isGhost||!item.Initialized||item.IsDestroyed||Prompts.ContainsKey(item.GetInstanceID())||FailedPrompts.Contains(item.GetInstanceID())) return;
        if(item.ItemInstance?.Definition.ID is not (FilterId or ChamberId)) return;
        var station=item.TryCast<MixingStation>();
        // Mixing-station-based items get a runtime controller instead of a prompt, but only once
        // persistence is ready. Nothing is recorded, so a later Scan tries again.
        if(station!=null) { if(item.ItemInstance.Definition.ID==FilterId&&StrainPersistence.Ready)RefineryRuntime.Get(station);if(item.ItemInstance.Definition.ID==ChamberId&&StrainPersistence.Ready)SporeChamberRuntime.Get(station);return; }
        // A 2.5 range prompt whose label depends on which station this is.
        try { Prompts[item.GetInstanceID()]=S1API.Interaction.InteractionPrompt.CreateBuilder(item.gameObject).WithMessage(item.ItemInstance.Definition.ID==FilterId?"Heisenberg-O-Nator":"Spore-O-Nator").WithRange(2.5f).OnInteractionStarted(()=>GeneticsPanel.Open(item)).Build(); }
        catch(Exception error) { FailedPrompts.Add(item.GetInstanceID());BrateVoMod.Log.Warning($"Station prompt unavailable; F6 remains available. {error.Message}"); }
    }
    /// <summary>
    /// Repeat scans are cheap and never duplicate prompts, because Attach's guards filter out items
    /// already handled.
    /// </summary>
    internal static void Scan() {
        foreach(var item in StationRegistry.Items<BuildableItem>(false)) Attach(item);
    }
    internal static void Clear() {
        // Disposal errors are swallowed so one bad prompt cannot stop the rest. Clearing
        // FailedPrompts lets failed items be retried.
        foreach(var prompt in Prompts.Values)try{prompt.Dispose();}catch{}
        Prompts.Clear();FailedPrompts.Clear();
    }
    internal static bool IsMethBase(ItemInstance? item) {
        // Chained checks: the ID must pass the mixer allow-list, the item must carry quality
        // without being a finished product, and its station item must cook methamphetamine.
        if(!MethMixerAccess.Allowed(item?.Definition?.ID)) return false;
        if(item?.TryCast<QualityItemInstance>()==null || item.Definition.TryCast<ProductDefinition>()!=null) return false;
        var station=item.Definition.TryCast<StorableItemDefinition>()?.StationItem;
        if(station==null||!station.HasModule<CookableModule>()) return false;
        var cookable=station.GetModule<CookableModule>();
        return cookable!=null&&cookable.Product?.TryCast<ProductDefinition>()?.DrugType==EDrugType.Methamphetamine;
    }
    /// <summary>
    /// Also requires the filtration rules to allow improvement from the item's current quality.
    /// </summary>
    internal static bool CanFilter(ItemInstance item)=>IsMethBase(item)&&MethFiltrationRules.CanImprove((int)item.Cast<QualityItemInstance>().Quality);
    /// <summary>
    /// Tinted qualities get a fresh instance of the tinted definition; others copy the original.
    /// The quality is set in both cases.
    /// </summary>
    internal static QualityItemInstance WithQuality(QualityItemInstance original,EQuality quality,int quantity){var copy=HeavenlyMethRules.UseTint((int)quality)?HeavenlyMethVisuals.Ensure(original.Definition.Cast<QualityItemDefinition>(),(int)quality).GetDefaultInstance(quantity).Cast<QualityItemInstance>():original.GetCopy(quantity).Cast<QualityItemInstance>();copy.SetQuality(quality);return copy;}
    internal static string GuidFor(BuildableItem? item) {
        // Throws for null, destroyed, uninitialized, unparsable or empty GUIDs. Otherwise it
        // returns the hyphenated "D" form.
        if(item==null||item.IsDestroyed||!item.Initialized||!Guid.TryParse(item.GUID.ToString(),out var guid)||guid==Guid.Empty)throw new InvalidOperationException(ModText.T("Station is not ready."));
        return guid.ToString("D");
    }
    internal static bool ChamberOccupied(BuildableItem? item) {
        // Only the two custom stations can count as occupied.
        if(item?.ItemInstance?.Definition.ID!=ChamberId && item?.ItemInstance?.Definition.ID!=FilterId)return false;
        if(item.ItemInstance.Definition.ID==ChamberId && StrainPersistence.Data.Cultures.ContainsKey(item.GUID.ToString()))return true;
        // A chamber is occupied if it holds ingredients, a batch or uncollected output.
        if(item.ItemInstance.Definition.ID==ChamberId && StrainPersistence.Data.SporeChambers.TryGetValue(item.GUID.ToString(),out var chamber) && (chamber.IngredientJson!=null||chamber.Batch!=null||chamber.HasOutput))return true;
        if(item.ItemInstance.Definition.ID==FilterId && StrainPersistence.Data.Refineries.TryGetValue(item.GUID.ToString(),out var refinery)&&(refinery.Beaker||refinery.Batch!=null||refinery.HasOutput))return true;
        // Fallback for mixing-station-based items: an active operation or any non-empty slot. A
        // null slot compares as false, so it counts as empty.
        var station=item.TryCast<MixingStation>();return station!=null&&(station.CurrentMixOperation!=null||station.ProductSlot?.Quantity>0||station.MixerSlot?.Quantity>0||station.OutputSlot?.Quantity>0);
    }
}
[HarmonyPatch(typeof(BuildableItem),nameof(BuildableItem.CanBePickedUp))]
internal static class OccupiedChamberPickupPatch {
    /// <summary>
    /// Returning false skips the original method and reports the result as false with a reason.
    /// </summary>
    [HarmonyPrefix] private static bool Prefix(BuildableItem __instance,ref bool __result,ref string reason) { if(!GeneticsStations.ChamberOccupied(__instance))return true;reason=ModText.T("Finish the batch and empty the station before packing it.");__result=false;return false; }
}
[HarmonyPatch(typeof(BuildableItem),nameof(BuildableItem.PickupItem))]
internal static class OccupiedChamberDirectPickupPatch {
    /// <summary>
    /// Skips the direct pickup entirely while the station is occupied.
    /// </summary>
    [HarmonyPrefix] private static bool Prefix(BuildableItem __instance)=>!GeneticsStations.ChamberOccupied(__instance);
}
internal static class HeavenlyLiquidIcons {
    /// <summary>
    /// Keyed by target item ID, so each target has at most one pending recolour.
    /// </summary>
    private static readonly Dictionary<string,(ItemDefinition Source,ItemDefinition Target,int Quality,bool Crystal,bool Syringe,Color Tint)> Pending=new();
    private static readonly HashSet<string> Failed=new();
    /// <summary>
    /// Track never overwrites an existing entry.
    /// </summary>
    internal static void Track(ItemDefinition source,ItemDefinition target,int quality,bool crystal=false){ if(!Pending.ContainsKey(target.ID))Pending[target.ID]=(source,target,quality,crystal,false,Color.white); }
    /// <summary>
    /// TrackSyringe replaces any entry and clears a past failure, so a new tint is retried.
    /// </summary>
    internal static void TrackSyringe(ItemDefinition source,ItemDefinition target,Color tint){ Pending[target.ID]=(source,target,0,false,true,tint);Failed.Remove(target.ID); }
    /// <summary>
    /// Runs only with persistence ready and not failed, and iterates over a snapshot because
    /// finished entries are removed. Sources without an icon stay pending. The whole source texture
    /// is blitted into a temporary render target so ReadPixels can read it.
    /// </summary>
    internal static void Refresh(){ if(!StrainPersistence.Ready||StrainPersistence.Failed)return; foreach(var pending in Pending.ToArray()) { if(Failed.Contains(pending.Key))continue; var source=pending.Value.Source;var target=pending.Value.Target;var crystal=pending.Value.Crystal;var syringe=pending.Value.Syringe; if(source.Icon==null)continue; Texture2D? texture=null;RenderTexture? icon=null;var previousTarget=RenderTexture.active;try{ var r=source.Icon.textureRect;var rect=source.Icon.rect;var offset=source.Icon.textureRectOffset;icon=RenderTexture.GetTemporary(source.Icon.texture.width,source.Icon.texture.height,0,RenderTextureFormat.ARGB32);Graphics.Blit(source.Icon.texture,icon);RenderTexture.active=icon;
            var canvas=LiquidIconRules.Canvas((int)rect.width,(int)rect.height,Mathf.RoundToInt(offset.x),Mathf.RoundToInt(offset.y),crystal);
            // The canvas is cleared to transparent before the sprite's texture rect is read in at
            // the canvas offset.
            texture=new Texture2D(canvas.Width,canvas.Height,TextureFormat.RGBA32,false);texture.SetPixels32(new Color32[texture.width*texture.height]);texture.Apply();texture.ReadPixels(r,canvas.X,canvas.Y);texture.Apply();
            var sourceColor=syringe?new Color(1f,0.7971822f,0.481132f):(source.TryCast<LiquidMethDefinition>()?.StaticLiquidColor??Color.yellow);
            // Only the hue and saturation of the source and target colours are used; each pixel
            // keeps its own value.
            Color.RGBToHSV(sourceColor,out var sourceH,out var sourceS,out _);Color.RGBToHSV(syringe?pending.Value.Tint:crystal?HeavenlyMethVisuals.CrystalColor(pending.Value.Quality):HeavenlyMethVisuals.LiquidColor(pending.Value.Quality),out var targetH,out var targetS,out _);
            // Crystal mode recolours every non-transparent pixel with adjusted saturation. Liquid
            // mode recolours only pixels that LiquidIconRules accepts. Alpha is preserved, and
            // zero changed pixels throws so the entry is marked Failed.
            var pixels=texture.GetPixels32().ToArray();var changed=0;    for(var i=0;i<pixels.Length;i++){Color.RGBToHSV(pixels[i],out var pixelH,out var pixelS,out var pixelV);if((crystal?pixels[i].a==0:!LiquidIconRules.IsLiquidPixel(sourceH,sourceS,pixelH,pixelS,pixels[i].a)))continue;var tint=Color.HSVToRGB(targetH,crystal?LiquidIconRules.CrystalSaturation(targetS,pixelS,pixelV):targetS,pixelV);tint.a=pixels[i].a/255f;pixels[i]=tint;changed++;}if(changed==0)throw new InvalidOperationException("No tintable pixels found in the native icon.");
            texture.SetPixels32(pixels);texture.Apply();texture.filterMode=FilterMode.Bilinear;
            // The source pivot is shifted by the canvas position minus the trim offset, then
            // normalised to the new texture. Clearing texture afterwards stops finally from
            // destroying the texture the sprite now uses.
            var pivot=new Vector2((source.Icon.pivot.x+canvas.X-offset.x)/texture.width,(source.Icon.pivot.y+canvas.Y-offset.y)/texture.height);var tinted=Sprite.Create(texture,new Rect(0,0,texture.width,texture.height),pivot,source.Icon.pixelsPerUnit);tinted.name=target.ID+".icon";UnityEngine.Object.DontDestroyOnLoad(texture);UnityEngine.Object.DontDestroyOnLoad(tinted);target.Icon=tinted;RefineryBeakerPanel.IconChanged(target.ID);texture=null;
                // Makes slots already holding the target redraw with the new icon.
                foreach(var slot in InventoryExchange.Slots())if(slot.ItemInstance?.Definition.ID==target.ID)slot.ItemDataChanged();
                // On failure the entry is marked failed and the native icon stays. Finally always
                // restores the previous render target and releases the temporary one.
                Pending.Remove(pending.Key); }catch(Exception error){Failed.Add(pending.Key);BrateVoMod.Log.Warning($"Custom item icon unavailable; retained native icon: {error.Message}");}finally{RenderTexture.active=previousTarget;if(icon!=null)RenderTexture.ReleaseTemporary(icon);if(texture!=null)UnityEngine.Object.Destroy(texture);}
        }
    }
}
