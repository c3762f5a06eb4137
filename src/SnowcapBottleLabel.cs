/*
 * Replaces the materials of every renderer under a root, inactive ones included, whose name
 * contains Label in any casing, with snow-tinted copies. Copies are cached by the source
 * material's instance id and kept across scenes, so each source is cloned only once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateVo
{
	// Snowcap ships in the Mary Jane bottle; its label parts are recolored snow white so the two bottles differ.
	internal static class SnowcapBottleLabel
	{
		internal static readonly Color Snow = new Color(0.9f, 0.95f, 1f, 1f);
		private static readonly Dictionary<int, Material> Materials = new Dictionary<int, Material>();

		internal static void Apply(Transform root)
		{
			foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
			{
				if (renderer.name.IndexOf("Label", StringComparison.OrdinalIgnoreCase) < 0) continue;
				var shared = renderer.sharedMaterials;
				for (int i = 0; i < shared.Length; i++)
				{
					if (shared[i] == null) continue;
					int key = shared[i].GetInstanceID();
					if (!Materials.TryGetValue(key, out var snow) || snow == null)
					{
						snow = new Material(shared[i]) { name = shared[i].name + "_Snowcap" };
						RefineryLiquidColors.Apply(snow, Snow);
						UnityEngine.Object.DontDestroyOnLoad(snow);
						Materials[key] = snow;
					}
					shared[i] = snow;
				}
				// The array is assigned back because the sharedMaterials getter returns a copy.
				renderer.sharedMaterials = shared;
			}
		}
	}
}
