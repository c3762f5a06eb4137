/*
 * Keeps player-made strain definitions and related station state in a JSON file beside the game
 * save, hooked into the game's load and save through Harmony prefixes. On load,
 * StrainPersistence.Restore reads and validates the file once per save folder, then rebuilds base
 * items, stations and each strain's items. Any restore failure sets Failed, which blocks later
 * saves and additions until Clear runs. On save, Save declines while any exchange is busy or
 * faulted; otherwise StrainFile.Write validates the data and swaps the file in through a temporary
 * file and a backup. Strain item IDs come from a hash of kind, base and ingredient list, so equal
 * recipes give equal IDs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;

namespace BrateVo;

/// <summary>A player-created genetic definition. BaseId is the clean catalog product or custom seed product.</summary>
public sealed record StrainRecord
{
    public StrainKind Kind { get; init; }
    public string BaseId { get; init; } = "";
    public string[] Ingredients { get; init; } = Array.Empty<string>();
    public string Name { get; init; } = "";
    /// <summary>
    /// Omitted from the JSON while false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SporeBaseNamed { get; init; }
    /// <summary>
    /// Omitted while null; Validate allows a value only on spores records, and only in the range 0
    /// to 0xFFFFFF.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? SporeColorRgb { get; init; }
    [JsonIgnore]
    public bool HasCustomProduct => Ingredients.Length > 0 || Kind == StrainKind.Spores;
    /// <summary>
    /// Recomputed on each access from kind, base and ingredients only, so changing Name or the
    /// spore fields keeps every derived ID the same.
    /// </summary>
    public string Key => StrainRules.Key(Kind, BaseId, Ingredients);
    public string ProductId => Key + ".product";
    /// <summary>
    /// Weed and meth inputs use the ".male" suffix; every other kind uses ".input".
    /// </summary>
    public string InputId => Key + (Kind is StrainKind.Weed or StrainKind.Meth ? ".male" : ".input");
    public string SeedId => Key + ".seed";
    public string MixOutputId => Kind is StrainKind.Weed ? SeedId : InputId;
}

public sealed class StrainSave
{
    /// <summary>
    /// Validate accepts only 8; Parse raises versions 1 to 7 to 8 before validating.
    /// </summary>
    public int Version { get; set; } = 8;
    public List<StrainRecord> Strains { get; set; } = new();
    /// <summary>
    /// Every entry must be the key of a stored strain that has ingredients.
    /// </summary>
    public HashSet<string> Registered { get; set; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a GUID to the key of a spores strain.
    /// </summary>
    public Dictionary<string, string> Cultures { get; set; } = new();
    /// <summary>
    /// Maps a GUID to the key of a coca strain with ingredients.
    /// </summary>
    public Dictionary<string, string> CauldronBatches { get; set; } = new();
    /// <summary>
    /// At most 64 entries; each value must name a strain with ingredients that is not yet
    /// registered.
    /// </summary>
    public Dictionary<string, string> SupplierSubmissions { get; set; } = new();
    public Dictionary<string, RefinerySave> Refineries { get; set; } = new();
    public Dictionary<string, SporeChamberSave> SporeChambers { get; set; } = new();
    /// <summary>Exact destination totals committed for completed automatic packaging jobs.</summary>
    public Dictionary<string, int> PseudoPackagingOutputs { get; set; } = new();
    /// <summary>Pending packaging jobs keyed by their ordinary station, with only attributable partial leaves.</summary>
    public Dictionary<string, PseudoPackagingResume> PseudoPackagingProgress { get; set; } = new();
    public SonSave Son { get; set; } = new();
}

public static class StrainRules
{
    public const int MaxIngredients = 16, MaxStrains = 512;
    public const float RegistrationFee = 500f;
    public const int BreedingSeedYield = 6;
    public static string Key(StrainKind kind, string baseId, IEnumerable<string> ingredients)
    {
        // Serializing to a JSON array keeps the fields apart, so ingredient order matters:
        // ["a","b"] and ["b","a"] give different keys. The SHA-256 digest is cut to its first 24
        // hex digits, which are lowercased and prefixed.
        var canonical = JsonSerializer.Serialize(new object[] { (int)kind, baseId, ingredients.ToArray() });
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(canonical));
        return "strainonator." + Convert.ToHexString(digest).Substring(0, 24).ToLowerInvariant();
    }
    /// <summary>
    /// Validates the source first and refuses a 17th ingredient. The result has a new Key. Spore
    /// naming and color are cleared, so Add gives a new spores strain a fresh color. A null name
    /// keeps the source name.
    /// </summary>
    public static StrainRecord Append(StrainRecord source, string ingredient, string? name = null)
    {
        Validate(source);
        if (source.Ingredients.Length >= MaxIngredients) throw new InvalidOperationException("Maximum recipe length reached.");
        if (!ValidId(ingredient)) throw new InvalidOperationException("Invalid ingredient ID.");
        return source with { Ingredients = source.Ingredients.Append(ingredient).ToArray(), Name = CleanName(name ?? source.Name), SporeBaseNamed = false, SporeColorRgb = null };
    }
    public static string CleanName(string name)
    {
        // Drops control characters and angle brackets, takes 40 characters, then trims. For
        // example, "  <b>Haze\n" becomes "bHaze". A result that is empty after trimming becomes
        // "Custom Strain".
        var clean = new string(name.Where(c => !char.IsControl(c) && c != '<' && c != '>').Take(40).ToArray()).Trim();
        return clean.Length == 0 ? "Custom Strain" : clean;
    }
    /// <summary>
    /// The male must be a weed or meth strain with ingredients whose BaseId matches the other seed
    /// ordinally; both maturity and presence are also required.
    /// </summary>
    public static bool CanBreed(StrainRecord male, string otherSeed, bool maleMature, bool otherPresent)
        => (male.Kind is StrainKind.Weed or StrainKind.Meth) && male.Ingredients.Length > 0 && string.Equals(male.BaseId, otherSeed, StringComparison.Ordinal) && maleMature && otherPresent;
    public static void Validate(StrainRecord? value)
    {
        // Stored names must already be in cleaned form, so a name that CleanName would change is
        // rejected.
        if (value == null || !Enum.IsDefined(typeof(StrainKind), value.Kind) || !ValidId(value.BaseId) || value.Ingredients == null || value.Ingredients.Length > MaxIngredients || value.Ingredients.Any(i => !ValidId(i)) || value.SporeColorRgb is < 0 or > 0xFFFFFF || (value.Kind != StrainKind.Spores && value.SporeColorRgb.HasValue) || value.Name == null || value.Name.Length > 40 || value.Name != CleanName(value.Name)) throw new InvalidDataException("Invalid strain definition.");
    }
    /// <summary>
    /// Non-blank, at most 160 characters, and no control characters.
    /// </summary>
    private static bool ValidId(string id) => !string.IsNullOrWhiteSpace(id) && id.Length <= 160 && !id.Any(char.IsControl);
    public static void Validate(StrainSave data)
    {
        // Checks the version, that no collection is null, and the size caps before looking at any
        // entries.
        if (data == null || data.Version != 8 || data.SporeChambers == null || data.SporeChambers.Count > 4096 || data.Refineries == null || data.Refineries.Count > 4096 || data.Strains == null || data.Registered == null || data.Cultures == null || data.CauldronBatches == null || data.SupplierSubmissions == null || data.SupplierSubmissions.Count > 64 || data.Strains.Count > MaxStrains || data.Cultures.Count > 4096 || data.CauldronBatches.Count > 4096) throw new InvalidDataException("Unsupported strain save.");
        PseudoPackagingRules.ValidateOutputs(data.PseudoPackagingOutputs);
        PseudoPackagingRules.ValidateProgress(data.PseudoPackagingProgress);
        // Gathers strain keys for the reference checks that follow; spore chambers are checked
        // after strains because they receive the strain list.
        var keys = new HashSet<string>();
        foreach (var refinery in data.Refineries)
        {
            if (!Guid.TryParse(refinery.Key, out var id) || id == Guid.Empty) throw new InvalidDataException("Invalid refinery identity.");
            RefineryRules.Validate(refinery.Value);
        }
        foreach (var s in data.Strains)
        {
            Validate(s);
            // Two records with the same kind, base and ingredients collide here even if their
            // names differ.
            if (!keys.Add(s.Key)) throw new InvalidDataException("Duplicate strain.");
        }
        foreach (var chamber in data.SporeChambers)
        {
            if (!Guid.TryParse(chamber.Key, out var id) || id == Guid.Empty) throw new InvalidDataException("Invalid chamber identity.");
            SporeChamberRules.Validate(chamber.Value, data.Strains);
        }
        if (data.Registered.Any(k => !keys.Contains(k)) || data.Cultures.Any(p => !Guid.TryParse(p.Key, out _) || !keys.Contains(p.Value)))
            throw new InvalidDataException("Unknown strain referenced by a culture or supplier.");
        if (data.Strains.Any(s => data.Registered.Contains(s.Key) && s.Ingredients.Length == 0)) throw new InvalidDataException("Invalid supplier registration.");
        // Single finds exactly one match, because the check above ensured each culture value is a
        // known key and keys are unique.
        if (data.Cultures.Any(c => data.Strains.Single(s => s.Key == c.Value).Kind != StrainKind.Spores)) throw new InvalidDataException("Invalid chamber culture.");
        if (data.CauldronBatches.Any(c => !Guid.TryParse(c.Key, out _) || !data.Strains.Any(s => s.Key == c.Value && s.Kind == StrainKind.Coca && s.Ingredients.Length > 0))) throw new InvalidDataException("Invalid cauldron batch.");
        if (data.SupplierSubmissions.Any(p => !ValidId(p.Key) || data.Registered.Contains(p.Value) || !data.Strains.Any(s => s.Key == p.Value && s.Ingredients.Length > 0))) throw new InvalidDataException("Invalid pending supplier submission.");
        SonSaveRules.Validate(data.Son, data.Strains);
    }
}

public static class StrainFile
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    public const int MaximumBytes = 64 * 1024 * 1024;
    public static StrainSave Read(string path)
    {
        // A missing file yields an empty save, which passes validation.
        if (!File.Exists(path)) return new StrainSave();
        // The size is checked before any content is read into memory.
        if (new FileInfo(path).Length > MaximumBytes) throw new InvalidDataException("Strain save exceeds size limit.");
        return Parse(File.ReadAllText(path));
    }
    internal static StrainSave Parse(string json)
    {
        // The raw JSON is parsed again because the deserialized object cannot tell a missing
        // DurationSeconds from a default value. Batches lacking that property get their timing
        // upgraded before validation.
        var data = JsonSerializer.Deserialize<StrainSave>(json, Options) ?? throw new InvalidDataException("Empty strain save.");
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.TryGetProperty("Refineries", out var refineries) && refineries.ValueKind == JsonValueKind.Object)
            foreach (var property in refineries.EnumerateObject())
                if (property.Value.TryGetProperty("Batch", out var batch) && batch.ValueKind == JsonValueKind.Object && !batch.TryGetProperty("DurationSeconds", out _))
                    if (data.Refineries[property.Name].Batch is { } legacyBatch) RefineryRules.UpgradeLegacyTiming(legacyBatch);
        // Validation demands version 8, so older numbers are raised here first.
        if (data.Version is >= 1 and <= 7) data.Version = 8;
        StrainRules.Validate(data);
        return data;
    }
    public static void Write(string path, StrainSave data)
    {
        // Validating first means invalid state is never serialized.
        StrainRules.Validate(data);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(data, Options);
        // The size limit is enforced before any file is touched.
        if (bytes.Length > MaximumBytes) throw new InvalidDataException("Strain save exceeds size limit; no save was overwritten.");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Bytes go to a side file with write-through and a flush to disk. File.Replace then swaps
        // it in, keeping the previous file as ".bak"; a first save uses Move. An interrupted write
        // leaves the existing save unchanged.
        string temporaryPath = path + ".tmp";
        using (var output = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            output.Write(bytes);
            output.Flush(true);
        }
        if (File.Exists(path)) File.Replace(temporaryPath, path, path + ".bak");
        else File.Move(temporaryPath, path);
    }
}

internal static class StrainPersistence
{
    /// <summary>
    /// Read by other components after restore; replaced on each successful restore and by Clear.
    /// </summary>
    internal static StrainSave Data { get; private set; } = new();
    internal static bool Ready { get; private set; }
    /// <summary>
    /// Stays set until Clear, so a broken load cannot be overwritten by a later save.
    /// </summary>
    internal static bool Failed { get; private set; }
    /// <summary>
    /// The folder of the last restore attempt; Clear resets it to null.
    /// </summary>
    private static string? _folder;
    /// <summary>
    /// For example, folder/Modded/Strain-o-nator.json.
    /// </summary>
    internal static string PathIn(string folder) => Path.Combine(folder, "Modded", "Strain-o-nator.json");
    internal static void Restore()
    {
        if (!Singleton<LoadManager>.InstanceExists) return;
        string? folder = Singleton<LoadManager>.Instance.LoadedGameFolderPath;
        // Called on every queued load request, but a folder already handled is skipped; paths
        // compare case-insensitively.
        if (string.IsNullOrEmpty(folder) || string.Equals(_folder, folder, StringComparison.OrdinalIgnoreCase)) return;
        // Set before the try, so a folder that failed is not retried until Clear.
        _folder = folder;
        try
        {
            // The backup is made before reading. Base items, stations and registrations are
            // created before the per-strain loop so each strain's items build on them.
            SaveUpdateBackup.Ensure(folder);
            Data = StrainFile.Read(PathIn(folder));
            SonPersistence.Configure(folder);
            GeneticsItems.ResetDynamic();
            GeneticsItems.EnsureBasics();
            GeneticsStations.Ensure();
            ReGeneRegistration.Ensure();
            ReGeneItems.Ensure();
            PseudoPackaging.Loaded(Data.PseudoPackagingOutputs);
            MethMixerItems.EnsureBasics();
            MethMixerRegistration.Ensure();
            foreach (var strain in Data.Strains)
            {
                GeneticsItems.Ensure(strain);
                if (strain.Kind == StrainKind.Meth && strain.Ingredients.Length > 0)
                {
                    MethMixerItems.Ensure(strain);
                    MethMixerAccess.Track(strain);
                }
                if (strain.Kind is StrainKind.Weed or StrainKind.Meth && strain.Ingredients.Length > 0) ReGeneItems.Ensure(strain);
            }
            HeavenlyMethVisuals.EnsureAll();
            GeneticsItems.RefreshProducts();
            // Ready is set only after every item exists, just before SonService is notified.
            Ready = true;
            SonService.Loaded();
            BrateVoMod.Log.Msg($"Restored {Data.Strains.Count} strain definitions and {Data.Registered.Count} supplier registrations.");
        }
        catch (Exception error)
        {
            Ready = false; Failed = true;
            BrateVoMod.Log.Error("Strain data could not be restored. Genetics and saving are disabled to protect this save. " + error.ToString());
        }
    }
    internal static StrainRecord Add(StrainRecord record)
    {
        // Additions are refused until a restore has succeeded.
        if (!Ready || Failed) throw new InvalidOperationException(ModText.T("Strain save is not ready."));
        StrainRules.Validate(record);
        var existing = Data.Strains.FirstOrDefault(s => s.Key == record.Key);
        if (existing != null)
        {
            // A base spores record that becomes named replaces the unnamed one in place and keeps
            // its color. Any other duplicate returns the stored record unchanged.
            if (record.Kind == StrainKind.Spores && record.Ingredients.Length == 0 && !existing.SporeBaseNamed && record.SporeBaseNamed)
            {
                record = record with { SporeColorRgb = existing.SporeColorRgb };
                GeneticsItems.Ensure(record);
                Data.Strains[Data.Strains.IndexOf(existing)] = record;
                GeneticsItems.RefreshProducts();
                return record;
            }
            return existing;
        }
        if (Data.Strains.Count >= StrainRules.MaxStrains) throw new InvalidOperationException(ModText.T("Strain catalog is full."));
        // New spores strains without a color get one from a random hue between 0 and 359.
        if (record.Kind == StrainKind.Spores && record.SporeColorRgb == null)
            record = record with { SporeColorRgb = SporeColorRules.FromHue(RandomNumberGenerator.GetInt32(360)) };
        GeneticsItems.Ensure(record);
        Data.Strains.Add(record);
        GeneticsItems.RefreshProducts();
        return record;
    }
    internal static void Clear()
    {
        Ready = false; Failed = false; _folder = null; Data = new();
        NativeGeneticsMixing.Clear();
    }
    /// <summary>
    /// The return value decides whether the game's own save goes ahead. Busy states warn and ask
    /// for a retry, while faults log errors.
    /// </summary>
    internal static bool Save(string folder)
    {
        if (SonTransactions.Saving)
        {
            BrateVoMod.Log.Warning("Save skipped: another native/SON save is still in progress.");
            return false;
        }
        if (SonShipping.Faulted || ReGeneRuntime.Faulted)
        {
            BrateVoMod.Log.Error("Save blocked: SON recovery failed. Quit without saving.");
            return false;
        }
        if (SonShipping.Busy || ReGeneRuntime.Busy)
        {
            BrateVoMod.Log.Warning("Save skipped during a SON exchange. Retry saving.");
            return false;
        }
        if (SporeChamberRuntime.Faulted)
        {
            BrateVoMod.Log.Error("Save blocked: chamber recovery failed. Quit without saving.");
            return false;
        }
        if (SporeChamberRuntime.Busy)
        {
            BrateVoMod.Log.Warning("Save skipped during chamber exchange. Retry saving.");
            return false;
        }
        if (SupplierDropBox.Faulted)
        {
            BrateVoMod.Log.Error("Save blocked: drop-box recovery failed. Quit without saving.");
            return false;
        }
        if (InventoryExchange.IsBusy || SupplierDropBox.Busy || CocaProcessing.Busy || NativeGeneticsMixing.Busy || NativeFiltration.Busy)
        {
            BrateVoMod.Log.Warning("Save skipped: an item exchange is in progress. Retry saving after it completes.");
            return false;
        }
        if (Failed)
        {
            BrateVoMod.Log.Error("Save blocked: strain data failed to load. Quit without saving and restore a complete matching save backup.");
            return false;
        }
        // With no restored data and no failure, there is nothing to write, so the game save
        // proceeds.
        if (!Ready) return true;
        try
        {
            SonPersistence.BeforeSave(folder);
            StrainFile.Write(PathIn(folder), Data);
            return true;
        }
        catch (Exception error)
        {
            // SonPersistence is told of the failure, and false stops the game save so the native
            // and strain files stay matched.
            SonPersistence.Failed();
            BrateVoMod.Log.Error("Save blocked: could not write strain data. " + error.ToString());
            return false;
        }
    }
}

[HarmonyPatch(typeof(LoadManager), "QueueLoadRequest")]
internal static class StrainRestorePatch
{
    /// <summary>
    /// Priority Last runs this after other prefixes on the same method.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.Last)]
    private static void Prefix() => StrainPersistence.Restore();
}

[HarmonyPatch(typeof(SaveManager), "Save", new Type[] { typeof(string) })]
internal static class StrainSavePatch
{
    [HarmonyPrefix]
    private static bool Prefix(string saveFolderPath) => StrainPersistence.Save(saveFolderPath);

    [HarmonyFinalizer]
    private static Exception? Finalizer(Exception? __exception)
    {
        if (__exception != null) SonPersistence.SaveInvocationFailed(__exception);
        return __exception;
    }
}
