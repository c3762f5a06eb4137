/*
 * Pure naming and threshold rules for syringe label branding. They pick out this mod's item ids,
 * recognise the game's native label materials by name once Unity's instance and clone suffixes are
 * removed, keep only top-detail meshes for icons, decide chamber branding from a refill animation
 * frame, and move a definition id into a single visual dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrateVo
{
    internal static class SyringeBrandingRules
    {
        internal const string LabelResource = "StrainONator.SonSyringeLabel.png";
        internal const string LabelFile = "SON-Syringe-Label.png";
        internal const string LabelMaterial = "Strain-o-nator_SyringeLabel";
        internal const float LabelScaleY = 1.5f;
        internal const float LabelOffsetY = -0.25f;
        internal const float RefillFrame = 378f;

        /// <summary>
        /// "strainonator.x.input" and "strainonator.x.syringe" match; "strainonator.x" and
        /// "other.x.input" do not.
        /// </summary>
        internal static bool IsCustomDefinition(string id) =>
            id != null && id.StartsWith("strainonator.", StringComparison.Ordinal) &&
            (id.EndsWith(".input", StringComparison.Ordinal) || id.EndsWith(".syringe", StringComparison.Ordinal));
        internal static bool IsNativeLabel(string name)
        {
            if (name == null) return false;
            // Suffixes are checked in array order, so "cubensis label mat (Clone) (Instance)"
            // loses " (Instance)", then " (Clone)", and matches.
            foreach (var suffix in new[] { " (Instance)", " (Clone)" })
                if (name.EndsWith(suffix, StringComparison.Ordinal)) name = name.Substring(0, name.Length - suffix.Length);
            return name == "cubensis label mat" || name == "cubensis_label_mat_365" ||
                   name == "SporeChamber_cubensis_label_mat_365";
        }

        /// <summary>
        /// Names with no _LOD pass; among LOD variants only _LOD0 does, so "Body_LOD1" is rejected.
        /// </summary>
        internal static bool IsIconMesh(string name) =>
            !name.Contains("_LOD", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith("_LOD0", StringComparison.OrdinalIgnoreCase);

        internal static bool ChamberBranded(bool customInputOrOutput, float frame)
        {
            // && binds tighter than ||; custom items always brand, while NaN or infinite frames
            // never do otherwise.
            return customInputOrOutput || float.IsFinite(frame) && frame >= RefillFrame;
        }
        /// <summary>
        /// Afterwards, the id is gone from every other set in visualSets and current maps it to the
        /// given definition.
        /// </summary>
        internal static void RebindDefinition<T>(string id, T definition,
            Dictionary<string, T> current, IEnumerable<Dictionary<string, T>> visualSets)
        {
            foreach (var other in visualSets)
                if (!ReferenceEquals(other, current)) other.Remove(id);
            current[id] = definition;
        }
    }
}
