/*
 * Tracks tutorial progress for five station walkthroughs in a string-keyed integer ledger. A
 * walkthrough's own key marks it as owned and holds its count of done steps. Each recorded step is
 * stored under key/step with value 1, and key/objectives.v2 holds 1 or 2. Purchase adds
 * walkthroughs, the Record methods add steps only once their prerequisite is done, and Upgrade
 * converts ledgers that lack the objectives.v2 entry. Mask and PresentedMask turn the ledger into
 * one bit per step, inferring skipped steps through Done.
 */
using System.Linq;

namespace BrateVo;

internal static class SonTutorialPlan
{
    /// <summary>
    /// Ledger key that, when its value is exactly 1, makes every mask read as full and makes
    /// Purchase, Record and Upgrade return false without writing.
    /// </summary>
    internal const string CompletedMissions = "son.missions.completed";

    internal sealed record StepInfo(string Key, string Title);
    /// <summary>
    /// Station is the item id that unlocks the walkthrough in Purchase, and Kind selects which
    /// walkthroughs Record and the Record helpers write to.
    /// </summary>
    internal sealed record Walkthrough(string Key, string Title, string Station, StrainKind Kind, StepInfo[] Steps);
    /// <summary>
    /// Only receipts with a non-empty Id, a positive Quantity and CommittedCollection set are
    /// counted by DeliveredVials.
    /// </summary>
    internal readonly record struct VialReceipt(System.Guid Id, int Quantity, bool CommittedCollection);
    /// <summary>
    /// Slot identifies an inventory position, and RecordOwnedMaterials keeps one stack per nonzero
    /// Slot before summing quantities by Id.
    /// </summary>
    internal readonly record struct MaterialStack(long Slot, string Id, int Quantity);

    /// <summary>
    /// Step order matters: mask bit i belongs to Steps[i] after WithStationSteps has prepended its
    /// two station steps. The coca list reuses the seed steps without strain.produced and then
    /// appends harvest, cooking and a final strain.produced.
    /// </summary>
    internal static readonly Walkthrough[] Walkthroughs = new Walkthrough[]
    {
        new ("son.tutorial.weed", "MarryJane-O-Nator", "strainonator.regeneonator", StrainKind.Weed, SeedSteps()),
        new ("son.tutorial.coca", "MarryJane-O-Nator: Coca", "strainonator.regeneonator", StrainKind.Coca,
            [.. SeedSteps().Where(s => s.Key != "strain.produced"),
             S("strain.harvested",ModText.T("Harvest your custom coca leaves")),
             S("strain.cooking",ModText.T("Cook your harvested custom coca into cocaine")),
             S("strain.produced",ModText.T("Finish your custom cocaine"))]),
        new ("son.tutorial.meth", "Heisenberg-O-Nator", "strainonator.filter", StrainKind.Meth,
            [S("inputs.primary",ModText.T("Load liquid meth below Heavenly quality")),
             S("inputs.reagent",ModText.T("Load Cellurator")), S("inputs.container",ModText.T("Load an empty beaker")),
             S("machine.inputs",ModText.T("Begin the Heisenberg-O-Nator batch")),
             S("refinery.meth.poured",ModText.T("Pour liquid meth into its funnel")),
             S("refinery.cellurator.poured",ModText.T("Pour Cellurator into its funnel")),
             S("machine.processing",ModText.T("Start the Heisenberg-O-Nator cycle")),
             S("meth.refined",ModText.T("Finish the refined meth base")),
             S("output.collected",ModText.T("Collect the refined meth base"))]),
        new ("son.tutorial.spores", "Spore-O-Nator", "strainonator.sporechamber", StrainKind.Spores, [
            S("inputs.primary",ModText.T("Load the first full syringe")),S("inputs.secondary",
            ModText.T("Load a matching full syringe in the second input")),S("inputs.ingredient",ModText.T("Load two units of one mixing ingredient")),
            S("machine.inputs",ModText.T("Begin the Spore-O-Nator batch")),S("mixing.finished",ModText.T("Confirm the custom strain name")),
            S("machine.processing",ModText.T("Start the Spore-O-Nator cycle")),S("prototype.produced",ModText.T("Wait for both prototype syringes")),
            S("output.collected",ModText.T("Collect both prototype syringes")),
            .. Finish(paired: true),
            S("strain.inoculated",ModText.T("Inoculate a grain bag with your registered syringe")),
            S("spawn.incubated",ModText.T("Collect the incubated spawn from the spawn station")),
            S("strain.planted",ModText.T("Apply the incubated spawn to a prepared mushroom bed")),
            S("strain.produced",ModText.T("Harvest your custom mushrooms"))]),
        new ("son.tutorial.methmixer", "Crank-O-Nator", "strainonator.methmixer", StrainKind.Meth, [
            S("vials.purchased",ModText.T("Obtain an empty custom vial")),
            S("meth.unpack",ModText.T("Place all 12 Base Pseudo pills into an empty custom vial at a basic Packaging Station")),
            S("meth.glucos.purchased",ModText.T("Obtain Glucos")),
            S("meth.load.base",ModText.T("Load the Base Pseudo powder vial into Crank-O-Nator")),
            S("meth.load.glucos",ModText.T("Load a Glucos vial")),
            S("meth.load.ingredient",ModText.T("Add mixing ingredients to the Processor in the desired order")),
            S("meth.queue.finished",ModText.T("Choose Finished in the Crank-O-Nator Processor")),
            S("meth.named",ModText.T("Confirm the new mix name")),
            S("meth.start",ModText.T("Start the Crank-O-Nator processing cycle")),
            S("meth.ready",ModText.T("Wait for the prototype flask to finish")),
            S("meth.collected",ModText.T("Collect the prototype flask")), .. Finish(),
            S("meth.liquid",ModText.T("Cook your registered pseudo pills into liquid meth at a Chemistry Station")),
            S("strain.cooking",ModText.T("To improve the quality of your product, run it through Heisenberg-O-Nator. Then bake the liquid meth in a lab oven.")),
            S("strain.produced",ModText.T("Finish your custom meth"))])
    }.Select(WithStationSteps).ToArray();

    /// <summary>
    /// Prepends station.placed and station.opened, so every walkthrough's bit 0 and bit 1 are the
    /// station steps.
    /// </summary>
    private static Walkthrough WithStationSteps(Walkthrough w)
    {
        // Weed and coca share one station, so their text names both machines. Other walkthroughs
        // use their title up to the first colon, or the whole title if there is none.
        bool shared = w.Kind is StrainKind.Weed or StrainKind.Coca;
        StepInfo placed = S("station.placed", ModText.T("Place ")
            + (shared ? ModText.T("MarryJane-O-Nator or Coke-O-Nator") : w.Title.Split(':')[0])
            + (w.Kind == StrainKind.Weed ? ModText.T("\nWorks with all seed types.") : ""));
        StepInfo opened = S("station.opened", ModText.T("Open ")
            + (shared ? ModText.T("MarryJane-O-Nator or Coke-O-Nator") : w.Title.Split(':')[0])
            + (w.Kind == StrainKind.Weed ? ModText.T("\nWeed and coca use the same process.") : ""));
        // A `with` copy is returned, so each entry in Walkthroughs holds the extended step array.
        return w with { Steps = [placed, opened, .. w.Steps] };
    }

    /// <summary>
    /// A missing key or any value other than 1 counts as not completed.
    /// </summary>
    internal static bool MissionsCompleted(System.Collections.Generic.IReadOnlyDictionary<string,int> ledger) =>
        ledger.TryGetValue(CompletedMissions, out int missions) && missions == 1;
    private static StepInfo S(string key,string title)=> new(key,title);
    /// <summary>
    /// Shared closing steps for pickup, registration and purchase. The paired form only changes the
    /// text, for the spore walkthrough that delivers two syringes.
    /// </summary>
    private static StepInfo[] Finish(bool paired=false)=> [
        S("pickup.requested",ModText.T("Book prototype pickup in SON")),
        S("strain_registered",paired?ModText.T("Deposit two matching prototype syringes into Son's Shipping van"):
            ModText.T("Deposit the prototype into Son's Shipping van")),
        S("strain.purchased",ModText.T("Order and collect your registered strain from SON"))];

    private static StepInfo[] SeedSteps() => [S("seed.acquired",ModText.T("Obtain a supplier seed")), S("vials.purchased",ModText.T("Obtain two empty custom vials")),
            S("reagent.purchased",ModText.T("Obtain Mary Jane or Snowcap")),
            S("seed.repackaged",ModText.T("Package a supplier seed with an empty custom vial at a basic Packaging Station")),
            S("seed.collected",ModText.T("Collect the prepared seed vial")),
            S("inputs.primary",ModText.T("Load the prepared seed vial into MarryJane-O-Nator or Coke-O-Nator")),
            S("inputs.container",ModText.T("Load the second, empty custom vial")), S("inputs.reagent",ModText.T("Load Mary Jane or Snowcap")),
            S("inputs.ingredient",ModText.T("Add mixing ingredients in the desired order")),
            S("machine.inputs",ModText.T("Choose Finished in the Processor")),
            S("mixing.finished",ModText.T("Confirm the strain name")),
            S("seed.cap",ModText.T("Remove the reaction medium bottle cap")),
            S("machine.poured",ModText.T("Pour Mary Jane or Snowcap into the reaction vessel")),
            S("seed.plunger.drawn",ModText.T("Draw the mixture into the transfer plunger")),
            S("seed.docked",ModText.T("Dock the filled plunger in the middle bay")),
            S("seed.plunger.injected",ModText.T("Inject the mixture into the machine")), S("machine.processing",ModText.T("Start the seed processing cycle")),
            S("prototype.produced",ModText.T("Wait for the prototype vial to finish")),
            S("seed.trash",ModText.T("Remove the empty seed vial")),
            S("output.collected",ModText.T("Collect the prototype vial")), .. Finish(),
            S("strain.planted",ModText.T("Plant your registered strain")), S("strain.produced",ModText.T("Harvest your custom strain"))];

    /// <summary>
    /// Returns true only if at least one matching walkthrough was newly added. Walkthroughs already
    /// in the ledger keep their progress count and version.
    /// </summary>
    internal static bool Purchase(System.Collections.Generic.Dictionary<string,int> ledger,string item)
    {
        if (MissionsCompleted(ledger)) return false;
        bool changed=false;
        // MatchesStation lets the cokeonator item unlock both the weed and the coca walkthrough,
        // because both use the regeneonator station.
        foreach(var walk in Walkthroughs.Where(w=>MatchesStation(w,item)))
            if (ledger.TryAdd(walk.Key, 0)) { ledger[walk.Key + "/objectives.v2"]=1; changed=true; }
        return changed;
    }

    /// <summary>
    /// Coca is hidden because PresentedMask folds coca progress into the weed view.
    /// </summary>
    internal static bool ShouldPresent(Walkthrough walk)=>
        walk.Key != "son.tutorial.coca";
    internal static bool MatchesStation(Walkthrough walk, string item)=>
        walk.Station == item || item == "strainonator.cokeonator" && walk.Station == "strainonator.regeneonator";

    /// <summary>
    /// For weed, the result also includes coca progress. A weed step counts as done if the same
    /// step is done in coca, and weed's strain.produced is matched by coca's strain.harvested.
    /// </summary>
    internal static int PresentedMask(System.Collections.Generic.IReadOnlyDictionary<string, int> ledger, Walkthrough walk)
    {
        int mask = Mask(ledger, walk);
        if (walk.Key != "son.tutorial.weed") return mask;
        var coca = Walkthroughs.First(w => w.Key == "son.tutorial.coca");
        // A fully completed coca walkthrough fills every weed bit. With 3 steps, for example, (1
        // << 3) - 1 = 7, which sets bits 0 to 2.
        if (LegacyComplete(ledger, coca)) return (1 << walk.Steps.Length) - 1;
        for (int i = 0; i < walk.Steps.Length; i++)
            if (Done(ledger, coca, walk.Steps[i].Key == "strain.produced" ? "strain.harvested" : walk.Steps[i].Key))
                mask |= 1 << i;
        return mask;
    }

    /// <summary>
    /// Receipts repeating an Id count once with their first quantity, and the sum is capped at 2.
    /// For example, A×1, A×3 and B×1 give 1 + 1 = 2.
    /// </summary>
    internal static int DeliveredVials(System.Collections.Generic.IEnumerable<VialReceipt> receipts) =>
        (int)System.Math.Min(2L,receipts.Where(r=>r.Id!=System.Guid.Empty&&r.CommittedCollection&&r.Quantity>0)
            .DistinctBy(r=>r.Id).Sum(r=>(long)r.Quantity));

    /// <summary>
    /// One vial satisfies the vial step for meth-kind walkthroughs, while weed and coca need two.
    /// Record skips any walkthrough that has no vials.purchased step.
    /// </summary>
    internal static bool RecordVials(System.Collections.Generic.Dictionary<string,int> ledger,
        System.Collections.Generic.IEnumerable<VialReceipt> receipts)
    {
        int delivered=DeliveredVials(receipts); bool changed=false;
        if(delivered>=1) changed|=Record(ledger,"vials.purchased",StrainKind.Meth);
        if(delivered>=2) foreach(var kind in new[]{StrainKind.Weed,StrainKind.Coca}) changed|=Record(ledger,"vials.purchased",kind);
        return changed;
    }

    /// <summary>
    /// Derives purchase steps from what the player currently holds rather than from receipts. The
    /// snowcap id is optional and only checked when given.
    /// </summary>
    internal static bool RecordOwnedMaterials(System.Collections.Generic.Dictionary<string,int> ledger,
        System.Collections.Generic.IEnumerable<MaterialStack> inventory,
        System.Collections.Generic.IEnumerable<System.ValueTuple<string,StrainKind>> supplierSeeds,string emptyVial,
        string maryJane,string glucos,string snowcap=null)
    {
        // Keeps the first stack per nonzero slot, drops empty ids and non-positive quantities,
        // then sums quantities per item id as long.
        var counts=inventory.Where(s=>s.Slot!=0&&s.Quantity>0&&!string.IsNullOrEmpty(s.Id)).DistinctBy(s=>s.Slot)
            .GroupBy(s=>s.Id,System.StringComparer.Ordinal)
            .ToDictionary(g=>g.Key,g=>g.Sum(s=>(long)s.Quantity),System.StringComparer.Ordinal);
        bool changed=false;
        // Only weed and coca supplier seeds mark seed.acquired, and each marks only the
        // walkthroughs of its own kind.
        foreach(var seed in supplierSeeds.Where(s=>s.Item2 is StrainKind.Weed or StrainKind.Coca))
            if(Count(counts,seed.Item1)>=1) { changed |= Record(ledger,"seed.acquired",seed.Item2); }
        if(Count(counts,emptyVial)>=1) changed |= Record(ledger,"vials.purchased",StrainKind.Meth);
        foreach(var kind in new[]{StrainKind.Weed,StrainKind.Coca})
        {
            // Two or more empty vials in total are needed for the weed and coca vial step,
            // matching the two-vial instruction in the seed steps.
            if(Count(counts,emptyVial)>=2) changed |= Record(ledger,"vials.purchased",kind);
            // Either reagent satisfies reagent.purchased for both weed and coca.
            if(Count(counts,maryJane)>=1 || snowcap!=null && Count(counts,snowcap)>=1)
                changed |= Record(ledger,"reagent.purchased",kind);
        }
        if(Count(counts,glucos)>=1) changed |= Record(ledger,"meth.glucos.purchased",StrainKind.Meth);
        return changed;
    }

    /// <summary>
    /// Marks the collect step when the player carries the prototype produced by the matching
    /// tutorial. Nothing is written unless the quantity is positive and the strain has ingredients.
    /// </summary>
    internal static bool RecordCarriedOutput(System.Collections.Generic.Dictionary<string,int> ledger,string id,
        int quantity,StrainRecord strain)
    {
        if (quantity<1 || strain.Ingredients.Length==0) return false;
        // Meth-kind strains map only to the Crank-O-Nator walkthrough, whose ready step is
        // meth.ready. All other kinds wait on prototype.produced.
        string tutorial=strain.Kind==StrainKind.Meth?"son.tutorial.methmixer":strain.Kind switch{
            StrainKind.Weed=>"son.tutorial.weed",StrainKind.Coca=>"son.tutorial.coca",
            StrainKind.Spores=>"son.tutorial.spores",_=>""};
        string step=strain.Kind==StrainKind.Meth?"meth.ready":"prototype.produced";
        // The carried id must be the strain key plus a kind-specific suffix, or the strain's
        // InputId for other kinds. The ready step must already be recorded directly, since Has
        // does no inference. Spores also need at least two units, because that machine yields two
        // syringes.
        if (id!=(strain.Kind switch{StrainKind.Weed or StrainKind.Coca=>strain.Key+".prototypevial",
            StrainKind.Meth=>strain.Key+".methprototype",_=>strain.InputId})
            || !Has(ledger,tutorial,step) || strain.Kind==StrainKind.Spores && quantity<2) return false;
        // The tutorial argument limits the write to this walkthrough, not every owned walkthrough
        // of the same kind.
        return Record(ledger,strain.Kind==StrainKind.Meth?"meth.collected":"output.collected",strain.Kind,tutorial);
    }

    /// <summary>
    /// Bit i is set when Steps[i] is done, directly or by inference in Done. Completion of all
    /// missions, or a walkthrough flagged complete, sets all bits.
    /// </summary>
    internal static int Mask(System.Collections.Generic.IReadOnlyDictionary<string,int> ledger,Walkthrough walk)
    {
        if(MissionsCompleted(ledger)) return (1<<walk.Steps.Length)-1;
        if(LegacyComplete(ledger,walk)) return (1<<walk.Steps.Length)-1;
        int mask=0;
        for(int i=0;i<walk.Steps.Length;i++)
            if(Done(ledger,walk,walk.Steps[i].Key)) mask|=1<<i;
        return mask;
    }

    /// <summary>
    /// Only presence of the key is checked. The stored value does not matter.
    /// </summary>
    private static bool Has(System.Collections.Generic.IReadOnlyDictionary<string, int> ledger, string key, string step) =>
        ledger.ContainsKey(key + "/" + step);
    /// <summary>
    /// Applies only to an owned meth, coca or weed walkthrough. It adds a closing step and forces
    /// the objectives version to 2.
    /// </summary>
    internal static bool CompleteKnownMission(System.Collections.Generic.Dictionary<string,int> ledger,Walkthrough walk)
    {
        if(!ledger.ContainsKey(walk.Key) || walk.Key is not ("son.tutorial.meth" or "son.tutorial.coca" or "son.tutorial.weed"))
            return false;
        // The non-short-circuit | makes TryAdd run even when the version check alone would report
        // a change. The version is read before it is overwritten below.
        bool changed=ledger.TryAdd(walk.Key+"/"+(walk.Kind==StrainKind.Weed?"strain.produced":walk.Kind==StrainKind.Coca?"strain.cooking":
            "output.collected"), 1)|(!ledger.TryGetValue(walk.Key+"/objectives.v2",out int version)||version!=2);
        ledger[walk.Key+"/objectives.v2"]=2;
        return changed;
    }

    /// <summary>
    /// A walkthrough counts as complete when its version is 2, or, with no version entry, when
    /// every step in its kind's list is recorded directly.
    /// </summary>
    private static bool LegacyComplete(System.Collections.Generic.IReadOnlyDictionary<string, int> ledger, Walkthrough walk)
    {
        // The Crank-O-Nator walkthrough is never treated as complete this way, so its mask always
        // comes from individual steps.
        if(walk.Key=="son.tutorial.methmixer") return false;
        if(ledger.TryGetValue(walk.Key+"/objectives.v2",out int current)) return current==2;
        // Of the meth-kind walkthroughs, only the Heisenberg one reaches this list, because
        // methmixer returned earlier. Weed and coca share the seed list.
        string[] required=walk.Kind==StrainKind.Meth?["mixing.finished","prototype.produced","pickup.requested","strain_registered",
            "strain.purchased","meth.liquid","machine.inputs","machine.poured","machine.processing","meth.refined","strain.cooking","strain.produced"]
            :walk.Kind==StrainKind.Spores?["machine.inputs","mixing.finished","machine.processing","prototype.produced","pickup.requested",
            "strain_registered","strain.purchased","strain.inoculated","strain.planted","strain.produced"]:
            ["seed.acquired","seed.repackaged","machine.inputs","mixing.finished","machine.poured","seed.plunger.drawn",
            "seed.plunger.injected","machine.processing","prototype.produced","pickup.requested","strain_registered",
            "strain.purchased","strain.planted","strain.produced"];
        // Coca additionally needs its harvest and cooking steps.
        return required.All(step =>Has(ledger, walk.Key, step))
            && (walk.Kind!=StrainKind.Coca || Has(ledger,walk.Key,"strain.harvested")&&Has(ledger,walk.Key,"strain.cooking"));
    }

    /// <summary>
    /// Run on an existing ledger to add the weed walkthrough for coca owners and to assign an
    /// objectives version where none exists.
    /// </summary>
    internal static bool Upgrade(System.Collections.Generic.Dictionary<string, int> ledger)
    {
        if (MissionsCompleted(ledger)) return false;
        bool changed=false;
        // A ledger with coca but not weed gets weed through the shared station. Coca's own entry
        // is kept, because Purchase only adds missing keys.
        if(ledger.ContainsKey("son.tutorial.coca")&&!ledger.ContainsKey("son.tutorial.weed"))
            changed|=Purchase(ledger,"strainonator.regeneonator");
        foreach(var walk in Walkthroughs) {
            // The version is written before the check below, so a walkthrough judged complete here
            // is finished by CompleteKnownMission in the same pass.
            if(ledger.ContainsKey(walk.Key)&&!ledger.ContainsKey(walk.Key+"/objectives.v2"))
            { ledger[walk.Key+"/objectives.v2"]=LegacyComplete(ledger,walk)?2:1; changed=true; }
            if(ledger.TryGetValue(walk.Key+"/objectives.v2",out int version)&&version==2)
                changed|=CompleteKnownMission(ledger,walk);
        }
        return changed;
    }
    /// <summary>
    /// Reports a step as done if it is recorded, or if a later step that implies it is recorded.
    /// For example, station.placed is done once station.opened, machine.inputs or meth.start
    /// exists.
    /// </summary>
    private static bool Done(System.Collections.Generic.IReadOnlyDictionary<string, int> ledger, Walkthrough walk, string step)
    {
        if (Has(ledger, walk.Key, step)) return true;
        if (step=="meth.refined" && walk.Key=="son.tutorial.meth") return Has(ledger,walk.Key,"output.collected");
        if (step=="station.placed")
            return Has(ledger, walk.Key, "station.opened") || Has(ledger, walk.Key, "machine.inputs") || Has(ledger, walk.Key, "meth.start");
        if (step=="station.opened")
            return Has(ledger, walk.Key, "machine.inputs") || Has(ledger, walk.Key, "meth.start");
        if (step is "inputs.primary" or "inputs.secondary" or "inputs.reagent" or "inputs.container" or "inputs.ingredient")
            return Has(ledger, walk.Key, "machine.inputs");
        if (step=="seed.collected") return Has(ledger, walk.Key, "inputs.primary") || Has(ledger, walk.Key, "machine.inputs");
        if (step=="reagent.purchased") return Has(ledger, walk.Key, "inputs.reagent") || Has(ledger, walk.Key, "machine.inputs");
        if (step=="meth.glucos.purchased") return Has(ledger, walk.Key, "meth.load.glucos");
        // For methmixer, the vial counts once meth.unpack is recorded. Seed walkthroughs need both
        // the primary input and the container input.
        if(step=="vials.purchased")
            return walk.Key=="son.tutorial.methmixer"?Has(ledger,walk.Key,"meth.unpack")
                :Has(ledger,walk.Key,"inputs.primary")&&Has(ledger,walk.Key,"inputs.container");
        if (step=="seed.acquired") return Has(ledger, walk.Key, "seed.repackaged");
        if (step=="output.collected") return Has(ledger, walk.Key, "pickup.requested");
        if (step=="spawn.incubated") return Has(ledger, walk.Key, "strain.planted");
        if (step=="seed.cap") return Has(ledger, walk.Key, "machine.poured");
        if (step=="seed.docked") return Has(ledger, walk.Key, "seed.plunger.injected");
        if (step=="meth.queue.finished") return Has(ledger, walk.Key, "meth.start");
        if (step=="meth.liquid" && walk.Key=="son.tutorial.methmixer")
            return Has(ledger, walk.Key, "strain.cooking") || Has(ledger, walk.Key, "strain.produced");
        if (step is "refinery.meth.poured" or "refinery.cellurator.poured")
            return Has(ledger, walk.Key, "machine.poured");
        return false;
    }

    /// <summary>
    /// Records a step for every owned walkthrough of the given kind, or only for the named
    /// tutorial. Returns true if any new key/step entry was written.
    /// </summary>
    internal static bool Record(System.Collections.Generic.Dictionary<string, int> ledger, string step,
        StrainKind kind, string tutorial=null)
    {
        if (MissionsCompleted(ledger)) return false;
        bool changed = false;
        foreach (var walk in Walkthroughs.Where(w =>
            w.Kind==kind && ledger.ContainsKey(w.Key) && (tutorial==null || tutorial==w.Key)))
        {
            // The Heisenberg walkthrough has no machine.poured step. It still accepts one, because
            // Done uses it to infer both refinery pour steps.
            if(walk.Steps.Any(s=>s.Key==step) || walk.Key=="son.tutorial.meth" && step=="machine.poured") {
                // Walkthroughs already counted complete are left unchanged.
                if(LegacyComplete(ledger,walk)) continue;
                // Later steps require their predecessor in this chain. For example,
                // strain.produced for coca needs strain.cooking, while for weed it needs
                // strain.planted.
                string? required=step switch
                {
                    "pickup.requested" => walk.Key=="son.tutorial.methmixer"?"meth.collected":"prototype.produced",
                    "strain_registered" => "pickup.requested",
                    "strain.purchased" => "strain_registered",
                    "strain.harvested" or "strain.inoculated" or "strain.planted" or "strain.cooking" or "meth.liquid" =>
                        "strain.purchased",
                    "strain.produced" => kind==StrainKind.Meth || kind==StrainKind.Coca ? "strain.cooking" : "strain.planted",
                    _ => null
                };
                // The prerequisite may be satisfied by inference, so strain_registered is accepted
                // once pickup.requested is recorded, even if earlier steps are missing.
                if (required is not null && !Done(ledger, walk, required)) continue;
                // TryAdd keeps repeated calls from rewriting the entry or reporting a change
                // again.
                if (ledger.TryAdd(walk.Key + "/" + step, 1))
                {
                    // The progress count includes inferred steps. For example, recording
                    // machine.inputs also counts both station steps and every inputs step of the
                    // walkthrough.
                    ledger[walk.Key] = walk.Steps.Count(s => Done(ledger, walk, s.Key));
                    changed = true;
                }
            }
        }
        return changed;
    }

    /// <summary>
    /// A missing item id counts as zero.
    /// </summary>
    private static long Count(System.Collections.Generic.Dictionary<string,long> counts,string id)=>
        counts.TryGetValue(id,out long n)?n:0;
}
