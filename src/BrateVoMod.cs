/*
 * The mod's entry point hooks its static subsystems to game and build events and drives them every
 * frame. Startup creates the log, loads settings, builds the maintenance scheduler and subscribes
 * the handlers. When a game finishes loading, Loaded restores strain data, runs the setup scans
 * and sets _loaded; Unloaded clears everything again. While loaded, each frame runs the per-frame
 * ticks inside named timing sections. About once a second a pass runs tent registration, then the
 * tent and drop-box ticks, and in the frames between those passes the maintenance scheduler
 * advances instead.
 */
using System;
using MelonLoader;
using S1API.Building;
using S1API.Lifecycle;
using UnityEngine;

namespace BrateVo
{
    public sealed class BrateVoMod : MelonMod
    {
        /// <summary>
        /// The report callback uses Log?, so reports made while Log is still unset are dropped
        /// instead of throwing.
        /// </summary>
        private readonly FrameTiming m_FrameTiming = new(
            report => Log?.Timing(report), null, null);
        /// <summary>
        /// Gates the per-frame ticks, FixedTick, the pour LateUpdate and maintenance; it is true
        /// only between Loaded and Unloaded or deinitialization.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Unscaled time of the next once-per-second pass. Loaded sets it to 0 so the pass runs on
        /// the very next update, and a failed pass pushes it ten seconds out.
        /// </summary>
        private float _nextTick;
        private MaintenanceScheduler _maintenance;
        /// <summary>
        /// Stored once so each frame hands the timing wrapper the same delegate instead of
        /// converting the Maintain method group again.
        /// </summary>
        private Action _maintain;

        /// <summary>
        /// Static so the other static classes can log through it; it is assigned at the start of
        /// OnInitializeMelon.
        /// </summary>
        internal static SonLog Log { get; private set; }

        public override void OnInitializeMelon()
        {
            // The verbosity lambda reads ModConfig.Settings each time it is called, so it follows
            // the values that ModConfig.Load sets afterwards.
            Log = new SonLog(
                message => LoggerInstance.Msg(message),
                message => LoggerInstance.Warning(message),
                message => LoggerInstance.Error(message),
                () => ModConfig.Settings.VerboseLogging);
            ModConfig.Load();
            SonLoadingHint.Ensure();
            // The scheduler is built once here and is only started and stopped for each game
            // session after that.
            _maintenance = CreateMaintenance();
            _maintain = Maintain;
            BuildEvents.OnBuildableItemInitialized += TentRuntime.OnInitialized;
            BuildEvents.OnBuildableItemInitialized += GeneticsStations.OnInitialized;
            BuildEvents.OnBuildableItemInitialized += SonTutorials.Placed;
            GameLifecycle.OnPreLoad += TentRegistration.EnsureRegistered;
            GameLifecycle.OnLoadComplete += Loaded;
            GameLifecycle.OnPreSceneChange += Unloaded;
            // Saving also runs one tent tick, through the same method the once-per-second pass
            // calls.
            GameLifecycle.OnSaveStart += TentRuntime.Tick;
            Log.Info("Loaded. Beta V 0.1.2 single-player build.");
        }

        public override void OnLateInitializeMelon()
        {
            // Called again in Loaded, so the compatibility setup is retried for each session.
            HireMeCompatibility.Ensure(HarmonyInstance);
        }

        public override void OnFixedUpdate()
        {
            if (_loaded) { ReGeneSession.FixedTick(); }
        }

        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            SonLoadingHint.Ensure();
            // Registration is also attempted on each scene start, in a Registry.Awake postfix,
            // before load and once a second, so it must tolerate repeated calls.
            TentRegistration.EnsureRegistered();
        }

        public override void OnPreferencesSaved(string filepath)
        {
            SettingsPreferences.Saved(filepath);
        }

        /// <summary>
        /// Order matters here: tents are registered before strains are restored. The genetics setup
        /// runs only when persistence reports Ready, and it sits in one try block, so the first
        /// failing step skips the steps after it. Tent shop listing and recovery run either way.
        /// The SON parts start only when SonService is Ready. Last, the timers reset and
        /// maintenance starts at the current unscaled time.
        /// </summary>
        private void Loaded()
        {
            HireMeCompatibility.Ensure(HarmonyInstance);
            TentRegistration.EnsureRegistered();
            StrainPersistence.Restore();
            if (StrainPersistence.Ready)
            {
                try
                {
                    GeneticsStations.Ensure();
                    GeneticsStations.Scan();
                    ReGeneRegistration.Ensure();
                    StationStorageVisuals.Ensure();
                    ReGeneRegistration.Scan();
                    MethMixerRegistration.Scan();
                    GeneticsActions.RefreshShops();
                    SyringeVisuals.RefreshIcons();
                    PseudoPackaging.Refresh();
                    MethMixerItems.RefreshIcons();
                }
                catch (Exception exception)
                {
                    Log.Error($"Genetics scene setup incomplete; will retry shop synchronization. {exception}");
                }
            }
            TentRegistration.AddToShops();
            TentRuntime.RecoverAfterLoad();
            // Set before ProductCatalog.Loaded and the SON startup, so from here the frame ticks
            // run even if a later call throws.
            _loaded = true;
            ProductCatalog.Loaded();
            if (SonService.Ready)
            {
                SonProgression.Loaded();
                SonPhoneAppRuntime.Ensure();
                SonShipping.Loaded();
                CustomStrainEmployees.Loaded();
            }
            _nextTick = 0;
            m_FrameTiming.Reset();
            _maintenance?.Start(Time.unscaledTimeAsDouble);
        }

        /// <summary>
        /// Both OnPreSceneChange and OnSceneWasUnloaded for "Main" or "Tutorial" lead here.
        /// Clearing _loaded first stops the frame ticks before the subsystems they use are cleared.
        /// </summary>
        private void Unloaded()
        {
            _loaded = false;
            _maintenance?.Stop();
            m_FrameTiming.Reset();
            CustomStrainEmployees.Clear();
            CleanupSon();
            SporeChamberRuntime.Clear();
            RefineryRuntime.Clear();
            ProductCatalog.Clear();
            NativeMixNaming.Clear();
            GeneticsPanel.Close();
            GeneticsSelectionMenu.Clear();
            GeneticsStations.Clear();
            CocaProcessing.Clear();
            HeavenlyMethVisuals.ClearScene();
            SupplierMessages.Clear();
            SupplierDropBox.Clear();
            StrainPersistence.Clear();
            TentRuntime.Clear();
        }

        public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
        {
            if (sceneName == "Main" || sceneName == "Tutorial") { Unloaded(); }
        }

        public override void OnUpdate()
        {
            // Frames are marked as measurable only when a game is loaded, the window has focus and
            // time is not paused.
            m_FrameTiming.Begin(_loaded && Application.isFocused && Time.timeScale > 0);
            try
            {
                UpdateRuntime();
            }
            finally
            {
                // In a finally block, so every Begin gets a matching End even when UpdateRuntime
                // throws.
                m_FrameTiming.End();
            }
        }

        private void UpdateRuntime()
        {
            // Runs every loaded frame outside any timing section.
            if (_loaded) { SonShippingContact.ReconcilePresentation(); }
            if (_loaded)
            {
                SonPersistence.Tick();
                CustomStrainEmployees.Update();
                // Each Run times its delegate under the given section. Three calls below share the
                // Messages section, so their timings add up in one bucket.
                m_FrameTiming.Run(FrameTiming.Section.Pour, RefineryPour.Update);
                m_FrameTiming.Run(FrameTiming.Section.Refinery, RefineryRuntime.TickAll);
                m_FrameTiming.Run(FrameTiming.Section.Blend, SporeChamberRuntime.TickAll);
                m_FrameTiming.Run(FrameTiming.Section.MarryJane, ReGeneRuntime.TickAll);
                m_FrameTiming.Run(FrameTiming.Section.Crank, MethMixerRuntime.TickAll);
                m_FrameTiming.Run(FrameTiming.Section.Progression, SonProgression.Update);
                m_FrameTiming.Run(FrameTiming.Section.Phone, SonPhoneAppRuntime.Update);
                m_FrameTiming.Run(FrameTiming.Section.Shipping, SonShipping.Update);
                m_FrameTiming.Run(FrameTiming.Section.Naming, NativeMixNaming.Update);
                m_FrameTiming.Run(FrameTiming.Section.Messages, SupplierMessages.Update);
                m_FrameTiming.Run(FrameTiming.Section.Messages, SonConsoleContact.Update);
                m_FrameTiming.Run(FrameTiming.Section.Messages, SonConsoleCommandLinks.Update);
                // Only a panel failure is caught inside the frame: the panel closes and the rest
                // of the frame goes on. An exception from any earlier Run leaves UpdateRuntime and
                // skips the rest of this frame.
                try { m_FrameTiming.Run(FrameTiming.Section.Panel, GeneticsPanel.Update); }
                catch (Exception exception)
                {
                    GeneticsPanel.Close();
                    Log.Warning("Genetics panel closed: " + exception.Message);
                }
            }

            // In the frames between passes, maintenance advances only while loaded, so on pass
            // frames it does not run. Example: a pass at 5.2 s sets _nextTick to 6.2; frames up to
            // 6.19 run maintenance, and the frame at 6.25 runs the next pass.
            if (Time.unscaledTime < _nextTick)
            {
                if (_loaded) { m_FrameTiming.Run(FrameTiming.Section.Maintenance, _maintain); }
                return;
            }
            // Rescheduled before the work, so a throwing pass does not retry on the next frame;
            // the catch below moves the retry ten seconds out instead.
            _nextTick = Time.unscaledTime + 1;
            SonLoadingHint.Ensure();
            try
            {
                // Registration runs once a second even before a game has loaded; the tent and
                // drop-box ticks need _loaded.
                m_FrameTiming.Run(FrameTiming.Section.Registration, TentRegistration.EnsureRegistered);
                if (!_loaded) { return; }
                m_FrameTiming.Run(FrameTiming.Section.Tents, TentRuntime.Tick);
                m_FrameTiming.Run(FrameTiming.Section.DropBox, SupplierDropBox.Tick);
            }
            catch (Exception exception)
            {
                Log.Error($"Prototype update failed: {exception}");
                _nextTick = Time.unscaledTime + 10;
            }
        }

        private void Maintain()
        {
            // The scheduler gets the unscaled time as a double, the same clock that Start receives
            // in Loaded.
            _maintenance?.Tick(Time.unscaledTimeAsDouble);
        }

        /// <summary>
        /// Teardown when the mod unloads: clears runtime state much as Unloaded does and removes
        /// the event handlers subscribed at startup.
        /// </summary>
        public override void OnDeinitializeMelon()
        {
            HireMeCompatibility.Remove();
            _loaded = false;
            _maintenance?.Stop();
            CustomStrainEmployees.Clear();
            CleanupSon();
            SporeChamberRuntime.Clear();
            RefineryRuntime.Clear();
            NativeMixNaming.Clear();
            HeavenlyMethVisuals.ClearScene();
            SupplierMessages.Clear();
            GeneticsPanel.Close();
            GeneticsSelectionMenu.Clear();
            GeneticsStations.Clear();
            BuildEvents.OnBuildableItemInitialized -= GeneticsStations.OnInitialized;
            BuildEvents.OnBuildableItemInitialized -= TentRuntime.OnInitialized;
            GameLifecycle.OnPreLoad -= TentRegistration.EnsureRegistered;
            GameLifecycle.OnLoadComplete -= Loaded;
            GameLifecycle.OnPreSceneChange -= Unloaded;
            GameLifecycle.OnSaveStart -= TentRuntime.Tick;
            TentRuntime.Clear();
        }

        /// <summary>
        /// Every job shares one gate: strain persistence must be Ready and not Failed, so no scan
        /// or refresh runs before strains are restored or after a restore failure. The two jobs
        /// with a fourth argument also supply a factory for a step enumerator beside their plain
        /// action. ProductCatalog.Refresh is wrapped in a lambda so it is called with null.
        /// </summary>
        private static MaintenanceScheduler CreateMaintenance()
        {
            Func<bool> allowed = () => StrainPersistence.Ready && !StrainPersistence.Failed;
            return new(new[]
            {
                new MaintenanceScheduler.Job("GeneticsStations.Scan", GeneticsStations.Scan, allowed),
                new MaintenanceScheduler.Job("ReGeneRegistration.Scan", ReGeneRegistration.Scan, allowed),
                new MaintenanceScheduler.Job("MethMixerRegistration.Scan", MethMixerRegistration.Scan, allowed),
                new MaintenanceScheduler.Job("StationStorageVisuals.Ensure", StationStorageVisuals.Ensure, allowed),
                new MaintenanceScheduler.Job("SonPhoneAppRuntime.Ensure", SonPhoneAppRuntime.Ensure, allowed),
                new MaintenanceScheduler.Job("PseudoVisuals.RefreshIcons", PseudoVisuals.RefreshIcons, allowed),
                new MaintenanceScheduler.Job("RefiningAgent.Refresh", RefiningAgent.Refresh, allowed),
                new MaintenanceScheduler.Job("RefineryItems.Refresh", RefineryItems.Refresh, allowed),
                new MaintenanceScheduler.Job("GeneticsItems.RefreshDescriptions", GeneticsItems.RefreshDescriptions, allowed),
                new MaintenanceScheduler.Job("SporeProcessing.RefreshAll", SporeProcessing.RefreshAll, allowed),
                new MaintenanceScheduler.Job("CustomStrainEmployees.Refresh", CustomStrainEmployees.Refresh, allowed,
                    () => CustomStrainEmployees.RefreshSteps().GetEnumerator()),
                new MaintenanceScheduler.Job("HeavenlyLiquidIcons.Refresh", HeavenlyLiquidIcons.Refresh, allowed),
                new MaintenanceScheduler.Job("MethRecipes.RefreshAvailability", MethRecipes.RefreshAvailability, allowed),
                new MaintenanceScheduler.Job("MethRecipePanel.RefreshOpen", MethRecipePanel.RefreshOpen, allowed),
                new MaintenanceScheduler.Job("ProductCatalog.Refresh", () => ProductCatalog.Refresh(null), allowed),
                new MaintenanceScheduler.Job("CustomProductIcons.Refresh", CustomProductIcons.Refresh, allowed),
                new MaintenanceScheduler.Job("CocaProcessing.Scan", CocaProcessing.Scan, allowed),
                new MaintenanceScheduler.Job("GeneticsActions.RemoveLegacyListings",
                    GeneticsActions.RemoveLegacyListings, allowed,
                    () => GeneticsActions.RemoveLegacyListingsSteps().GetEnumerator()),
                new MaintenanceScheduler.Job("SyringeVisuals.RefreshIcons", SyringeVisuals.RefreshIcons, allowed),
                new MaintenanceScheduler.Job("PseudoPackaging.Refresh", PseudoPackaging.Refresh, allowed),
                new MaintenanceScheduler.Job("MethMixerItems.RefreshIcons", MethMixerItems.RefreshIcons, allowed)
            }, report => Log.Maintenance(report));
        }

        /// <summary>
        /// Each cleanup gets its own try, so one failure is logged and the remaining cleanups still
        /// run. SonService.Clear comes last, after the parts listed before it.
        /// </summary>
        private static void CleanupSon()
        {
            foreach (Action cleanup in new Action[]
            {
                SonPersistence.Clear, SonProgression.Clear, SonPhoneAppRuntime.Clear, SonShipping.Clear,
                SonConsoleContact.Clear, SonConsoleCommandLinks.Clear, MethMixerOvenView.Clear,
                MethMixerRuntime.Clear, MethMixerRegistration.Clear, ReGeneRuntime.Clear,
                ReGeneRegistration.Clear, SonService.Clear
            })
            {
                try { cleanup(); }
                catch (Exception exception) { Log.Error("SON cleanup failed: " + exception); }
            }
        }

        public override void OnLateUpdate()
        {
            // The sequence runs every late update whether or not a game is loaded; only the pour
            // needs _loaded.
            SonMannySequence.LateUpdate();
            if (_loaded) { RefineryPour.LateUpdate(); }
        }

        public override void OnGUI()
        {
            // The panel draws on every GUI call, whether or not a game is loaded.
            GeneticsPanel.Draw();
        }

    }
}
