namespace BrateVo;

// The MarryJane-O-Nator's slot indices: seed, empty vial and reagent, ingredients 3..18, then the station's output.
internal static class ReGeneProtocol
{
    internal const int Seed = 0;
    internal const int Vial = 1;
    internal const int Reagent = 2;
    /// <summary>
    /// Output follows the sixteen ingredient slots 3..18.
    /// </summary>
    internal const int Output = 19;
}
