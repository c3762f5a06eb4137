/*
 * Lights a small cool-white point light just above a bay while a given item sits inside that bay's
 * box. The box is tested in the local space of a chosen transform.
 */
using System;
using BrateVo;
using UnityEngine;

namespace BrateVo;

internal sealed class StationBayLight : IDisposable
{
    readonly Transform _space;
    readonly Vector3 _center, _halfSize;
    readonly Light _light;

    internal StationBayLight(Transform space, Vector3 center, Vector3 halfSize)
    {
        _space = space; _center = center; _halfSize = halfSize;
        var host = new GameObject("Occupied_Bay_Light");
        host.transform.SetParent(space, false);
        // Placed slightly above and toward the back of the box centre.
        host.transform.localPosition = center + new Vector3(0, .08f, -.03f);
        _light = host.AddComponent<Light>();
        _light.type = LightType.Point;
        _light.shadows = LightShadows.None;
        _light.range = .32f;
        _light.intensity = .65f;
        _light.color = new Color(.86f, .94f, 1);
        _light.enabled = false;
    }

    internal void Show(Transform item, bool visible)
    {
        // Uses the transform's scaled local space. For example, with a half size of .1 per axis,
        // an offset of (.05, .12, 0) fails on y and the light stays off.
        var local = _space.InverseTransformPoint(item.position) - _center;
        var inside = visible && item.gameObject.activeInHierarchy && Math.Abs(local.x) <= _halfSize.x && Math.Abs(local.y) <= _halfSize.y && Math.Abs(local.z) <= _halfSize.z;
        // Only writes when the state changes.
        if (_light.enabled != inside) _light.enabled = inside;
    }

    public void Dispose()
    {
        if (_light != null) { _light.enabled = false; UnityEngine.Object.Destroy(_light.gameObject); }
    }
}
