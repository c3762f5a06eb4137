/*
 * Reads, rewrites and guards the TOML settings file, using the entries in SettingsCatalog as the
 * list of known keys. Parse copies each listed key from its section into a new ModSettings and
 * then validates the result. Render merges current values back into the existing text; it keeps
 * the comments on keys already present and adds the catalog description for each new key.
 * LoadOrCreate chains Parse, a one-time price upgrade and Render, and it writes only when the
 * resulting canonical text differs from the file. AcceptOrRestore checks an externally edited file
 * against the last good text and writes that text back on failure, and every file write in this
 * class goes through WriteAtomic, which parses the text again first.
 */
using System;
using System.Linq;
using Tomlet;
using Tomlet.Models;

namespace BrateVo
{
    public static class SettingsFile
    {
        public const string Filename = "Strain-o-nator.cfg";
        /// <summary>
        /// Compared against string length, so the limit is 1,048,576 UTF-16 characters rather than
        /// bytes.
        /// </summary>
        private const int MaximumLength = 1024 * 1024;
        private const string PriceSection = "Strain-o-nator_Equipment";
        private const string PriceVersionKey = "PriceDefaultsVersion";
        /// <summary>
        /// A file whose PriceDefaultsVersion marker is lower than this value gets the legacy price
        /// upgrade on load, and Render then raises the marker to this value.
        /// </summary>
        private const int CurrentPriceVersion = 1;

        /// <summary>
        /// Rejects oversized text before parsing. It wraps any Tomlet parser failure in
        /// InvalidDataException, so every caller handles one exception type.
        /// </summary>
        private static TomlDocument Document(string text)
        {
            if (text.Length > MaximumLength)
            {
                throw new System.IO.InvalidDataException(
                    "Settings file exceeds 1 MiB.");
            }

            try { return new TomlParser().Parse(text); }
            catch (Exception exception)
            {
                throw new System.IO.InvalidDataException(
                    "The Strain-o-nator CFG is not valid TOML: " + exception.Message,
                    exception);
            }
        }

        public static ModSettings Parse(string text)
        {
            TomlDocument document = Document(text);
            // The returned version is discarded here. The call is made so that a malformed marker
            // (a non-table section, a non-integer value or a negative number) rejects the whole
            // file.
            PriceDefaultsVersion(document);
            var settings = new ModSettings();
            // Iterates the catalog, not the document. Keys the catalog does not list are ignored,
            // and a missing section or key leaves the ModSettings default in place.
            foreach (SettingDefinition setting in SettingsCatalog.All)
            {
                if (!document.TryGetValue(setting.Category, out TomlValue value))
                {
                    continue;
                }

                // A scalar stored under a section name is an error, not a missing section.
                if (value is not TomlTable table)
                {
                    throw new System.IO.InvalidDataException(
                        setting.Category + " must be a section.");
                }

                if (!table.TryGetValue(setting.Key, out TomlValue entry))
                {
                    continue;
                }

                try
                {
                    object raw;
                    // Enum settings are stored as member names. They must match a member name
                    // exactly under ordinal comparison, so "english" or a numeric string such as
                    // "0" fails this check before Enum.Parse could accept it.
                    if (setting.ValueType.IsEnum)
                    {
                        var name = (string)TomletMain.To(typeof(string), entry);
                        if (!Enum.GetNames(setting.ValueType).Contains(
                                name, StringComparer.Ordinal))
                        {
                            throw new System.IO.InvalidDataException(
                                "Language must be English or Spanish.");
                        }
                        raw = Enum.Parse(setting.ValueType, name, false);
                    }
                    else
                    {
                        // Non-enum values are converted to the setting's PreferenceType and then
                        // passed through FromPreference before Write stores them.
                        raw = TomletMain.To(setting.PreferenceType, entry);
                    }
                    setting.Write(settings, setting.FromPreference(raw));
                }
                catch (Exception exception)
                {
                    // Prefixing the message with the setting's Path makes an error name the key
                    // that failed, for example "Invalid Son.DeliveryHour: …".
                    throw new System.IO.InvalidDataException(
                        "Invalid " + setting.Path + ": " + exception.Message,
                        exception);
                }
            }

            // Runs once after every key has been applied, so Validate sees the full set of values
            // read from the file rather than a partial state.
            settings.Validate();
            return settings;
        }

        /// <summary>
        /// Validates first, so invalid settings never produce text. When existing text is given,
        /// that document is updated in place, so keys, sections and comments outside the catalog
        /// are carried through.
        /// </summary>
        public static string Render(ModSettings settings, string existing = null)
        {
            settings.Validate();
            TomlDocument document = existing == null
                ? TomlDocument.CreateEmpty()
                : Document(existing);
            foreach (SettingDefinition setting in SettingsCatalog.All)
            {
                // If the section is missing, or holds something other than a table, a new table is
                // created with ForceNoInline set so that it serializes as a section.
                TomlTable table = document.TryGetValue(
                        setting.Category, out TomlValue sectionValue)
                    ? sectionValue as TomlTable
                    : null;
                if (table == null)
                {
                    table = new TomlTable { ForceNoInline = true };
                    document.PutValue(setting.Category, table, true);
                }

                // Enums are written by member name through ToString, which is the form Parse's
                // name check accepts. Other values go through ForPreference before Tomlet converts
                // them.
                TomlValue next = setting.ValueType.IsEnum
                    ? TomletMain.ValueFrom(
                        typeof(string), setting.Read(settings).ToString())
                    : TomletMain.ValueFrom(
                        setting.PreferenceType,
                        setting.ForPreference(setting.Read(settings)));
                // Comments on a key already in the file are copied onto the new value, so user
                // edits survive. A key missing from the file gets its catalog description as its
                // comment instead.
                if (table.TryGetValue(setting.Key, out TomlValue current))
                {
                    next.Comments.PrecedingComment = current.Comments.PrecedingComment;
                    next.Comments.InlineComment = current.Comments.InlineComment;
                }
                else
                {
                    next.Comments.PrecedingComment = setting.Description;
                }
                table.PutValue(setting.Key, next, true);
            }

            StampPriceDefaultsVersion(document, CurrentPriceVersion);
            // The header goes on the section of the first catalog entry. It is set only when that
            // section has no preceding comment, so an edited header is left alone.
            var root = document.GetSubTable(SettingsCatalog.All[0].Category);
            if (string.IsNullOrEmpty(root.Comments.PrecedingComment))
            {
                root.Comments.PrecedingComment =
                    "Strain-O-Nator settings. Edit while the game is closed, or use a MelonPreferences-compatible " +
                    "manager such as ModsApp. Restart required after edits except BypassSONRequirements through the " +
                    "manager or command. This CFG is authoritative; deleting it restores current defaults on the " +
                    "next startup. Prices are dollars; processing times are real seconds; delivery hours, delivery " +
                    "delays and invitation delays are in-game time. Spore-O-Nator input/output counts and " +
                    "transaction safety checks are intentionally not configurable.";
            }
            // The trailing newline is part of the canonical form. LoadOrCreate compares whole
            // strings, so any change in this output makes it rewrite the file.
            return document.SerializedValue + Environment.NewLine;
        }

        /// <summary>
        /// Changes only the BypassSONRequirements value. Other values, comments and the price
        /// marker are left as they are, unlike Render, which rewrites every catalog key and stamps
        /// the marker.
        /// </summary>
        public static string WithBypassSONRequirements(string text, bool enabled)
        {
            // Rejects invalid input before any edit is made. The parse at the end checks that the
            // edited text is still valid before it is returned.
            Parse(text);
            TomlDocument document = Document(text);
            SettingDefinition setting = SettingsCatalog.All.Single(
                s => s.Path == "BypassSONRequirements");
            TomlTable table = document.TryGetValue(
                    setting.Category, out TomlValue sectionValue) &&
                sectionValue is TomlTable existing
                ? existing
                : new TomlTable { ForceNoInline = true };
            // When the lookup fails, sectionValue is null and the new table must be attached to
            // the document. An existing section table is edited in place.
            if (sectionValue == null)
            {
                document.PutValue(setting.Category, table, true);
            }
            TomlValue next = TomletMain.ValueFrom(typeof(bool), enabled);
            if (table.TryGetValue(setting.Key, out TomlValue current))
            {
                next.Comments.PrecedingComment = current.Comments.PrecedingComment;
                next.Comments.InlineComment = current.Comments.InlineComment;
            }
            else
            {
                next.Comments.PrecedingComment = setting.Description;
            }
            table.PutValue(setting.Key, next, true);
            string rendered = document.SerializedValue + Environment.NewLine;
            Parse(rendered);
            return rendered;
        }

        /// <summary>
        /// A missing file is created from defaults. An existing file is parsed, upgraded and
        /// re-rendered, and it is rewritten only when the rendered text differs from what was read.
        /// The returned text is the canonical form that AcceptOrRestore can take as its previous
        /// text.
        /// </summary>
        public static (ModSettings Settings, string Text) LoadOrCreate(
            string path, string legacyPath,
            Action<string> reportRecovery = null)
        {
            bool firstInitialization = !System.IO.File.Exists(path);
            var settings = new ModSettings();
            string existing = null;

            if (!firstInitialization)
            {
                existing = System.IO.File.ReadAllText(path);
                settings = Parse(existing);
            }

            // The upgrade runs before Render, so upgraded prices and the version marker stamped by
            // Render reach the disk in the same write.
            bool upgradedPrices = UpgradePriceDefaults(settings, existing);
            string canonical = Render(settings, existing);
            // Recovery messages are reported only inside this branch, that is, only when a write
            // actually happened.
            if (firstInitialization || existing != canonical)
            {
                WriteAtomic(path, canonical);
                if (firstInitialization && reportRecovery != null)
                {
                    reportRecovery(
                        "Missing config created with current defaults: " +
                        System.IO.Path.GetFullPath(path));
                }
                if (upgradedPrices && reportRecovery != null)
                {
                    reportRecovery(
                        "Updated legacy SON station and Glucos price defaults; other configured values were preserved.");
                }
            }
            return (settings, canonical);
        }

        /// <summary>
        /// Returns 0 when the section or the key is absent, which counts as never upgraded. The
        /// negative-value exception is caught below and rethrown as InvalidPriceDefaultsVersion,
        /// with the original kept as the inner exception.
        /// </summary>
        private static int PriceDefaultsVersion(TomlDocument document)
        {
            if (!document.TryGetValue(PriceSection, out TomlValue section))
            {
                return 0;
            }
            if (section is not TomlTable table)
            {
                throw new System.IO.InvalidDataException(
                    PriceSection + " must be a section.");
            }
            if (!table.TryGetValue(PriceVersionKey, out TomlValue marker))
            {
                return 0;
            }
            try
            {
                var version = (int)TomletMain.To(typeof(int), marker);
                if (version < 0)
                {
                    throw new System.IO.InvalidDataException(
                        "Negative price-defaults version.");
                }
                return version;
            }
            catch (Exception exception)
            {
                throw new System.IO.InvalidDataException(
                    "Invalid " + PriceVersionKey + ".", exception);
            }
        }

        private static void StampPriceDefaultsVersion(
            TomlDocument document, int version)
        {
            // Never lowers the marker. For example, a file stamped 2 is left untouched when this
            // method is asked to stamp 1.
            if (PriceDefaultsVersion(document) >= version)
            {
                return;
            }

            if (!document.TryGetValue(PriceSection, out TomlValue section))
            {
                section = new TomlTable { ForceNoInline = true };
                document.PutValue(PriceSection, section, true);
            }
            TomlValue next = TomletMain.ValueFrom(typeof(int), version);
            // This cast cannot meet a non-table section, because PriceDefaultsVersion above throws
            // for one.
            var table = (TomlTable)section;
            if (table.TryGetValue(PriceVersionKey, out TomlValue current))
            {
                next.Comments.PrecedingComment = current.Comments.PrecedingComment;
                next.Comments.InlineComment = current.Comments.InlineComment;
            }
            else
            {
                next.Comments.PrecedingComment =
                    "One-time legacy price upgrade. Keep this marker to preserve later manual price changes.";
            }
            table.PutValue(PriceVersionKey, next, true);
        }

        /// <summary>
        /// Skips the upgrade once the file's marker reaches CurrentPriceVersion. Otherwise it
        /// replaces only values that still equal an old default. For example, ChemicalRefineryPrice
        /// 3600 becomes 2312.5, while 3000 stays 3000; after the marker is stamped, a price set
        /// back to 3600 by hand is kept.
        /// </summary>
        private static bool UpgradePriceDefaults(
            ModSettings settings, string existing)
        {
            if (existing != null && PriceDefaultsVersion(Document(existing)) >= CurrentPriceVersion)
            {
                return false;
            }

            bool upgraded = false;
            (string Path, decimal Old, decimal New)[] prices =
            {
                ("ChemicalRefineryPrice", 3600M, 2312.5M),
                ("Son.ReGeneONatorPrice", 3600M, 2312.5M),
                ("Son.BlendOSporePrice", 3600M, 2312.5M),
                ("Son.MethMixerPrice", 1100M, 2312.5M),
                ("Son.GlucosPrice", 250M, 500M)
            };
            foreach ((string path, decimal oldPrice, decimal newPrice) in prices)
            {
                SettingDefinition setting = SettingsCatalog.All.Single(s => s.Path == path);
                var current = (decimal)setting.Read(settings);
                if (current == oldPrice)
                {
                    setting.Write(settings, newPrice);
                    upgraded = true;
                }
            }
            return upgraded;
        }

        public static void WriteAtomic(string path, string text)
        {
            // Parsing first means text that fails TOML parsing or validation is never written.
            Parse(text);
            System.IO.Directory.CreateDirectory(
                System.IO.Path.GetDirectoryName(
                    System.IO.Path.GetFullPath(path)));
            // The temporary file sits beside the target, so Replace and Move stay on the same
            // volume. CreateNew throws rather than overwrite if that name already exists.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new System.IO.FileStream(
                    temporary, System.IO.FileMode.CreateNew,
                    System.IO.FileAccess.Write, System.IO.FileShare.None,
                    4096, System.IO.FileOptions.WriteThrough))
                using (var writer = new System.IO.StreamWriter(stream))
                {
                    writer.Write(text);
                    writer.Flush();
                    // Flush(true) pushes operating-system buffers to disk before the swap. The
                    // file that replaces the target then holds the full text.
                    stream.Flush(true);
                }
                // File.Replace needs an existing destination, so a first write moves the temporary
                // file into place instead.
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Replace(temporary, path, null);
                }
                else
                {
                    System.IO.File.Move(temporary, path);
                }
            }
            finally
            {
                // After a successful Replace or Move the temporary file is gone. This only removes
                // a leftover when writing or swapping threw.
                if (System.IO.File.Exists(temporary))
                {
                    System.IO.File.Delete(temporary);
                }
            }
        }

        /// <summary>
        /// Accepts an external edit only if it parses and validates. Otherwise it writes
        /// previousText back to the file and throws.
        /// </summary>
        public static ModSettings AcceptOrRestore(
            string path, string previousText)
        {
            if (!System.IO.File.Exists(path))
            {
                // A deleted file is recreated with current defaults through LoadOrCreate, and no
                // restore takes place.
                return LoadOrCreate(path, string.Empty).Settings;
            }
            // This is outside the try block, so an invalid previousText throws before the file is
            // touched and is never written back as a restore.
            Parse(previousText);
            try
            {
                var externalText = System.IO.File.ReadAllText(path);
                ModSettings settings = Parse(externalText);
                // Keeps the price marker from going backwards. For example, if the previous text
                // had marker 1 and the edit removed it, the edited file is stamped 1 again, so the
                // next load does not re-run the price upgrade over deliberate prices.
                int requiredVersion = PriceDefaultsVersion(Document(previousText));
                TomlDocument accepted = Document(externalText);
                if (PriceDefaultsVersion(accepted) < requiredVersion)
                {
                    StampPriceDefaultsVersion(accepted, requiredVersion);
                    WriteAtomic(
                        path, accepted.SerializedValue + Environment.NewLine);
                }
                return settings;
            }
            catch (Exception exception)
            {
                // Any failure is handled here, including a parse or validation error in the edited
                // file or a failed rewrite; the last valid session text is restored, and
                // WriteAtomic checks it again before writing.
                WriteAtomic(path, previousText);
                throw new System.IO.InvalidDataException(
                    "Invalid change was rejected; previous valid settings restored from this session. " +
                    exception.Message, exception);
            }
        }
    }
}
