/*
 * Holds the one attached SON phone app and drives its Tick through a retry gate, sending failures
 * to the app's error display or, with no app attached, to the mod log. Attach replaces an earlier
 * app after disposing its UI, and Clear tears everything down. Two Harmony patches call Ensure
 * after the phone home screen starts and tell the app it is closing before a phone app closes.
 */
#nullable enable

using HarmonyLib;
using Il2CppScheduleOne.UI.Phone;
using System;
using BrateVo;
using UnityEngine;
using SystemAction = System.Action;

namespace BrateVo
{
    public static class SonPhoneAppRuntime
    {
        private static SonPhoneApp? _app;
        private static string? _failure;
        private static readonly RuntimeRetryGate UpdateGate = new RuntimeRetryGate(0f);

        internal static void Attach(SonPhoneApp app)
        {
            // Attaching a different app disposes the old UI first; attaching the same instance
            // again only resets the failure text and the gate.
            if (_app != null && _app != app) _app.DisposeUi();
            _app = app;
            _failure = null;
            UpdateGate.Reset();
        }

        internal static void Detach(SonPhoneApp app) { if (_app == app) _app = null; }

        /// <summary>
        /// With no app attached the returned delegate does nothing, so callers can bind without
        /// checking for an app.
        /// </summary>
        internal static SystemAction Bind(SystemAction action) => _app?.Bind(action) ?? (() => { });

        internal static Action<T> Bind<T>(Action<T> action) => _app?.Bind(action) ?? (_ => { });

        public static void Ensure() => Update();

        // A failed installation must not turn activation/UI ticks into exception logs.
        public static void Update()
        {
            if (!UpdateGate.TryEnter(Time.unscaledTime)) return;
            try
            {
                _app?.Tick();
                _failure = null;
                UpdateGate.Succeeded();
            }
            catch (Exception ex)
            {
                // The gate decides whether this failure is reported at all, and Report also skips
                // a message identical to the last one.
                if (UpdateGate.Failed(Time.unscaledTime, ex.Message))
                    Report(BrateVo.ModText.T("SON is unavailable: ") + ex.Message);
            }
        }

        internal static void Report(string message)
        {
            if (_failure == message) return;
            _failure = message;
            if (_app != null) _app.Error(message);
            else BrateVoMod.Log?.Warning(message);
        }

        public static void Clear()
        {
            // The finally block resets state even when disposing the UI throws, so a failed
            // cleanup leaves no stale app attached.
            try { _app?.DisposeUi(); }
            catch (Exception ex) { BrateVoMod.Log?.Warning("SON phone cleanup: " + ex.Message); }
            finally
            {
                _app = null;
                _failure = null;
                UpdateGate.Reset();
                SonPhoneUi.ClearAssets();
            }
        }
    }

    [HarmonyPatch(typeof(HomeScreen), "Start")]
    internal static class SonPhoneHomeReadyPatch
    {
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        static void Postfix() => SonPhoneAppRuntime.Ensure();
    }

    [HarmonyPatch(typeof(S1API.PhoneApp.PhoneApp), "CloseApp")]
    internal static class SonPhoneClosePatch
    {
        [HarmonyPrefix]
        static void Prefix(S1API.PhoneApp.PhoneApp __instance)
        {
            if (__instance is SonPhoneApp app) app.OnClosing();
        }
    }
}
