// Stand-in for Il2CppScheduleOne.NPCs.Behaviour station behaviours: employee work routines at mixing stations, chemistry stations and
// cauldrons. Active, a behaviour starts its routine on the employee's minute when its station is ready, else it ends; the routine checks
// that the work can start, takes its insert or packaging time, then does the game's work at the station.
using System.Collections;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    public class StartMixingStationBehaviour : Behaviour
    {
        public const float INSERT_INGREDIENT_BASE_TIME = 1f;

        public MixingStation targetStation;

        public Il2CppScheduleOne.Employees.Chemist chemist;

        public UnityEngine.Coroutine startRoutine;

        // The routine: after a moment at the station it checks CanCookStart, inserts the ingredients (a second each), then sends the
        // station the mix of its product and mixer slots.
        public sealed class ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObStQuItInObInObUnique : Il2CppSystem.Object, IEnumerator, IDisposable
        {
            public int __1__state;

            public Il2CppSystem.Object __2__current;

            public StartMixingStationBehaviour __4__this;

            public object Current => __2__current;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext()
            {
                var behaviour = __4__this;
                switch (__1__state)
                {
                    case 0:
                        __1__state = 1;
                        __2__current = null;
                        return true;
                    case 1:
                        if (!behaviour.CanCookStart())
                        {
                            __1__state = -1;
                            behaviour.StopCook();
                            return false;
                        }
                        __1__state = 2;
                        __2__current = new UnityEngine.WaitForSeconds(INSERT_INGREDIENT_BASE_TIME * behaviour.targetStation.GetMixQuantity());
                        return true;
                    case 2:
                        __1__state = -1;
                        var station = behaviour.targetStation;
                        var product = station.ProductSlot.ItemInstance;
                        var quantity = station.GetMixQuantity();
                        if (quantity > 0)
                        {
                            var quality = product.TryCast<QualityItemInstance>()?.Quality ?? EQuality.Standard;
                            var operation = new MixOperation(product.Definition.ID, quality, station.MixerSlot.ItemInstance.Definition.ID, quantity);
                            station.ProductSlot.ChangeQuantity(-quantity, false);
                            station.MixerSlot.ChangeQuantity(-quantity, false);
                            station.SendMixingOperation(operation, 0);
                        }
                        behaviour.StopCook();
                        return false;
                    default:
                        return false;
                }
            }

            public void Reset() => __1__state = 0;

            public void Dispose() => __1__state = -1;
        }

        public void AssignStation(MixingStation station) => targetStation = station;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanCookStart() => targetStation != null && Active && targetStation.CanStartMix();

        public override void ActiveMinPass()
        {
            if (startRoutine != null)
            {
                return;
            }
            if (CanCookStart())
            {
                startRoutine = StartCoroutine(new ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObStQuItInObInObUnique { __4__this = this });
            }
            else
            {
                Deactivate();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopCook()
        {
            if (startRoutine != null)
            {
                StopCoroutine(startRoutine);
                startRoutine = null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Deactivate()
        {
            StopCook();
            base.Deactivate();
        }
    }

    public class StartChemistryStationBehaviour : Behaviour
    {
        public ChemistryStation targetStation;

        private UnityEngine.Coroutine _cookRoutine;

        // Ready for a chemist: no cook running, a recipe selected in its configuration, its ingredients in the slots and room for the product.
        public static bool IsStationReady(ChemistryStation station)
        {
            var recipe = station?.stationConfiguration?.Recipe?.SelectedRecipe;
            return recipe != null && station.CurrentCookOperation == null && recipe.DoIngredientsSatisfy(station.GetIngredients())
                && station.DoesOutputHaveSpace(recipe);
        }

        public void SetTargetStation(ChemistryStation station) => targetStation = station;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanCookStart() => targetStation != null && Active && IsStationReady(targetStation);

        public override void ActiveMinPass()
        {
            if (_cookRoutine != null)
            {
                return;
            }
            if (CanCookStart())
            {
                _cookRoutine = StartCoroutine(Cook());
            }
            else
            {
                Deactivate();
            }
        }

        // The chemist sets up the recipe (a few seconds), then the station cooks the recipe selected in its configuration.
        private IEnumerator Cook()
        {
            yield return new UnityEngine.WaitForSeconds(5f);
            if (CanCookStart())
            {
                targetStation.StartCook(targetStation.stationConfiguration.Recipe.SelectedRecipe);
            }
            _cookRoutine = null;
        }
    }

    public class StartCauldronBehaviour : Behaviour
    {
        public Cauldron Station { get; protected set; }

        public bool _WorkInProgress_k__BackingField;

        public UnityEngine.Coroutine workRoutine;

        // The routine: the chemist packs the cauldron for its packaging time, then the cauldron cooks its leaves and gasoline.
        public sealed class ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObStSiSiObObUnique : Il2CppSystem.Object, IEnumerator, IDisposable
        {
            public int __1__state;

            public Il2CppSystem.Object __2__current;

            public StartCauldronBehaviour __4__this;

            public float _packageTime_5__2;

            public float _i_5__3;

            public object Current => __2__current;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext()
            {
                switch (__1__state)
                {
                    case 0:
                        _packageTime_5__2 = 15f;
                        _i_5__3 = 0f;
                        __1__state = 2;
                        __2__current = null;
                        return true;
                    case 2:
                        _i_5__3 += UnityEngine.Time.deltaTime;
                        if (_i_5__3 < _packageTime_5__2)
                        {
                            __2__current = null;
                            return true;
                        }
                        __1__state = -1;
                        var station = __4__this.Station;
                        if (IsStationReady(station))
                        {
                            station.StartCookOperation(null, station.CookTime, station.RemoveIngredients());
                        }
                        __4__this.StopCauldron();
                        return false;
                    default:
                        return false;
                }
            }

            public void Reset() => __1__state = 0;

            public void Dispose() => __1__state = -1;
        }

        // Ready for a chemist: not cooking, the leaves and gasoline in, and room for the base.
        public static bool IsStationReady(Cauldron station) =>
            station != null && !station.isCooking && station.HasIngredients() && station.HasOutputSpace();

        public void AssignStation(Cauldron station) => Station = station;

        public override void ActiveMinPass()
        {
            if (_WorkInProgress_k__BackingField)
            {
                return;
            }
            if (IsStationReady(Station))
            {
                _WorkInProgress_k__BackingField = true;
                workRoutine = StartCoroutine(new ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObStSiSiObObUnique { __4__this = this });
            }
            else
            {
                Deactivate();
            }
        }

        public void StopCauldron()
        {
            if (workRoutine != null)
            {
                StopCoroutine(workRoutine);
            }
            workRoutine = null;
            _WorkInProgress_k__BackingField = false;
        }
    }
}
