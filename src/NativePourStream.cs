/*
 * Takes over a pourable module's pour particles while liquid is poured: the constructor snapshots
 * each emitter's position, start color and renderer state, then clears and refreshes them. Refresh
 * moves the emitters to the pour point and tints them with the liquid color, and Dispose clears
 * them and puts back every snapshot value and the module's original particle color.
 */
using Il2CppScheduleOne.StationFramework;
using UnityEngine;

namespace BrateVo;

internal sealed class NativePourStream : IDisposable
{
    readonly PourableModule _source;
    readonly Color _color;
    readonly Emitter[] _emitters;
    bool _disposed;
    Color _tint;
    bool _tinted;
    internal NativePourStream(PourableModule source)
    {
        _source = source;
        _color = source.PourParticlesColor;
        // Null emitters are dropped; each entry keeps the local position, start color, renderer
        // and its enabled flag so Dispose can restore them.
        _emitters = [.. source.PourParticles.ToArray().Where(p => p != null)
            .Select(p => { var r = p.GetComponent<ParticleSystemRenderer>(); return new Emitter(p, p.transform.localPosition, p.main.startColor, r, r != null && r.enabled); })];
        // If the first Clear or Refresh throws, Dispose restores what was changed before the
        // exception is rethrown.
        try { Clear(); Refresh(); } catch { Dispose(); throw; }
    }
    internal void Refresh()
    {
        if (_disposed || _source == null || _source.PourPoint == null) return;
        var liquid = _source.LiquidColor; liquid.a = 1f;
        // Alpha is forced to 1, so only RGB is compared; start colors are reset on the first call
        // or when the liquid color changes.
        var colorChanged = !_tinted || _tint.r != liquid.r || _tint.g != liquid.g || _tint.b != liquid.b;
        _source.PourParticlesColor = liquid;
        foreach (var (p, _, _, renderer, _) in _emitters)
        {
            if (p == null) continue;
            // World position is set on every call, so the emitters follow the pour point.
            p.transform.position = _source.PourPoint.position;
            if (colorChanged) p.main.startColor = new ParticleSystem.MinMaxGradient(liquid);
            if (renderer != null) renderer.enabled = true;
        }
        _tint = liquid; _tinted = true;
    }
    internal void Clear()
    {
        if (_disposed) return;
        foreach (var (p, _, _, _, _) in _emitters)
            if (p != null) p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }
    public void Dispose()
    {
        if (_disposed) return;
        // Clear runs before the flag is set because Clear does nothing once disposed.
        Clear(); _disposed = true;
        if (_source != null) _source.PourParticlesColor = _color;
        foreach (var (p, position, color, renderer, visible) in _emitters)
        {
            if (p == null) continue;
            p.transform.localPosition = position; p.main.startColor = color;
            if (renderer != null) renderer.enabled = visible;
        }
    }
    sealed record Emitter(ParticleSystem Particle, Vector3 Position, ParticleSystem.MinMaxGradient Color,
        ParticleSystemRenderer? Renderer, bool Visible);
}
