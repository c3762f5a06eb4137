/*
 * Adds a target quality control to Meth Purifier screens by cloning the drying rack's quality
 * widget and wiring its buttons to the station's quality fields. There are two placements. The
 * station interface holds one binding in _station. Each management config panel holds a binding
 * keyed by the panel's native pointer, which may cover several selected stations. Harmony patches
 * unbind a config panel before BindInternal and on DestroyConfigPanel, and bind it again
 * afterwards. When a field is not ready or a build fails, Wait schedules a retry one second later,
 * and Refresh runs it. Clear tears everything down.
 */
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.UI.Management;
using Il2CppScheduleOne.UI.Stations;
using Il2CppTMPro;
using RefineryField = Il2CppScheduleOne.Management.QualityField;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrateVo;

/// <summary>The panel-local owner of all Meth Purifier quality controls.</summary>
internal static class RefineryQualityUI
{
	/// <summary>
	/// One cloned widget bound to one or more fields; it remembers every rect it moved so Dispose
	/// can put them back.
	/// </summary>
	private sealed class Binding : IDisposable
	{
		internal readonly QualityFieldUI UI;
		private readonly UnityAction<EQuality> _changed;
		private readonly RefineryField[] _fields;
		private readonly Dictionary<RectTransform, Vector2> _positions = [];

		/// <summary>
		/// Compares native pointers in order, so the same fields in another order count as a
		/// mismatch and cause a rebuild.
		/// </summary>
		internal bool Matches(IEnumerable<RefineryField> fields) => _fields
			.Select(field => field.Pointer)
			.SequenceEqual(fields.Select(field => field.Pointer));

		internal Binding(
			Transform parent,
			IEnumerable<RefineryField> fields,
			Vector2 position,
			bool stationPanel)
		{
			_fields = fields.ToArray();
			// Takes the first drying rack panel with a quality widget among all loaded objects;
			// when none exists it throws and the caller turns that into a retry.
			var template = Resources.FindObjectsOfTypeAll<DryingRackConfigPanel>()
				.ToArray()
				.FirstOrDefault(p => p.QualityUI != null)
				?? throw new InvalidOperationException(ModText.T("Drying rack quality control is unavailable."));
			UI = UnityEngine.Object.Instantiate(template.QualityUI, parent, false);
			// A single stored delegate, so Dispose removes exactly the listener that was added.
			_changed = (UnityAction<EQuality>)new Action<EQuality>(quality => UI.Refresh(quality));
			// After instantiation, any failure disposes the partial clone and its listeners before
			// rethrowing.
			try
			{
				UI.name = "RefineryTargetQuality";
				var rect = UI.GetComponent<RectTransform>();
				rect.anchoredPosition = position;
				if (stationPanel)
				{
					rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
					rect.sizeDelta = new Vector2(600f, 80f);
				}
				var fieldList = new Il2CppSystem.Collections.Generic.List<RefineryField>();
				foreach (var field in _fields)
				{
					fieldList.Add(field);
				}
				UI._Fields_k__BackingField = fieldList;
				if (UI.FieldLabel != null)
				{
					UI.FieldLabel.text = ModText.T("Target quality");
				}
				// The button index becomes the quality value; for example, button 2 calls
				// ValueChanged((EQuality)2). Replacing onClick drops listeners copied from the
				// template, and quality is a fresh local per iteration so each lambda keeps its
				// own value.
				for (var i = 0; i < UI.QualityButtons.Length; i++)
				{
					var quality = (EQuality)i;
					var button = UI.QualityButtons[i];
					button.onClick = new Button.ButtonClickedEvent();
					button.onClick.AddListener((UnityAction)(() => UI.ValueChanged(quality)));
				}
				foreach(var field in _fields)
				{
					field.onValueChanged.AddListener(_changed);
				}
				var description = UI.transform.Find("Description")?.GetComponent<TMP_Text>();
				if (description != null)
				{
					description.text = ModText.T("Workers repeat refinement until this quality is reached. Each cycle uses Cellurator.");
				}
				// Shows only the first field's value; an empty field list throws here and is
				// rolled back by the catch.
				UI.Refresh(_fields[0].Value);
				UI.gameObject.SetActive(true);
			}
			catch
			{
				Dispose();
				throw;
			}
		}

		/// <summary>
		/// TryAdd keeps the first original position, so repeated moves add up but Dispose restores
		/// the position from before the first move.
		/// </summary>
		internal void Move(RectTransform rect, Vector2 offset)
		{
			_positions.TryAdd(rect, rect.anchoredPosition);
			rect.anchoredPosition += offset;
		}

		public void Dispose()
		{
			foreach(var field in _fields)
			{
				field.onValueChanged.RemoveListener(_changed);
			}
			if (UI != null)
			{
				UI.gameObject.SetActive(false);
				UnityEngine.Object.Destroy(UI.gameObject);
			}
			foreach (var position in _positions)
			{
				// Skips rects that Unity has already destroyed.
				if (position.Key != null)
				{
					position.Key.anchoredPosition = position.Value;
				}
			}
		}
	}

	/// <summary>
	/// Selections keeps the configs of each bound panel so Refresh can rebuild its clipboard
	/// binding later.
	/// </summary>
	private static readonly Dictionary<IntPtr, Binding> ClipboardBindings = [];
	private static readonly Dictionary<IntPtr, (MixingStationConfigPanel Panel, Il2CppSystem.Collections.Generic.List<EntityConfiguration> Configs)> Selections = [];
	private static Binding _station;
	private static MixingStationInterface _panel;
	private static bool _retryPending;
	private static float _retryAt;
	private static string _failure;

	/// <summary>
	/// Schedules a retry one second after the current unscaled time. A message is logged only when
	/// it differs from the last failure, so a repeating error is logged once.
	/// </summary>
	private static void Wait(Exception error = null)
	{
		_retryPending = true;
		_retryAt = Time.unscaledTime + 1f;
		if (error != null && _failure != error.Message)
		{
			BrateVoMod.Log.Warning("Refinery quality display is waiting: " + error.Message);
		}
		if (error != null)
		{
			_failure = error.Message;
		}
	}

	/// <summary>
	/// The control is added only when every selected config is a filter station; a single other
	/// station leaves the panel unbound and unrecorded.
	/// </summary>
	internal static void Bind(MixingStationConfigPanel panel, Il2CppSystem.Collections.Generic.List<EntityConfiguration> configs)
	{
		Unbind(panel);
		if (configs.Count == 0)
		{
			return;
		}
		foreach (var configuration in configs)
		{
			if (!NativeFiltration.IsFilter(configuration.TryCast<MixingStationConfiguration>()?.station))
			{
				return;
			}
		}
		Selections[panel.Pointer] = (panel, configs);
		RefreshClipboard(panel, configs);
	}

	private static void RefreshClipboard(
		MixingStationConfigPanel panel,
		Il2CppSystem.Collections.Generic.List<EntityConfiguration> configs)
	{
		var fields = new List<RefineryField>();
		try
		{
			foreach (var configuration in configs)
			{
				var station = configuration.TryCast<MixingStationConfiguration>()?.station;
				// If any station's field is not ready, the stale binding is dropped and a retry is
				// queued; the selection stays recorded so Refresh can try again.
				if (!NativeFiltration.IsFilter(station) || !RefineryRuntime.Get(station).Quality.TryGetTarget(out var field))
				{
					if (ClipboardBindings.Remove(panel.Pointer, out var expired))
					{
						expired.Dispose();
					}
					Wait();
					return;
				}
				fields.Add(field);
			}
		}
		catch (Exception error)
		{
			Wait(error);
			return;
		}
		if (ClipboardBindings.TryGetValue(panel.Pointer, out var current) && current.Matches(fields))
		{
			return;
		}
		if (ClipboardBindings.Remove(panel.Pointer, out var old))
		{
			old.Dispose();
		}
		Binding binding = null;
		try
		{
			binding = new Binding(panel.transform, fields, new Vector2(0f, -40f), false);
			// Shifts the threshold and destination controls down by 110 to make room; the binding
			// restores them when disposed.
			binding.Move(panel.StartThresholdUI.GetComponent<RectTransform>(), new Vector2(0f, -110f));
			binding.Move(panel.DestinationUI.GetComponent<RectTransform>(), new Vector2(0f, -110f));
			ClipboardBindings[panel.Pointer] = binding;
		}
		catch (Exception error)
		{
			binding?.Dispose();
			Wait(error);
		}
	}

	internal static void Unbind(MixingStationConfigPanel panel)
	{
		Selections.Remove(panel.Pointer);
		if (ClipboardBindings.Remove(panel.Pointer, out var binding))
		{
			binding.Dispose();
		}
	}

	internal static void Show(MixingStationInterface panel)
	{
		if (!NativeFiltration.IsFilter(panel.Station))
		{
			return;
		}
		// Throttles a panel that already failed: until the retry time, Show does nothing.
		if (_panel == panel && _station == null && _retryPending && Time.unscaledTime < _retryAt)
		{
			return;
		}
		RefineryField field;
		bool ready;
		try
		{
			ready = RefineryRuntime.Get(panel.Station).Quality.TryGetTarget(out field);
		}
		catch (Exception error)
		{
			// A failure on a different panel hides the old binding first.
			if (_panel != panel)
			{
				Hide();
			}
			_panel = panel;
			Wait(error);
			return;
		}
		// The same field already shown on this panel needs no rebuild.
		if (_panel == panel && _station != null && ready && _station.Matches([field]))
		{
			return;
		}
		Hide();
		_panel = panel;
		if (!ready)
		{
			Wait();
			return;
		}
		try
		{
			_station = new Binding(panel.MainSlotContainer, [field], new Vector2(0f, 250f), true);
		}
		catch (Exception error)
		{
			Wait(error);
		}
	}

	/// <summary>
	/// Runs when something changed or when a retry is due. For example, a Wait at time 10 sets the
	/// retry for 11, so Refresh(changed: false) at 10.5 returns and one at 11.2 retries. The
	/// pending flag is cleared first, and any Wait during this pass sets it again.
	/// </summary>
	internal static void Refresh(RefineryRuntime runtime, bool changed = true)
	{
		var retry = _retryPending && Time.unscaledTime >= _retryAt;
		if (!changed && !retry)
		{
			return;
		}
		_retryPending = false;
		try
		{
			if (_panel != null && _panel.Station == null)
			{
				Hide();
			}
			// A due retry re-shows regardless of which station changed; otherwise only the shown
			// station's own runtime triggers it.
			if (_panel?.Station != null && (retry || _panel.Station.Pointer == runtime.Station.Pointer))
			{
				Show(_panel);
			}
			foreach (var selection in Selections.Values.ToArray())
			{
				if (selection.Panel != null)
				{
					RefreshClipboard(selection.Panel, selection.Configs);
				}
			}
		}
		catch (Exception error)
		{
			Wait(error);
		}
		// A pass that queued no retry forgets the last failure, so that message will be logged
		// again if it returns.
		if (!_retryPending)
		{
			_failure = null;
		}
	}

	internal static void Hide()
	{
		_station?.Dispose();
		_station = null;
		_panel = null;
	}

	internal static void Clear()
	{
		Hide();
		foreach (var binding in ClipboardBindings.Values)
		{
			binding.Dispose();
		}
		ClipboardBindings.Clear();
		Selections.Clear();
		_retryPending = false;
		_failure = null;
	}
}

/// <summary>
/// Unbinds before the panel binds new configs and binds again afterwards with those configs.
/// </summary>
[HarmonyPatch(typeof(MixingStationConfigPanel), nameof(MixingStationConfigPanel.BindInternal))]
internal static class RefineryQualityClipboardPanel
{
	[HarmonyPrefix]
	internal static void Prefix(MixingStationConfigPanel __instance)
	{
		RefineryQualityUI.Unbind(__instance);
	}

	[HarmonyPostfix]
	internal static void Postfix(
		MixingStationConfigPanel __instance,
		Il2CppSystem.Collections.Generic.List<EntityConfiguration> configs)
	{
		RefineryQualityUI.Bind(__instance, configs);
	}
}

/// <summary>
/// Drops the binding of a mixing station config panel before it is destroyed.
/// </summary>
[HarmonyPatch(typeof(ManagementInterface), nameof(ManagementInterface.DestroyConfigPanel))]
internal static class RefineryQualityClipboardClose
{
	[HarmonyPrefix]
	internal static void Prefix(ManagementInterface __instance)
	{
		var panel = __instance.loadedPanel
			?.TryCast<MixingStationConfigPanel>();
		if (panel != null)
		{
			RefineryQualityUI.Unbind(panel);
		}
	}
}
