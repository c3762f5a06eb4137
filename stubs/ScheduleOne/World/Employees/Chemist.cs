// Stand-in for Il2CppScheduleOne.Employees: employees working at a property, their behaviour updated each game minute; a chemist picks the stations from its configuration that are ready; a botanist.
using System.Runtime.CompilerServices;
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

        public MixingStation CurrentMixingStation { get; protected set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UpdateBehaviour()
        {
            var ready = GetMixingStationsReadyToStart();
            if (ready.Count > 0)
            {
                StartMixingStation(ready[0]);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartMixingStation(MixingStation station) => CurrentMixingStation = station;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Il2CppSystem.Collections.Generic.List<MixingStation> GetMixingStationsReadyToStart()
        {
            var ready = new Il2CppSystem.Collections.Generic.List<MixingStation>();
            if (configuration?.MixStations == null)
            {
                return ready;
            }
            foreach (var station in configuration.MixStations)
            {
                if (station != null && station.CanStartMix())
                {
                    ready.Add(station);
                }
            }
            return ready;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Il2CppSystem.Collections.Generic.List<MixingStation> GetMixStationsReadyToMove()
        {
            var ready = new Il2CppSystem.Collections.Generic.List<MixingStation>();
            if (configuration?.MixStations == null)
            {
                return ready;
            }
            foreach (var station in configuration.MixStations)
            {
                if (station != null && station.OutputSlot?.Quantity > 0)
                {
                    ready.Add(station);
                }
            }
            return ready;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Il2CppSystem.Collections.Generic.List<ChemistryStation> GetChemistryStationsReadyToStart()
        {
            var ready = new Il2CppSystem.Collections.Generic.List<ChemistryStation>();
            if (configuration?.ChemStations == null)
            {
                return ready;
            }
            foreach (var station in configuration.ChemStations)
            {
                if (station != null)
                {
                    ready.Add(station);
                }
            }
            return ready;
        }
    }

    public class Botanist : Employee
    {
        public Il2CppScheduleOne.Management.BotanistConfiguration configuration;
    }
}
