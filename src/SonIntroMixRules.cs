/*
 * Pure rules for the intro: the mixer IDs, the backward search for mix depth, and the boolean
 * gates and bitmask built from progress flags.
 */
using System.Linq;

namespace BrateVo;

public static class SonIntroMixRules
{
    public const string MixCompleted = "son.intro.threemix";
    public const string DeveloperInvitation = "son.intro.developer";
    public const string CookHandoff = "son.story.cookhandoff";
    public const string StorySkipped = "son.story.skipped";

    public static bool Mixer(string id) =>
        id is "mixingstation" or "mixingstationmk2";

    /// <summary>根据成品与输入的关系求逐步混合深度；系统创建的已知基础是第 0 级。
    /// <para>Finds the mixing depth from product-to-input edges.</para></summary>
    public static int Depth(string product, System.Collections.Generic.IEnumerable<(string Input, string Product)> recipes,
        System.Collections.Generic.IEnumerable<string> bases)
    {
        // Self-loops are dropped and duplicates merged, so the search only follows real steps.
        var edges = recipes.Where(r => r.Input != r.Product).Distinct().ToArray();
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal) { product };
        var known = new System.Collections.Generic.HashSet<string>(bases, System.StringComparer.Ordinal);
        var queue = new System.Collections.Generic.Queue<(string Product, int Depth)>();
        queue.Enqueue((product, 0));
        // Breadth-first from the product back to its inputs, so the first known base dequeued
        // gives the fewest steps. For example, with base A, A mixing to B and B mixing to C,
        // Depth(C) is 2. The limits of 4096 visited products and depth 64 bound the work, and -1
        // is returned when no base is reached.
        while (queue.Count > 0 && seen.Count <= 4096)
        {
            var current = queue.Dequeue();
            if (known.Contains(current.Product)) return current.Depth;
            if (current.Depth >= 64) continue;
            foreach (var recipe in edges.Where(r => r.Product == current.Product))
                if (seen.Add(recipe.Input)) queue.Enqueue((recipe.Input, current.Depth + 1));
        }

        return -1;
    }

    public static bool Ready(bool ranked, bool mixed, bool warehouse) => ranked && mixed && warehouse;

    public static bool ShowIntro(bool purchased, bool warehouse, bool invited, bool installed, bool registered) =>
        !registered && warehouse && invited;

    /// <summary>
    /// Registered sets all five bits (31). Otherwise an invitation sets 1, 2 and 4, mixing alone
    /// sets 1, rank alone sets 2 and installation sets 8. For example, mixed and ranked without an
    /// invitation gives 3.
    /// </summary>
    public static int Mask(bool invited, bool installed, bool registered, bool mixed, bool ranked) =>
        registered ? 1 | 2 | 4 | 8 | 16 :
            (invited || mixed ? 1 : 0) | (invited || ranked ? 2 : 0) | (invited ? 4 : 0) | (installed ? 8 : 0);
}
