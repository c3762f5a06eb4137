namespace BrateVo
{
    // The game references Supplier components; this extraction keeps the shortcut predicate testable.
    public static class SupplierRegistrationRules
    {
        /// <summary>
        /// Every flag must hold. A strain with no ingredients, or with a Kind value outside the
        /// enum, is rejected.
        /// </summary>
        public static bool CanRegister(StrainRecord strain, bool unlocked, bool sellsBase, bool activeSave, bool registered)
        {
            return unlocked && sellsBase && activeSave && !registered && strain.Ingredients.Length > 0 &&
                   System.Enum.IsDefined(typeof(StrainKind), strain.Kind);
        }
    }
}
