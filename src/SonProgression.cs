/*
 * Supplies description text for the mod's items and drives the network progression loop.
 * SonProductDescriptions matches an item id against fixed ids and against ids built from a
 * strain's Key plus a suffix, passing plain text through ModText.T and interpolated text through
 * ModText.F. SonProgression keeps a loaded flag and a throttle time. Loaded resets every subsystem
 * before enabling work. Update runs per-frame hooks and a once-per-second batch of checks, each
 * isolated from the others. Purchase, step and production notifications turn game events into
 * tutorial steps and unlock-state updates.
 */
namespace BrateVo;

using System;
using UnityEngine;

internal static class SonProductDescriptions {
    internal const string FutureCokeStation = "Some of us down here complained about putting coca seeds in MarryJane-O-Nator, so we made this seed genetics lab especially for you. Who could have guessed?";
    internal const string FutureSnowcap = "A white reaction medium for coca seed cultures. Snow business, bottled. Do not shake.";

    /// <summary>
    /// Matches id exactly against known ids; an unknown id returns fallback unchanged, without
    /// passing it through ModText.
    /// </summary>
    internal static string Fixed(string id, string fallback = "") => id switch {
        "strainonator.regeneonator" => ModText.T("A seed genetics lab for custom weed and coca strains. Mary Jane has range."),
        "strainonator.cokeonator" => ModText.T(SonProductDescriptions.FutureCokeStation),
        "strainonator.methmixer" => ModText.T("Blends pseudo powder, Glucos and an ordered mixer queue into a meth prototype. Chaos prefers a recipe."),
        "strainonator.filter" => ModText.T("Refines liquid meth by one quality level per run. Even questionable chemistry can have standards."),
        "strainonator.sporechamber" => ModText.T("Blends matching spore syringes with a mixing ingredient into a custom culture. A little culture goes a long way."),
        "strainonator.maryjane" => ModText.T("A pink reaction medium for weed seed cultures. For plants with higher ambitions."),
        "strainonator.snowcap" => ModText.T(SonProductDescriptions.FutureSnowcap),
        "strainonator.emptyseedvial" => ModText.T("A clean glass vial for prepared seeds, prototypes or pseudo powder."),
        "strainonator.glucos" => ModText.T("A clear reaction additive for Crank-O-Nator blends. Quietly doing the chemistry."),
        "strainonator.refiningagent" => ModText.T("A concentrated additive for Heisenberg-O-Nator refinement. Gives your meth something to aspire to."),
        "strainonator.emptybeaker" => ModText.T("A clean glass beaker for collecting refined meth. Optimism, with measurements."),
        "strainonator.emptysyringe" => ModText.T("An empty spore syringe from earlier lab work. A small reminder of past experiments."),
        "strainonator.emptypseudopackage" => ModText.T("An empty pseudoephedrine package. Its contents have moved on to other projects."),
        "bratevo.breedingtent" => ModText.T("Two growing bays with independent pots and lights. A family home for ambitious plants."),
        "bratevo.breedingtent.right" => ModText.T("The Twin Breeding Tent's right-hand growing bay. Every partnership needs a second half."),
        _ => fallback
    };

    /// <summary>
    /// Tries the strain's finished product id first, then the ids for its kind, most of them Key
    /// plus a suffix. For example, a weed strain with Key "x" asked about "x.parent" gets the
    /// parent-seed text. The registered flag only changes wording for meth input, meth flasks and
    /// spore syringes.
    /// </summary>
    internal static string ForStrain(StrainRecord strain, string id, bool registered, string fallback) {
        string name = strain.Name;
        // Because this check runs first, the product text wins if ProductId also equals one of the
        // derived ids below. A Kind outside the four listed returns fallback here.
        if (id == strain.ProductId) return strain.Kind switch {
            StrainKind.Weed => ModText.F($"Your custom {name} weed blend, with its own mix of effects."),
            StrainKind.Coca => ModText.F($"Your custom {name} cocaine blend, with its own mix of effects."),
            StrainKind.Meth => ModText.F($"Your custom {name} meth blend, with its own mix of effects."),
            StrainKind.Spores => ModText.F($"Your custom {name} mushrooms, with their own mix of effects."),
            _ => fallback
        };
        // Weed and coca share the seed-line ids; the plant word is translated separately and
        // inserted into each sentence.
        if (strain.Kind is StrainKind.Weed or StrainKind.Coca) {
            string plant = strain.Kind == StrainKind.Weed ? ModText.T("weed") : ModText.T("coca");
            if (id == strain.InputId) return ModText.F($"A {name} {plant} seed retained for genetics work.");
            if (id == strain.Key + ".parent") return ModText.F($"A parent seed from the {name} {plant} line.");
            // The seed text differs by kind: a weed seed grows the blend itself, while a coca seed
            // grows leaves for it.
            if (id == strain.SeedId) return strain.Kind == StrainKind.Weed ? ModText.F($"Grows your registered {name} weed blend.") : ModText.F($"Grows coca leaves for your registered {name} cocaine blend.");
            if (id == strain.Key + ".preparedvial") return ModText.F($"A {name} seed prepared in a dry glass vial for MarryJane-O-Nator.");
            if (id == strain.Key + ".prototypevial") return ModText.F($"An experimental {name} {plant} culture for SON sample pickup.");
            // Leaf and base ids are recognised only for coca strains, even though weed strains
            // have the same Key.
            if (strain.Kind == StrainKind.Coca && id == strain.Key + ".leaf") return ModText.F($"Coca leaves from your {name} crop, ready for further processing.");
            if (strain.Kind == StrainKind.Coca && id == strain.Key + ".base") return ModText.F($"A {name} cocaine base for the Lab Oven.");
        }
        if (strain.Kind == StrainKind.Meth) {
            // A strain with no ingredients gets the generic pill text whatever the registered flag
            // says; otherwise registration picks between the registered and experimental wording.
            if (id == strain.InputId) return strain.Ingredients.Length == 0 ? ModText.T("Twelve pseudoephedrine pills for meth production.") : registered ? ModText.F($"Registered {name} pseudoephedrine for its Chemistry Station recipe.") : ModText.F($"An experimental {name} pseudoephedrine blend awaiting SON registration.");
            if (id == strain.Key + ".basevial") return ModText.T("White pseudoephedrine powder prepared for Crank-O-Nator.");
            // Prototype and finished flasks share MethFlask and differ only by the prototype flag.
            if (id == strain.Key + ".methprototype") return MethFlask(name, true, registered);
            if (id == strain.Key + ".methflask") return MethFlask(name, false, registered);
            if (id == strain.Key + ".liquid") return ModText.F($"Liquid {name} meth, ready for refining or baking.");
        }
        // Spore strains use InputId for the sample culture and Key suffixes for syringe and spawn.
        if (strain.Kind == StrainKind.Spores) {
            if (id == strain.InputId) return ModText.F($"An experimental {name} spore culture for SON sample pickup.");
            if (id == strain.Key + ".syringe") return registered ? ModText.F($"A viable spore culture for growing registered {name} mushrooms.") : ModText.F($"A {name} spore culture awaiting SON registration.");
            if (id == strain.Key + ".spawn") return ModText.F($"Mushroom spawn carrying the {name} blend.");
        }
        // Reached when no id matched for this strain; fallback is returned untranslated.
        return fallback;
    }

    /// <summary>
    /// The prototype flag takes precedence over registration, so (prototype true, registered true)
    /// still yields the experimental sample-pickup text.
    /// </summary>
    internal static string MethFlask(string name, bool prototype, bool registered)
        => prototype ? ModText.F($"An experimental {name} meth blend for SON sample pickup.")
            : registered ? ModText.F($"A registered {name} meth blend, ready for refining or baking.")
                : ModText.F($"An experimental {name} meth blend awaiting SON registration.");

    /// <summary>
    /// Only quality 3 reads as Premium; every other value, including 4, reads as Heavenly.
    /// </summary>
    internal static string RefinedLiquid(string recipeName, int quality)
        => ModText.F($"A {(quality == 3 ? "Premium" : "Heavenly")}-grade {recipeName} meth base, ready for baking.");

    internal static string RefinedProduct(string recipeName)
        => ModText.F($"{recipeName} meth with its original blend of effects.");
}

internal static class SonProgression {
    internal const string Invitation = "Heard you’ve been making a name for yourself.\n\nThere’s a private network some of the better growers, cooks, and suppliers around here use. They’ve got access to equipment and ingredients most people around here don’t even know exist.\n\nCome by the warehouse when you get a chance. Bring your phone.";
    internal const string Explanation = "The Network's a private group experimenting with new strains and production methods. We handle everything through the S.O.N. App. It's where you register your samples and get access to exclusive equipment, ingredients, and products you won't find anywhere else.";
    /// <summary>
    /// Set only by Loaded and cleared by Clear; Active also needs SonService.Ready.
    /// </summary>
    private static bool _loaded;
    /// <summary>
    /// Unscaled-time threshold for the once-per-second batch; Loaded sets it to 0 so the first
    /// active Update runs the batch at once.
    /// </summary>
    private static float _nextCheck;

    internal static bool Active => _loaded && SonService.Ready;

    /// <summary>
    /// Clear runs first so state from a previous session is dropped, and it sets _loaded false, so
    /// the flag must be set afterwards. The unlock state is validated before tutorials load.
    /// </summary>
    internal static void Loaded() {
        Clear();
        _loaded = true;
        _nextCheck = 0f;
        SonUnlockRules.Validate(SonService.Save.Unlock);
        SonTutorials.Loaded();
    }

    internal static void Update() {
        // The start sequence advances every frame, even while progression is inactive.
        SonStartSequence.Update();
        // While inactive or while a transaction is saving, only Manny cleanup is retried and
        // nothing else runs.
        if (!Active || SonTransactions.Saving) {
            SonMannySequence.RetryCleanup();
            return;
        }
        SonMannySequence.Update();
        SonProgressionHooks.Safe(SonProgressionHooks.Update);
        // Uses unscaled time so pausing or a changed time scale does not stall the batch. For
        // example, a batch at 10.2 s schedules the next for 11.2 s.
        if (Time.unscaledTime < _nextCheck) return;
        _nextCheck = Time.unscaledTime + 1.0f;
        // Each check runs through Check, so an exception in one is reported and the later ones
        // still run in this fixed order.
        Check("story calls", SonStoryCalls.Update);
        Check("Cook handoff", SonCookHandoff.Update);
        Check("RV handoff", SonRVHandoff.Update);
        Check("introduction", SonIntroMix.Invite);
        Check("Manny dialogue", SonMannySequence.EnsureDialogue);
        Check("tutorial quests", SonTutorials.Synchronize);
    }

    /// <summary>
    /// Reports with the context label instead of rethrowing, which keeps Update going after a
    /// failure.
    /// </summary>
    private static void Check(string context, Action action) {
        try { action(); } catch (Exception exception) { SonProgressionHooks.Report(context, exception); }
    }

    /// <summary>
    /// Clears the loaded flag and every subsystem's state, including removing Manny's dialogue;
    /// _nextCheck is left for Loaded to reset.
    /// </summary>
    internal static void Clear() {
        _loaded = false;
        SonStartSequence.Clear();
        SonStoryCalls.Clear();
        SonRVHandoff.Clear();
        SonMannySequence.Clear();
        SonMannySequence.RemoveDialogue();
        SonProgressionHooks.Clear();
        SonTutorialTransfers.Clear();
        SonTutorials.Clear();
    }

    /// <summary>
    /// Ignored while inactive or for a blank id. HashSet-style Add returns false on a repeat
    /// purchase, so tutorials still hear about it but no change is signalled.
    /// </summary>
    internal static void NotifyPurchase(string itemId) {
        if (!Active || string.IsNullOrWhiteSpace(itemId)) return;
        bool saved = SonService.Save.PurchasedItems.Add(itemId);
        SonTutorials.Purchased(itemId);
        // The four listed weed seed ids and the coca seed id count as acquiring a seed of that
        // kind.
        if (itemId is "ogkushseed" or "sourdieselseed" or "greencrackseed" or "granddaddypurpleseed")
            NotifyStep("seed.acquired", StrainKind.Weed);
        else if (itemId == "cocaseed") NotifyStep("seed.acquired", StrainKind.Coca);
        // A purchase counts as buying a strain only when the item maps to a strain whose Key is
        // registered.
        var strain = SonProgressionHooks.Strain(itemId);
        if (strain != null && StrainPersistence.Data.Registered.Contains(strain.Key))
            NotifyStep("strain.purchased", strain.Kind);
        if (saved) SonService.NotifyChanged();
    }

    /// <summary>
    /// Maps underscore step names to dotted tutorial step names; any other name is passed through
    /// unchanged.
    /// </summary>
    internal static void NotifyStep(string step, StrainKind? kind = null) {
        if (!Active) return;
        // This one event completes two tutorial steps, so it returns before the single-step
        // mapping.
        if (step == "regene_ingredients") {
            SonTutorials.Step("machine.inputs", kind);
            SonTutorials.Step("mixing.finished", kind);
            return;
        }
        string tutorialStep = step switch {
            "regene_prototype" => "prototype.produced",
            "seed_repackaged" => "seed.repackaged",
            "pickup_requested" => "pickup.requested",
            "mixing_finished" => "mixing.finished",
            "regene_poured" => "machine.poured",
            "regene_drawn" => "seed.plunger.drawn",
            "regene_injected" => "seed.plunger.injected",
            "regene_processing" => "machine.processing",
            _ => step
        };
        SonTutorials.Step(tutorialStep, kind);
    }

    /// <summary>
    /// Accepts quality 0 to 4 only. The unlock rules return a new value, which is stored and
    /// signalled only when it differs from the current one.
    /// </summary>
    internal static void RecordProduction(int quality, StrainKind? kind, string productId = null) {
        if (!Active || quality < 0 || quality > 4) return;
        var current = SonService.Save.Unlock;
        var updated = SonUnlockRules.RecordProduction(current, quality, true);
        if (updated != current) {
            SonService.Save.Unlock = updated;
            SonService.NotifyChanged();
        }
        // Strain steps fire only when a kind is given and the product id has the "strainonator."
        // prefix, compared ordinally.
        if (kind.HasValue && productId?.StartsWith("strainonator.", StringComparison.Ordinal) == true) {
            if (kind.Value == StrainKind.Coca) {
                var strain = SonProgressionHooks.Strain(productId);
                // The cooking step needs a coca strain, the exact product id rather than a seed or
                // leaf, and a registered Key.
                if (strain != null && strain.Kind == StrainKind.Coca && productId == strain.ProductId && StrainPersistence.Data.Registered.Contains(strain.Key))
                    NotifyStep("strain.cooking", StrainKind.Coca);
            }
            // Sent for every kind that reaches this point, after any coca cooking step.
            NotifyStep("strain.produced", kind);
        }
    }

    /// <summary>
    /// Completes the phone handoff, always signals a change, then synchronizes tutorials now
    /// instead of waiting for the next batch.
    /// </summary>
    internal static void PhoneReturned() {
        if (!Active) return;
        SonService.Save.Unlock = SonUnlockRules.CompletePhoneHandoff(SonService.Save.Unlock);
        SonService.NotifyChanged();
        SonTutorials.Synchronize();
    }
}
