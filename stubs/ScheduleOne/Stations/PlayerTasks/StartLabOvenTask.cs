// Stand-in for Il2CppScheduleOne.PlayerTasks.StartLabOvenTask: the task that pours an ingredient into a lab oven and starts its cook.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.StationFramework;

namespace Il2CppScheduleOne.PlayerTasks;

public class StartLabOvenTask : Task
{
    public LabOven Oven;
    public ItemInstance ingredient;
    public PourableModule pourable;

    public StartLabOvenTask()
    {
        TaskName = "Start lab oven";
    }

    public StartLabOvenTask(LabOven oven) : this()
    {
        Oven = oven;
        ingredient = oven?.IngredientSlot?.ItemInstance;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void StopTask()
    {
        base.StopTask();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Success()
    {
        var product = ingredient?.Definition?.TryCast<StorableItemDefinition>()?.StationItem?.GetModule<CookableModule>()?.Product;
        if (Oven != null && Oven.CurrentOperation == null && product != null && Oven.IngredientSlot.ItemInstance == ingredient)
        {
            var quality = ingredient.TryCast<QualityItemInstance>()?.Quality ?? EQuality.Standard;
            var quantity = ingredient.Quantity;
            Oven.IngredientSlot.ChangeQuantity(-quantity, false);
            Oven.SendCookOperation(new OvenCookOperation(ingredient.Definition.ID, quality, quantity, product.ID, 360));
        }
        base.Success();
    }
}
