/*
 * Harmony hooks send the game's pour, drag, grab and fill calls into ReGeneSession, which can
 * suppress or redirect the original methods. The rest defines the saved station state and pure
 * rules around it. That state is a 19-slot inventory, an ingredient order list, a reservation
 * receipt and a batch that walks a phase timeline. The rules check loaded saves, advance time
 * through the automatic phases, map the batch to an animation frame, and compute presentation,
 * packaging and syringe-motion values.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text.Json.Serialization;
using HarmonyLib;
using Il2CppScheduleOne.PlayerTasks; using Il2CppScheduleOne.StationFramework; using UnityEngine;
#nullable enable
namespace BrateVo;
[HarmonyPatch(typeof(PourableModule),"Start")] internal static class ReGenePourStartPatch {[HarmonyPostfix] static void Postfix(PourableModule __instance){ReGeneSession.Sync(__instance);}}
[HarmonyPatch(typeof(DraggableConstraint),"Start")] internal static class ReGenePourJointPatch {[HarmonyPostfix] static void Postfix(DraggableConstraint __instance){ReGeneSession.ConfigureJoint(__instance);}}
[HarmonyPatch(typeof(Draggable),"StartClick")] internal static class ReGeneGrabPatch {[HarmonyPrefix] static void Prefix(Draggable __instance,ref RaycastHit hit){ReGeneSession.Grab(__instance,ref hit);}}
/// <summary>
/// A Harmony prefix that returns false skips the original Awake, so only the object with this exact
/// name is left uninitialised by Fillable.
/// </summary>
[HarmonyPatch(typeof(Fillable),"Awake")] internal static class ReGeneReceiverAwakePatch {[HarmonyPrefix] static bool Prefix(Fillable __instance){return __instance.gameObject.name!="ReGene_FunnelReceiver";}}
/// <summary>
/// Prepare's return value decides whether the game's own UpdatePouring runs for this module.
/// </summary>
[HarmonyPatch(typeof(PourableModule),"UpdatePouring")] internal static class ReGenePourRoutingPatch {[HarmonyPrefix] static bool Prefix(PourableModule __instance){return ReGeneSession.Prepare(__instance);}}
/// <summary>
/// The finalizer runs even when the prefix or the original throws, so each Transfer call is paired
/// with EndTransfer.
/// </summary>
[HarmonyPatch(typeof(PourableModule),"PourAmount")] internal static class ReGenePourTransferPatch {[HarmonyPrefix] static bool Prefix(PourableModule __instance,ref float amount){return ReGeneSession.Transfer(__instance,ref amount);} [HarmonyFinalizer] static void Finalizer(PourableModule __instance){ReGeneSession.EndTransfer(__instance);}}
/// <summary>
/// When Receive returns false, the liquid is not added to the Fillable by the original method.
/// </summary>
[HarmonyPatch(typeof(Fillable),"AddLiquid")] internal static class ReGeneReceiverPatch {[HarmonyPrefix] static bool Prefix(Fillable __instance,string label,float volume,Color color){return ReGeneSession.Receive(__instance,label,volume,color);}}
public sealed class ReGeneSlotSave {public string? Json{get;set;} public string? Type{get;set;}}
public sealed class StationInputReceipt
{
    public int[] Indices{get;set;}=Array.Empty<int>(); public int[] Quantities{get;set;}=Array.Empty<int>(); public ReGeneSlotSave[] Before{get;set;}=Array.Empty<ReGeneSlotSave>(); public ReGeneSlotSave[] After{get;set;}=Array.Empty<ReGeneSlotSave>(); public int[] Order{get;set;}=Array.Empty<int>();
    public void Validate(int slotCount)
    {
        // Indices must be non-empty, distinct and inside [0, slotCount). Quantities, Before and
        // After are parallel to Indices, with each quantity between 1 and 1000. Order is a
        // distinct subset of Indices.
        if(Indices==null||Quantities==null||Before==null||After==null||Order==null||Indices.Length==0||Indices.Length>slotCount||Indices.Distinct().Count()!=Indices.Length||Indices.Any(i=>i<0||i>=slotCount)||Quantities.Length!=Indices.Length||Quantities.Any(q=>q<1||q>1000)||Before.Length!=Indices.Length||After.Length!=Indices.Length||Order.Length>slotCount||Order.Distinct().Count()!=Order.Length||Order.Any(i=>!Indices.Contains(i)))throw new InvalidDataException("Invalid station input receipt.");
        // Json and Type are either both null (empty slot) or both non-blank, with length caps of
        // 65536 and 256.
        foreach(var slot in Before.Concat(After)) if(slot==null||(slot.Json==null)!=(slot.Type==null)||slot.Json?.Length>65536||slot.Type?.Length>256||slot.Json!=null&&(string.IsNullOrWhiteSpace(slot.Json)||string.IsNullOrWhiteSpace(slot.Type)))throw new InvalidDataException("Invalid station receipt item.");
        // Every reserved slot must have held an item before the batch, while After entries may be
        // empty.
        if(Before.Any(i=>i.Json==null))throw new InvalidDataException("Missing original station input.");
    }
}
public sealed class ReGeneBatch
{
    /// <summary>
    /// Pour, Draw and Inject are 0..1 progress values, and Elapsed is measured within the current
    /// phase only. ReagentId is left out of the serialized output when null.
    /// </summary>
    public string RecipeKey{get;set;}=""; public string InputId{get;set;}=""; public ReGenePhase Phase{get;set;}=ReGenePhase.Processor; public double Duration{get;set;}=150; public double Elapsed{get;set;} [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public string? ReagentId{get;set;} public int Quality{get;set;} public float Pour{get;set;} public float Draw{get;set;} public float Inject{get;set;} public bool CapRemoved{get;set;} public bool OutputCommitted{get;set;} public bool TrashReleased{get;set;} public bool DingPlayed{get;set;} public StationInputReceipt? Inputs{get;set;}
}
public sealed class ReGeneSave
{
    public ReGeneSlotSave[] Slots{get;set;}=Enumerable.Range(0,ReGeneStateRules.SlotCount).Select(_=>new ReGeneSlotSave()).ToArray(); public List<int> Order{get;set;}=new(); public ReGeneBatch? Batch{get;set;} public void Validate()=>ReGeneStateRules.Validate(this);
}
public static class ReGeneStateRules
{
    /// <summary>
    /// Slots 0 to 2 are the fixed inputs; slots 3 to 18 hold up to 16 ingredients.
    /// </summary>
    public const int SlotCount=19; public const string LegacyReservation="Older batch: exact refund unavailable. Continue to finish.";
    /// <summary>
    /// The phase comparison relies on the enum's declaration order.
    /// </summary>
    public static bool BeforeProcessing(ReGeneBatch? batch)=>batch!=null&&batch.Phase<ReGenePhase.Processing;
    /// <summary>
    /// The index is moved to the end when its item changes, removed when emptied, and left in place
    /// when unchanged. For example, with order [5,3], changing slot 5 from "a" to "b" gives [3,5].
    /// </summary>
    public static void OrderChanged(List<int> order,int index,string? previous,string? current)
    {
        if(index<3||index>=SlotCount)throw new ArgumentOutOfRangeException(nameof(index));
        if(current==null||current!=previous)order.Remove(index);
        if(current!=null&&!order.Contains(index))order.Add(index);
    }
    /// <summary>
    /// These phases progress with time alone; every other phase waits on the player.
    /// </summary>
    public static bool Automatic(ReGenePhase phase)=>phase is ReGenePhase.Processor or ReGenePhase.Reaction or ReGenePhase.SeedTreatment or ReGenePhase.Lift or ReGenePhase.Processing or ReGenePhase.Return;
    /// <summary>
    /// The frame arithmetic uses 24 frames per unit. Processor's 1.25 spans frames 30 to 60, and
    /// Return's 4.0833 spans 3882 to 3980, the Collect frame.
    /// </summary>
    public static double PhaseDuration(ReGeneBatch batch)=>batch.Phase switch
    {
        ReGenePhase.Processor=>1.25,
        ReGenePhase.Reaction=>6.0,
        ReGenePhase.SeedTreatment=>1.5,
        ReGenePhase.Lift=>1.25,
        ReGenePhase.Processing=>batch.Duration,
        ReGenePhase.Return=>4.083333333333333,
        _=>0.0
    };
    public static void Advance(ReGeneBatch batch,double delta,bool paused)
    {
        // Non-finite, zero or negative deltas are ignored, so time never runs backward.
        if(paused||!Automatic(batch.Phase)||!double.IsFinite(delta)||delta<=0)return;
        var remaining=delta;
        // Leftover time carries into the next automatic phase. It is dropped once a player-driven
        // phase is reached. Example: Processor at 1.0 with delta 1.0 uses 0.25, switches to Pour,
        // and discards 0.75.
        while(remaining>0&&Automatic(batch.Phase))
        {
            // Math.Max keeps the step at zero if Elapsed already exceeds the duration, which lets
            // the phase finish immediately.
            var add=Math.Min(remaining,Math.Max(0,PhaseDuration(batch)-batch.Elapsed));
            batch.Elapsed+=add;remaining-=add;
            // The 1e-08 slack lets floating-point drift still complete a phase.
            if(batch.Elapsed+1e-08<PhaseDuration(batch))break;
            // Only automatic phases reach this switch, so the default case handles Return.
            batch.Phase=batch.Phase switch
            {
                ReGenePhase.Processor=>ReGenePhase.Pour,
                ReGenePhase.Reaction=>ReGenePhase.Draw,
                ReGenePhase.SeedTreatment=>ReGenePhase.Lift,
                ReGenePhase.Lift=>ReGenePhase.Processing,
                ReGenePhase.Processing=>ReGenePhase.Return,
                _=>ReGenePhase.Collect
            };
            batch.Elapsed=0;
        }
    }
    public static float Frame(ReGeneBatch? batch)
    {
        // Frame 18 is the idle pose with no batch.
        if(batch==null)return 18;
        var elapsed=(float)batch.Elapsed;
        return batch.Phase switch
        {
            ReGenePhase.Processor=>30+elapsed*24,
            ReGenePhase.Pour=>60,
            ReGenePhase.Reaction=>60+(float)(batch.Elapsed/PhaseDuration(batch))*52,
            ReGenePhase.Draw=>112+batch.Draw*32,
            ReGenePhase.Transfer=>144,
            ReGenePhase.Inject=>192+batch.Inject*24,
            ReGenePhase.SeedTreatment=>216+elapsed*24,
            ReGenePhase.Lift=>252+elapsed*24,
            ReGenePhase.Processing=>282+(float)(batch.Elapsed/batch.Duration)*3600,
            ReGenePhase.Return=>3882+elapsed*24,
            ReGenePhase.Collect=>3980,
            _=>18
        };
    }
    public static void Validate(ReGeneSave state,IEnumerable<StrainRecord>? strains=null)
    {
        // Order is capped at 16 distinct ingredient indices, each between 3 and 18.
        if(state==null||state.Slots==null||state.Slots.Length!=SlotCount||state.Order==null||state.Order.Count>16||state.Order.Distinct().Count()!=state.Order.Count||state.Order.Any(i=>i<3||i>=SlotCount))throw new InvalidDataException("Invalid MarryJane-O-Nator inventory.");
        foreach(var slot in state.Slots)if(slot==null||(slot.Json==null)!=(slot.Type==null)||slot.Json?.Length>65536||slot.Type?.Length>256||slot.Json!=null&&(string.IsNullOrWhiteSpace(slot.Json)||string.IsNullOrWhiteSpace(slot.Type)))throw new InvalidDataException("Invalid saved MarryJane-O-Nator item.");
        // Order must list exactly the occupied ingredient slots, no more and no fewer.
        if(state.Order.Any(i=>state.Slots[i].Json==null)||Enumerable.Range(3,16).Any(i=>state.Slots[i].Json!=null&&!state.Order.Contains(i)))throw new InvalidDataException("MarryJane-O-Nator ingredient order does not match its slots.");
        var batch=state.Batch;
        if(batch==null)return;
        var inputs=batch.Inputs;
        if(inputs!=null)
        {
            inputs.Validate(SlotCount);
            // A reservation covers slots 0, 1 and 2 in that order, followed by the ingredient
            // order, with one unit taken from each.
            if(!inputs.Indices.SequenceEqual(new[]{0,1,2}.Concat(inputs.Order))||inputs.Order.Any(i=>i<3)||inputs.Quantities.Any(q=>q!=1))throw new InvalidDataException("Invalid MarryJane-O-Nator reservation order.");
        }
        // Progress values must agree with the phase: zero before their phase and exactly one after
        // it. Pouring requires the cap to be removed, output and trash flags appear only in
        // Collect, and Elapsed may not exceed the phase length.
        if(!Enum.IsDefined(typeof(ReGenePhase),batch.Phase)||batch.Phase==ReGenePhase.Empty||string.IsNullOrWhiteSpace(batch.RecipeKey)||batch.RecipeKey.Length>160||string.IsNullOrWhiteSpace(batch.InputId)||batch.InputId.Length>256||batch.Quality<0||batch.Quality>4||!double.IsFinite(batch.Duration)||batch.Duration<1||batch.Duration>86400||!double.IsFinite(batch.Elapsed)||batch.Elapsed<0||batch.Elapsed>PhaseDuration(batch)||new[]{batch.Pour,batch.Draw,batch.Inject}.Any(f=>!float.IsFinite(f)||f<0||f>1)||!batch.InputId.EndsWith(".preparedvial",StringComparison.Ordinal)||batch.ReagentId!=null&&batch.ReagentId is not "strainonator.maryjane" and not "strainonator.snowcap"||batch.Pour>0&&!batch.CapRemoved||batch.Phase<ReGenePhase.Pour&&batch.Pour!=0||batch.Phase<ReGenePhase.Draw&&batch.Draw!=0||batch.Phase<ReGenePhase.Inject&&batch.Inject!=0||batch.Phase>ReGenePhase.Pour&&batch.Pour!=1||batch.Phase>ReGenePhase.Draw&&batch.Draw!=1||batch.Phase>ReGenePhase.Inject&&batch.Inject!=1||(batch.OutputCommitted&&batch.Phase!=ReGenePhase.Collect||batch.TrashReleased&&batch.Phase!=ReGenePhase.Collect))throw new InvalidDataException("Invalid MarryJane-O-Nator cycle.");
        // When strains are supplied, the recipe must name a Hybrid or Super strain with
        // ingredients. Its base key plus ".preparedvial" must also equal InputId.
        if(strains!=null&&!strains.Any(s=>s.Key==batch.RecipeKey&&s.Kind is StrainKind.Hybrid or StrainKind.Super&&s.Ingredients.Length>0&&batch.InputId==StrainRules.Key(s.Kind,s.BaseId,Array.Empty<string>())+".preparedvial"))throw new InvalidDataException("MarryJane-O-Nator cycle references a missing seed strain.");
    }
}
public static class ReGenePresentationRules
{
    public const float HeldVialHeight=.09f;
    /// <summary>
    /// The clip is offset by 2/48, then advanced by the clamped fraction of the duration.
    /// </summary>
    public static float DockClipTime(float fraction,float duration)=>(2f/48f)+Math.Clamp(fraction,0,1)*duration;
    /// <summary>
    /// This is a quadratic ease-in over 0.65 time units; elapsed 0.325 gives 0.25.
    /// </summary>
    public static float IngredientDropFraction(float elapsed)=>float.IsFinite(elapsed)?Math.Clamp(elapsed/.65f,0,1)*Math.Clamp(elapsed/.65f,0,1):0;
    /// <summary>
    /// This returns the scale that makes an object of the given height appear 0.09 tall; a height
    /// of 0.18 gives 0.5.
    /// </summary>
    public static float HeldScale(float height){if(!float.IsFinite(height)||height<=0)throw new ArgumentOutOfRangeException(nameof(height));return HeldVialHeight/height;}
    public static int[] VisibleSlots(bool processor)=>processor?Enumerable.Range(3,16).ToArray():new[]{ReGeneProtocol.Seed,ReGeneProtocol.Vial,ReGeneProtocol.Reagent,ReGeneProtocol.Output};
    /// <summary>
    /// The medium stays at zero until the injection passes 0.375, then smoothsteps to one. Inject
    /// 0.6875 gives 0.5, and it holds at one until Return.
    /// </summary>
    public static float SeedMediumFraction(ReGeneBatch? batch){if(batch==null||batch.Phase<ReGenePhase.Inject||batch.Phase>=ReGenePhase.Return)return 0;if(batch.Phase!=ReGenePhase.Inject)return 1;var u=Math.Clamp((batch.Inject-.375f)/.625f,0,1);return u*u*(3-2*u);}
}
public static class ReGenePackagingRules
{
    public const float CenterTolerance=.025f;
    /// <summary>
    /// The result is limited by seeds, vials and free stack room, and is zero when the output is
    /// full or holds an incompatible item. For example, 5 seeds, 3 vials, 8 in output with a limit
    /// of 10 gives 2.
    /// </summary>
    public static int BatchQuantity(int seeds,int vials,int output,int stackLimit,bool compatible)=>seeds<1||vials<1||output<0||stackLimit<1||output>=stackLimit||(output>0&&!compatible)?0:Math.Min(Math.Min(seeds,vials),stackLimit-output);
    /// <summary>
    /// The player must have moved and released the item within 0.025 of the centre, across both the
    /// x/y radius and the depth.
    /// </summary>
    public static bool Confirm(bool movedByPlayer,bool released,float x,float y,float depth)=>movedByPlayer&&released&&float.IsFinite(x)&&float.IsFinite(y)&&float.IsFinite(depth)&&x*x+y*y<=CenterTolerance*CenterTolerance&&Math.Abs(depth)<=CenterTolerance;
    /// <summary>
    /// The locks are restored in finally, even if write throws.
    /// </summary>
    public static void WriteReservation(Action<bool> setLocks,Action write){try{setLocks(false);write();}finally{setLocks(true);}}
}
internal static class ReGeneSyringeMotion
{
    internal const float SeatDuration=.35f,Duration=1.6f,LiftHeight=.1f,LiftFraction=.375f,StrokeLength=.135f;
    internal static float Smooth(float value){value=Math.Clamp(value,0,1);return value*value*(3-2*value);}
    /// <summary>
    /// The syringe rises 0.1 over the first 37.5% of progress.
    /// </summary>
    internal static float Lift(float progress)=>LiftHeight*Smooth(progress/LiftFraction);
    /// <summary>
    /// The plunger stroke spans the remaining 62.5%; progress 0.5 gives Smooth(0.2) = 0.104.
    /// </summary>
    internal static float Stroke(float progress)=>Smooth((progress-LiftFraction)/(1-LiftFraction));
    /// <summary>
    /// A full motion takes 1.6 delta units, and invalid deltas leave progress unchanged.
    /// </summary>
    internal static float Advance(float progress,float delta)=>float.IsFinite(delta)&&delta>0?Math.Clamp(progress+delta/Duration,0f,1f):progress;
}
