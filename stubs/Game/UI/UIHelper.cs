// Stand-in for the game's UI: UIHelper, the game's maker of windows and of the panels built into them.
using System;
using UI.Builder;
using UI.Common;
using UnityEngine;

namespace UI
{
    /// <summary>
    /// Makes windows (each a <see cref="Window"/> on a new GameObject, closed at first) and builds
    /// panels into them. The panel a window shows is <see cref="Window.Panel"/>.
    /// </summary>
    public class UIHelper
    {
        private readonly UIBuilderAssets _assets = new UIBuilderAssets();

        public static UIHelper Shared { get; } = new UIHelper();

        /// <summary>Whether windows can be made now; the stand-in's UI is always up.</summary>
        public static bool CanCreateWindow => true;

        public Window CreateWindow(int width, int height, Window.Position position)
        {
            var window = new GameObject("Window").AddComponent<Window>();
            return window;
        }

        /// <summary>Builds a panel into <paramref name="window"/> through <paramref name="closure"/>; the
        /// window shows it until it is disposed.</summary>
        public UIPanel PopulateWindow(Window window, Action<UIPanelBuilder> closure)
        {
            return UIPanel.Create(window.Content, _assets, closure);
        }
    }
}
