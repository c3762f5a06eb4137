/*
 * Builds item definitions for unmixed meth-kind basic strains packaged as vials, plus one empty
 * package item, and gives them stored, held and station visuals and generated icons. Ensure
 * creates each definition once and re-adds any the registry lacks. Add builds each definition's
 * objects from a template that Template caches per model key; the vial template loads an asset or
 * falls back to a native container, and PseudoVialVisuals adds a procedural white powder. Measure
 * and Normalize size models by their visible mesh geometry. Refresh calls Ensure, renders missing
 * icons once the icon generator is ready, and then updates shops and inventory slots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.StationFramework;
using S1API.Shops;
using UnityEngine;

namespace BrateVo;

internal static class PseudoVialItems
{
    internal const string EmptyPackageId = "strainonator.emptypseudopackage";
    internal const string BaseAsset = "Pseudo-Processor/Items/Base-Vial.glb";
    private const string PackageModel = "Native-Empty-Pseudo-Package";
    /// <summary>
    /// Keyed by item ID and filled only by Add; Ensure checks it so definitions are never rebuilt,
    /// only re-registered.
    /// </summary>
    private static readonly Dictionary<string,StorableItemDefinition> Definitions=new();
    private static readonly List<ReGeneAsset> Assets=new();
    /// <summary>
    /// Caches one root object and its normalized size per template key, so every definition sharing
    /// a key instantiates the same source model.
    /// </summary>
    private static readonly Dictionary<string,(GameObject Model,Vector3 Size)> Models=new();
    /// <summary>
    /// IDs whose icons rendered successfully; a failed render is not added, so the next Refresh
    /// retries it.
    /// </summary>
    private static readonly HashSet<string> RenderedIcons=new();
    internal static string VialId(StrainRecord basic)=>PseudoPackagingRules.VialId(basic);
    internal static bool TryBase(string id,out StrainRecord record)=>PseudoPackagingRules.TryBase(GeneticsItems.Basics,id,out record);
    /// <summary>
    /// Reverse lookup: scans unmixed meth basics (no ingredients) for one whose computed vial ID
    /// equals id; record is null when nothing matches.
    /// </summary>
    internal static bool TryVial(string id,out StrainRecord record)
    {
        record=GeneticsItems.Basics.FirstOrDefault(b=>b.Kind==StrainKind.Meth&&b.Ingredients.Length==0&&VialId(b)==id); return record!=null;
    }
    internal static void Ensure()
    {
        // Re-adds already built definitions that the registry no longer contains before any new
        // ones are created.
        foreach(var d in Definitions.Values) if(!Registry.ItemExists(d.ID)) Singleton<Registry>.Instance.AddToRegistry(d);
        // The empty seed vial acts as donor for category, fallback legal status and the vial's
        // stored footprint, pose and first icon.
        var container=GeneticsItems.Get("strainonator.emptyseedvial").Cast<StorableItemDefinition>();
        // The empty package has no source, so Add builds a plain storable definition with no
        // quality.
        if(!Definitions.ContainsKey(EmptyPackageId))Add(EmptyPackageId,"Empty Pseudo Package",SonProductDescriptions.Fixed(EmptyPackageId,""),container,null);
        foreach(var basic in GeneticsItems.Basics.Where(b=>b.Kind==StrainKind.Meth&&b.Ingredients.Length==0))
        {
            var source=GeneticsItems.Get(basic.InputId).Cast<QualityItemDefinition>(); var vial=VialId(basic);
            if(!Definitions.ContainsKey(vial))Add(vial,source.Name,SonProductDescriptions.ForStrain(basic,vial,false,""),container,source);
            // Runs even when the definition already existed, so the vial keeps the source item's
            // current name.
            Definitions[vial].Name=source.Name;
        }
    }
    internal static QualityItemInstance CreateVial(ItemInstance source,int quantity)
    {
        // Rejects anything that is not a base ID held as a quality instance whose quality is a
        // defined enum value.
        if(!TryBase(source.Definition.ID,out var basic)||source.TryCast<QualityItemInstance>()is not {Quality: {} quality}
           ||!Enum.IsDefined(typeof(EQuality),quality)) throw new InvalidOperationException(ModText.T("Only unmixed SON Base Pseudo can be unpacked."));
        // A fresh instance with the same definition, quantity and quality; if its serialized data
        // differs, the source carries data a vial would lose, so it throws before the caller
        // consumes anything.
        var exact=new QualityItemInstance(source.Definition,source.Quantity,quality);
        if(!Same(source,exact))throw new InvalidOperationException(ModText.T("This Base Pseudo has unsupported item data; nothing was consumed."));
        // The vial uses the caller's quantity, not the source stack's quantity.
        return new(GeneticsItems.Get(VialId(basic)),quantity,quality);
    }
    /// <summary>
    /// Two nulls count as equal; otherwise definition ID, quantity, data type and ordinal JSON text
    /// must all match.
    /// </summary>
    internal static bool Same(ItemInstance a,ItemInstance b)=>a==null?b==null:b!=null&&a.Definition.ID==b.Definition.ID&&a.Quantity==b.Quantity
        &&a.GetItemData().DataType==b.GetItemData().DataType&&string.Equals(a.GetItemData().GetJson(false),b.GetItemData().GetJson(false),StringComparison.Ordinal);
    /// <summary>
    /// An empty slot always accepts. Otherwise stacking must be allowed in both directions and
    /// one-unit copies must match, so a stack of 5 and a stack of 2 are compared at 1 each.
    /// </summary>
    internal static bool StackMatches(ItemInstance existing,ItemInstance produced)=>existing==null
        ||existing.CanStackWith(produced,false)&&produced.CanStackWith(existing,false)&&Same(existing.GetCopy(1),produced.GetCopy(1));
    private static void Add(string id,string name,string description,StorableItemDefinition donor,QualityItemDefinition source)
    {
        // A quality definition is created when a source exists so vials carry quality, then used
        // through its storable base type.
        var d=source==null?ScriptableObject.CreateInstance<StorableItemDefinition>():ScriptableObject.CreateInstance<QualityItemDefinition>().Cast<StorableItemDefinition>(); d.ID=id;d.name=id;d.Name=name;d.Description=description;
        // Stack limit follows the source, or 20 for the empty package; prices are zeroed.
        d.Category=donor.Category;d.legalStatus=source?.legalStatus??donor.legalStatus;d.StackLimit=source?.StackLimit??20;d.UsableInFilters=true; d.BasePurchasePrice=0;d.ResellMultiplier=0;d.RequiresLevelToPurchase=false;
        if(source!=null)d.Cast<QualityItemDefinition>().DefaultQuality=source.DefaultQuality; d.StationItem=null;
        var (model,size)=Template(source==null);
        // The empty package borrows from the native package and vials from the donor: footprint,
        // held pose and initial icon.
        var package=source==null?NativePackage():donor;
        var stored=new GameObject("Pseudo_Stored_"+id); stored.transform.SetParent(GeneticsItems.Root,false);
        var component=stored.AddComponent<StoredItem>(); component._coordinateFootprintTilePairs=package.StoredItem._coordinateFootprintTilePairs;
        var buildPoint=new GameObject("BuildPoint").transform; buildPoint.SetParent(stored.transform,false); component.buildPoint=buildPoint;
        // The vial template is centered on its origin by Normalize, so half its height below puts
        // the base on the build point; at height .09 that is -0.045.
        buildPoint.localPosition=source==null?package.StoredItem.buildPoint.localPosition:Vector3.down*(size.y*.5f);
        UnityEngine.Object.Instantiate(model,stored.transform,false);stored.SetActive(true);d.StoredItem=component;
        var held=new GameObject("Pseudo_Held_"+id);held.transform.SetParent(GeneticsItems.Root,false);
        var equippable=held.AddComponent<Equippable_Viewmodel>();
        var pose=package.Equippable?.TryCast<Equippable_Viewmodel>();
        // Without a viewmodel on the package, a fixed default offset and zero rotation are used.
        equippable.localPosition=pose?.localPosition??new(.15f,-.2f,.35f);equippable.localEulerAngles=pose?.localEulerAngles??Vector3.zero;
        equippable.localScale=source==null?pose?.localScale??Vector3.one:Vector3.one;equippable.CanInteractWhenEquipped=equippable.CanPickUpWhenEquipped=true;
        UnityEngine.Object.Instantiate(model,held.transform,false);held.SetActive(true);d.Equippable=equippable;
        // Only the empty package gets a station item, with empty module lists.
        if(source==null)
        {
            var station=new GameObject("Pseudo_EmptyPackage_Station");station.transform.SetParent(GeneticsItems.Root,false);
            var module=station.AddComponent<StationItem>();module.Modules=new();module._ActiveModules_k__BackingField=new();
            UnityEngine.Object.Instantiate(model,module.transform,false);d.StationItem=module;
        }
        // The borrowed icon stays until Refresh renders a dedicated one.
        d.Icon=package.Icon; GeneticsItems.Register(d); Definitions.Add(id,d);
    }
    /// <summary>
    /// Returns the cached entry when present; otherwise builds, caches and returns it, so each key
    /// is built once.
    /// </summary>
    private static (GameObject Model,Vector3 Size) Template(bool package)
    {
        var file=package?PackageModel:BaseAsset;
        if(Models.TryGetValue(file,out var model))return model;
        GameObject root;
        if(package)
        {
            // The empty package copies the native package graphics and keeps their measured size
            // without rescaling.
            root=PseudoPackagingModel.Empty(NativePackage().StoredItem.transform,GeneticsItems.Root);
            var value=(root,Measure(root.transform).size);Models.Add(file,value);return value;
        }
        try
        {
            var asset=new ReGeneAsset(file,GeneticsItems.Root);Assets.Add(asset);root=asset.Root;
            // A missing expected node throws InvalidDataException, which is not caught here; only
            // a missing file falls back.
            if(!asset.Nodes.ContainsKey("Base_Vial_Item"))throw new InvalidDataException(ModText.T("Pseudo item export is missing its expected root: ")+file);
            if(asset.Nodes.TryGetValue("Base_Vial_Liquid",out var liquid))liquid.gameObject.SetActive(false);
        }
        catch(FileNotFoundException)
        {
            root=ReGeneItems.Vial(GeneticsItems.Root);BrateVoMod.Log.Warning("Pseudo item asset unavailable: "+file+". Using the native container with pseudo powder.");
        }
        // Powder is applied to both the loaded asset and the fallback container, then the result
        // is scaled to .09 tall.
        PseudoVialVisuals.Apply(root);
        var size=Normalize(root.transform,.09f);Models.Add(file,(root,size));return (root,size);
    }
    /// <summary>
    /// Uses the base item of the first unmixed meth basic; First throws if there is none.
    /// </summary>
    private static StorableItemDefinition NativePackage()=>GeneticsItems.Get(GeneticsItems.Basics.First(b=>b.Kind==StrainKind.Meth&&b.Ingredients.Length==0).BaseId).Cast<StorableItemDefinition>();
    internal static void ApplyEmptyPackage(Transform anchor)
    {
        // Returns early when the anchor already has this child, so repeated calls add graphics
        // only once.
        if(anchor.Find("Pseudo_EmptyPackage_Graphics")!=null)return;
        // Renderers are collected before the new graphics are added, so only the pre-existing ones
        // get hidden.
        var renderers=anchor.GetComponentsInChildren<Renderer>(true).ToArray();
        PseudoPackagingModel.Empty(NativePackage().StoredItem.transform,anchor);
        foreach(var renderer in renderers)renderer.enabled=false;
    }
    /// <summary>
    /// Flattens every enabled mesh renderer on an active branch under source into copies under a
    /// new object, expressed in source's local space and sharing meshes and materials.
    /// </summary>
    internal static GameObject Graphics(Transform source,Transform parent)
    {
        var graphics=new GameObject("Pseudo_Graphics");graphics.transform.SetParent(parent,false);
        foreach(var r in source.GetComponentsInChildren<MeshRenderer>(true))if(r.enabled)
        {
            var activeBranch=true;
            // Walks up to source and skips renderers under any inactive ancestor.
            for(var t=r.transform;t!=source&&t!=null;t=t.parent)if(!t.gameObject.activeSelf){activeBranch=false;break;}
            var mesh=r.GetComponent<MeshFilter>()?.sharedMesh;if(!activeBranch||mesh==null)continue;
            var copy=new GameObject(r.name);copy.transform.SetParent(graphics.transform,false);
            copy.transform.localPosition=source.InverseTransformPoint(r.transform.position);
            copy.transform.localRotation=Quaternion.Inverse(source.rotation)*r.transform.rotation;
            // Scale is the ratio of lossy scales per axis; a renderer at 2 under a source at 0.5
            // gets 4.
            copy.transform.localScale=new(r.transform.lossyScale.x/source.lossyScale.x,r.transform.lossyScale.y/source.lossyScale.y,
                r.transform.lossyScale.z/source.lossyScale.z);
            copy.AddComponent<MeshFilter>().sharedMesh=mesh;copy.AddComponent<MeshRenderer>().sharedMaterials=r.sharedMaterials;
        }
        return graphics;
    }
    internal static GameObject TaskVial(Transform parent)
    {
        // A new instance of the cached vial template, rescaled to .16 tall without touching the
        // cached one.
        var vial=UnityEngine.Object.Instantiate(Template(false).Item1,parent,false);
        Normalize(vial.transform,.16f);return vial;
    }
    internal static Bounds Measure(Transform root)
    {
        Bounds? bounds=null;
        foreach(var r in root.GetComponentsInChildren<MeshRenderer>(true))if(r.enabled)
        {
            var activeBranch=true;
            for(var t=r.transform;t!=root&&t!=null;t=t.parent)if(!t.gameObject.activeSelf){activeBranch=false;break;}
            var mesh=r.GetComponent<MeshFilter>()?.sharedMesh;if(!activeBranch||mesh==null)continue;
            // Maps each mesh's local bounds into root space, so the root's own transform is left
            // out of the measurement.
            var toRoot=root.worldToLocalMatrix*r.transform.localToWorldMatrix;
            // MeshRenderer.bounds is world space; measuring the local mesh bounds in root space avoids root-scale inflation.
            for(var i=0;i<8;i++)
            {
                // Bit i selects the sign on each axis, giving the eight corners of the mesh
                // bounds.
                var point=toRoot.MultiplyPoint3x4(mesh.bounds.center+Vector3.Scale(mesh.bounds.extents,
                    new((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1)));
                // The first corner seeds a zero-size box, so the result never includes the origin
                // unless geometry does.
                var current=bounds??new(point,Vector3.zero);current.Encapsulate(point);bounds=current;
            }
        }
        if(bounds==null)throw new InvalidDataException(ModText.T("Pseudo item has no visible geometry."));
        return bounds.Value;
    }
    internal static Vector3 Normalize(Transform root,float size,bool longest=false)
    {
        // Measures height by default, or the longest axis when longest is set.
        var m=Measure(root);var max=longest?Math.Max(m.size.x,Math.Max(m.size.y,m.size.z)):m.size.y;
        if(!float.IsFinite(max)||max<=0)throw new InvalidDataException(ModText.T("Pseudo item has invalid dimensions."));
        // Uniform scale makes the chosen dimension equal size, and the offset puts the bounds
        // center on the parent origin. Height .3 and size .09 give scale .3; center y .15 gives
        // position y -0.045.
        root.localScale=Vector3.one*(size/max);root.localPosition=-m.center*(size/max);return m.size*(size/max);
    }
    internal static void Refresh()
    {
        Ensure(); var generator=Singleton<IconGenerator>.Instance;
        // Returns until the icon generator and its containers exist, so icons are produced on a
        // later call.
        if(generator?.CameraPosition==null||generator.ItemContainer==null||generator.MainContainer==null)return;
        foreach(var d in Definitions.Values.Where(d=>!RenderedIcons.Contains(d.ID)))
        {
            // Renders a flattened copy of the stored visuals; finally destroys it even when
            // continue skips ahead.
            var source=Graphics(d.StoredItem.transform,GeneticsItems.Root);
            try
            {
                // Turns the empty package to face the generator camera with a slight tilt.
                if(d.ID==EmptyPackageId)source.transform.localRotation=Quaternion.Inverse(generator.ItemContainer.rotation)
                    *generator.CameraPosition.rotation*Quaternion.Euler(0,0,-20)*Quaternion.FromToRotation(Vector3.up,Vector3.back);
                var sprite=S1API.Rendering.IconFactory.GenerateIconSprite(source.transform,128,false,true,d.ID==EmptyPackageId?.8f:.75f);
                // Sprite and texture survive scene loads so the icon stays valid after it is
                // assigned.
                if(sprite==null)continue;UnityEngine.Object.DontDestroyOnLoad(sprite);UnityEngine.Object.DontDestroyOnLoad(sprite.texture);
                d.Icon=sprite;RenderedIcons.Add(d.ID);ShopManager.RefreshItemIcon(d.ID);
                // Slots already holding this item are told to redraw with the new icon.
                if(PlayerSingleton<PlayerInventory>.Instance!=null)foreach(var slot in InventoryExchange.Slots())if(slot.ItemInstance?.Definition.ID==d.ID)slot.ItemDataChanged();
            }
            finally{UnityEngine.Object.Destroy(source);}
        }
    }
}
internal static class PseudoVialVisuals
{
    internal const string PowderName="Pseudo_WhitePowder";
    /// <summary>
    /// Both are created lazily once and kept across scene loads.
    /// </summary>
    private static Mesh _powder;private static Material _white;
    internal static Material White
    {
        get
        {
            if(_white!=null)return _white;
            // Prefers the URP Lit shader, then Standard, and throws if neither is found.
            _white=new(Shader.Find("Universal Render Pipeline/Lit")??Shader.Find("Standard")
                ?? throw new InvalidOperationException("No supported shader for pseudo powder."));
            _white.name="Pseudo_MatteWhitePowder";
            _white.color=new(.97f,.97f,.97f,1);
            // Color is set both through the color property and as _BaseColor; smoothness uses both
            // shaders' property names.
            _white.SetColor("_BaseColor",_white.color);
            _white.SetFloat("_Glossiness",.02f);
            _white.SetFloat("_Smoothness",.02f);_white.SetFloat("_Metallic",0);
            UnityEngine.Object.DontDestroyOnLoad(_white);return _white;
        }
    }
    internal static void Apply(GameObject model)
    {
        var transforms=model.GetComponentsInChildren<Transform>(true).ToArray();
        // Liquid, solids and stirrer nodes are hidden before any powder is added.
        foreach(var t in transforms)if(t.name=="Base_Vial_Liquid"||t.name=="Base_Pseudo_Solids"||t.name=="PP_Base_Stirrer")t.gameObject.SetActive(false);
        // Returns when powder already exists, so repeated calls add it only once.
        if(transforms.Any(t=>t.name==PowderName))return;
        // Uses the first transform named with both vial and glass, case-insensitive; First throws
        // if none matches.
        var glass=transforms.First(t=>t.name.Contains("vial",StringComparison.OrdinalIgnoreCase)&&t.name.Contains("glass",StringComparison.OrdinalIgnoreCase));
        var bounds=PseudoVialItems.Measure(glass);
        var child=new GameObject(PowderName);child.transform.SetParent(glass,false);
        var width=Math.Min(bounds.size.x,bounds.size.z)*.38f;
        // Keep powder above the model origin and close to the visible glass interior; a renderer-only AABB is not origin-centered.
        child.transform.localPosition=new(bounds.center.x,bounds.min.y+bounds.size.y*.06f,bounds.center.z);
        // The mesh spans -1..1 across and 0..about 1 high, so the powder's diameter is 76% of the
        // narrower side and its height 70% of the glass.
        child.transform.localScale=new(width,bounds.size.y*.70f,width);
        child.AddComponent<MeshFilter>().sharedMesh=PowderMesh();
        child.AddComponent<MeshRenderer>().sharedMaterial=White;
    }
    private static Mesh PowderMesh()
    {
        // A solid (base included) makes the domed powder readable.
        Vector3 Surface(int ring,int segment)
        {
            // segment%48 wraps segment 48 back to 0 to close the ring. Radius grows to 1 at ring
            // 6, and height falls from 1 at the center to .88 at the rim.
            var angle=segment%48*MathF.PI*2/48;var radius=ring/6f;
            // The center point gets no roughness so the dome's apex stays single.
            var roughness=ring==0?0:.013f*MathF.Sin(segment*7.3f+ring*3.1f);
            return new(MathF.Cos(angle)*radius,1-.12f*radius*radius+roughness,MathF.Sin(angle)*radius);
        }
        // The mesh is built once and cached for all vials.
        if(_powder!=null)return _powder;
        var v=new List<Vector3>();
        void Tri(Vector3 a,Vector3 c,Vector3 b){v.Add(a);v.Add(c);v.Add(b);}
        for(var s=0;s<48;s++)
        {
            for(var ring=0;ring<6;ring++)
            {
                var a=Surface(ring,s);var b=Surface(ring,s+1);var c=Surface(ring+1,s);var d=Surface(ring+1,s+1);
                // Ring 0 collapses to the center point, so it needs one triangle instead of two.
                if(ring==0)Tri(a,d,c);else{Tri(a,b,c);Tri(b,d,c);}
            }
            var outerA=Surface(6,s);var outerB=Surface(6,s+1);var baseA=new Vector3(outerA.x,0,outerA.z);var baseB=new Vector3(outerB.x,0,outerB.z);
            // Closes each segment with a side wall down to y 0 and a base triangle fanned from the
            // origin.
            Tri(outerA,outerB,baseA);Tri(outerB,baseB,baseA);Tri(Vector3.zero,baseA,baseB);
        }
        // Every triangle has its own three vertices (48 segments × 14 triangles = 2016 vertices),
        // so recalculated normals give faceted, granular shading.
        _powder=new Mesh{name="Pseudo_GranularPowder",vertices=v.ToArray(),triangles=Enumerable.Range(0,v.Count).ToArray()};
        _powder.RecalculateNormals();_powder.RecalculateBounds();UnityEngine.Object.DontDestroyOnLoad(_powder);return _powder;
    }
}
