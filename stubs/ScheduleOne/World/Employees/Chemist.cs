// Stand-in for Il2CppScheduleOne.Employees: employees working at a property, their behaviour updated each game minute; a chemist works
// the stations of its configuration through its station behaviours; a botanist.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;

namespace Il2CppScheduleOne.Employees
{
    public class Employee : Il2CppScheduleOne.NPCs.NPC
    {
        // The employee tick: the behaviour is updated as each game minute passes.
        protected virtual void Start()
        {
            var clock = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance;
            if (clock != null)
            {
                clock.onMinutePass += () =>
                {
                    if (this)
                    {
                        UpdateBehaviour();
                    }
                };
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void UpdateBehaviour()
        {
        }
    }

    public class Chemist : Employee
    {
        public Il2CppScheduleOne.Management.ChemistConfiguration configuration;

        public StartChemistryStationBehaviour StartChemistryStationBehaviour;

        public StartCauldronBehaviour StartCauldronBehaviour;

        public StartMixingStationBehaviour StartMixingStationBehaviour;

        // The behaviour at work has its minute; else the chemist starts the first ready station of its configuration: a chemistry
        // station, else a cauldron, else a mixing station.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UpdateBehaviour()
        {
            Behaviour[] behaviours = { StartChemistryStationBehaviour, StartCauldronBehaviour, StartMixingStationBehaviour };
            var working = behaviours.FirstOrDefault(behaviour => behaviour.Active);
            if (working != null)
            {
                working.ActiveMinPass();
                return;
            }
            var chemistry = GetChemistryStationsReadyToStart();
            if (chemistry.Count > 0)
            {
                StartChemistryStation(chemistry[0]);
                return;
            }
            var cauldrons = GetCauldronsReadyToStart();
            if (cauldrons.Count > 0)
            {
                StartCauldron(cauldrons[0]);
                return;
            }
            var mixers = GetMixingStationsReadyToStart();
            if (mixers.Count > 0)
            {
                StartMixingStation(mixers[0]);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartMixingStation(MixingStation station)
        {
            StartMixingStationBehaviour.AssignStation(station);
            Begin(StartMixingStationBehaviour);
        }

        public void StartChemistryStation(ChemistryStation station)
        {
            StartChemistryStationBehaviour.SetTargetStation(station);
            Begin(StartChemistryStationBehaviour);
        }

        public void StartCauldron(Cauldron station)
        {
            StartCauldronBehaviour.AssignStation(station);
            Begin(StartCauldronBehaviour);
        }

        private static void Begin(Behaviour behaviour)
        {
            behaviour.Activate();
            behaviour.ActiveMinPass();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Il2CppSystem.Collections.Generic.List<MixingStation> GetMixingStationsReadyToStart() =>
            Ready(configuration?.MixStations, station => station.CanStartMix());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Il2CppSystem.Collections.Generic.List<MixingStation> GetMixStationsReadyToMove() =>
            Ready(configuration?.MixStations, station => station.OutputSlot?.Quantity > 0);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Il2CppSystem.Collections.Generic.List<ChemistryStation> GetChemistryStationsReadyToStart() =>
            Ready(configuration?.ChemStations, StartChemistryStationBehaviour.IsStationReady);

        public Il2CppSystem.Collections.Generic.List<Cauldron> GetCauldronsReadyToStart() =>
            Ready(configuration?.Cauldrons, StartCauldronBehaviour.IsStationReady);

        private static Il2CppSystem.Collections.Generic.List<T> Ready<T>(Il2CppSystem.Collections.Generic.List<T> stations, System.Func<T, bool> ready)
            where T : UnityEngine.Object
        {
            var result = new Il2CppSystem.Collections.Generic.List<T>();
            foreach (var station in stations ?? new Il2CppSystem.Collections.Generic.List<T>())
            {
                if (station != null && ready(station))
                {
                    result.Add(station);
                }
            }
            return result;
        }
    }

    public class Botanist : Employee
    {
        public Il2CppScheduleOne.Management.BotanistConfiguration configuration;
    }
}
