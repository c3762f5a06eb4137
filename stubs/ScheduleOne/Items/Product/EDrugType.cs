// Stand-in for Il2CppScheduleOne.Product.EDrugType: the kinds of drug a product can be.
namespace Il2CppScheduleOne.Product
{
    public enum EDrugType
    {
        Marijuana,
        Methamphetamine,
        Cocaine,
        MDMA,
        Shrooms,
        Heroin
    }
}
