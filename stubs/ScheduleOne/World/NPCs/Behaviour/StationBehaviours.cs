// Stand-in for Il2CppScheduleOne.NPCs.Behaviour station behaviours: employee work routines at mixing stations, chemistry stations and cauldrons.
using System.Collections;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.ObjectScripts;

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    public class StartMixingStationBehaviour : Behaviour
    {
        public const float INSERT_INGREDIENT_BASE_TIME = 1f;

        public MixingStation targetStation;

        public Il2CppScheduleOne.Employees.Chemist chemist;

        public UnityEngine.Coroutine startRoutine;

        public sealed class ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObStQuItInObInObUnique : Il2CppSystem.Object, IEnumerator, IDisposable
        {
            public int __1__state;

            public Il2CppSystem.Object __2__current;

            public StartMixingStationBehaviour __4__this;

            public float _i_5__2;

            public object Current => __2__current;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext()
            {
                switch (__1__state)
                {
                    case 0:
                        __1__state = 1;
                        __2__current = null;
                        return true;
                    case 1:
                        _i_5__2 = 0f;
                        __1__state = 2;
                        __2__current = null;
                        return true;
                    case 2:
                        _i_5__2 += UnityEngine.Time.deltaTime;
                        if (_i_5__2 < INSERT_INGREDIENT_BASE_TIME)
                        {
                            __2__current = null;
                            return true;
                        }
                        __1__state = -1;
                        __4__this?.StopCook();
                        return false;
                    default:
                        return false;
                }
            }

            public void Reset() => __1__state = 0;

            public void Dispose() => __1__state = -1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanCookStart() => targetStation != null && Active;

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

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanCookStart() => targetStation != null && Active;
    }

    public class StartCauldronBehaviour : Behaviour
    {
        public Cauldron Station { get; protected set; }

        public bool _WorkInProgress_k__BackingField;

        public UnityEngine.Coroutine workRoutine;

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
                        __4__this?.StopCauldron();
                        return false;
                    default:
                        return false;
                }
            }

            public void Reset() => __1__state = 0;

            public void Dispose() => __1__state = -1;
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
