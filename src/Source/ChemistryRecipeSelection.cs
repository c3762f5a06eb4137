namespace BrateVo
{
    internal static class ChemistryRecipeSelection
    {
        private static string? _failure;
    }
}
