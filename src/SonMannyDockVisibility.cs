/*
 * Hides every renderer under a root transform and later switches back on the ones that were
 * enabled at capture. Hide records each renderer with its enabled flag, and Dispose walks that
 * list from the end, restoring and removing entries. If Dispose throws, _root stays set and the
 * entries that failed stay listed, so calling it again retries them.
 */
#nullable enable

using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateVo
{
    internal sealed class SonMannyDockVisibility : IDisposable
    {
        private Transform? _root;
        private bool _captured;
        private readonly List<(Renderer renderer, bool enabled)> _renderers = new();
        internal void Hide(Transform root)
        {
            // _captured is never reset, so each instance hides at most once; a second Hide, even
            // for another root, is ignored.
            if (_captured) return;
            _captured = true; _root = root;
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
                if (renderer != null) _renderers.Add((renderer, renderer.enabled));
            // Only renderers are disabled; the GameObjects stay active.
            foreach (var (renderer, enabled) in _renderers) if (enabled && renderer != null) renderer.enabled = false;
        }
        public void Dispose()
        {
            Exception? failure = null;
            for (int i = _renderers.Count - 1; i >= 0; i--)
            {
                var (renderer, enabled) = _renderers[i];
                try
                {
                    // Renderers that moved out from under the root, or that were already switched
                    // back on, are left as they are.
                    if (enabled && renderer != null && _root != null && renderer.transform.IsChildOf(_root) && !renderer.enabled)
                        renderer.enabled = true;
                    _renderers.RemoveAt(i);
                }
                catch (Exception ex) { failure ??= ex; }
            }
            if (failure != null) throw new InvalidOperationException(BrateVo.ModText.T("Manny's placement visuals are still restoring."), failure);
            _root = null;
        }
    }
}
