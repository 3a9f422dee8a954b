// Stand-in for the game's UI: UIPanel, a panel built into a container (a window's content or any
// RectTransform) by a closure given a UIPanelBuilder.
using System;
using System.Collections.Generic;
using UI.Common;
using UnityEngine;

namespace UI.Builder
{
    /// <summary>
    /// A built panel. <see cref="Create"/> runs the closure at once on the panel's root
    /// <see cref="Builder"/>, whose recorded controls a test reads (<see cref="Find(string)"/>,
    /// <see cref="UIPanelBuilder.Controls"/>). When the container lies in a <see cref="Window"/>, the
    /// window shows this panel (<see cref="Window.Panel"/>). The private Rebuild runs the closure again
    /// (the mod reaches it by reflection); <see cref="Dispose"/> clears the panel, after which its
    /// builders rebuild nothing.
    /// </summary>
    public class UIPanel : IDisposable
    {
        private readonly UIPanelBuilder _builder;
        private Window _window;

        private UIPanel(RectTransform container, UIBuilderAssets assets, Action<UIPanelBuilder> closure)
        {
            Container = container;
            _builder = new UIPanelBuilder(container, assets, this, closure);
        }

        public static UIPanel Create(RectTransform container, UIBuilderAssets assets, Action<UIPanelBuilder> closure)
        {
            var panel = new UIPanel(container, assets, closure);
            panel._window = container != null ? container.GetComponentInParent<Window>() : null;
            if (panel._window != null)
            {
                panel._window.Panel = panel;
            }
            panel._builder.Build();
            return panel;
        }

        public RectTransform Container { get; }

        /// <summary>The root builder: the one the closure was given.</summary>
        public UIPanelBuilder Builder => _builder;

        public bool IsDisposed { get; private set; }

        /// <summary>See <see cref="UIPanelBuilder.Find(string)"/>.</summary>
        public UIControl Find(string label) => _builder.Find(label);

        /// <summary>See <see cref="UIPanelBuilder.Find(string, UIControlKind)"/>.</summary>
        public UIControl Find(string label, UIControlKind kind) => _builder.Find(label, kind);

        /// <summary>See <see cref="UIPanelBuilder.FindAll(string)"/>.</summary>
        public List<UIControl> FindAll(string label) => _builder.FindAll(label);

        private void Rebuild()
        {
            _builder.Rebuild();
        }

        public void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            _builder.Detach();
            if (_window != null && _window.Panel == this)
            {
                _window.Panel = null;
            }
        }
    }
}
