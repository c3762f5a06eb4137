/*
 * Maps the listed item ids to station display names and returns the given fallback for any other
 * id.
 */
namespace BrateVo;

internal static class StationNames
{
    internal static string ForItem(string id, string fallback) => id switch
    {
        "strainonator.regeneonator" => "MarryJane-O-Nator",
        "strainonator.cokeonator" => "Coke-O-Nator",
        "strainonator.methmixer" => "Crank-O-Nator",
        "strainonator.filter" => "Heisenberg-O-Nator",
        "strainonator.sporechamber" => "Spore-O-Nator",
        _ => fallback,
    };
}
