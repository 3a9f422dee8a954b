// Stand-in for the Unity engine: keyboard and mouse-button input (Input, KeyCode) and the new input system's InputAction
// (namespace UnityEngine.InputSystem). Keys are pressed by the caller, not by a device.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
    }

    /// <summary>The game window: a fixed 1080 pixels high here.</summary>
    public static class Screen
    {
        public static int height => 1080;
    }

    /// <summary>
    /// Keys held as the caller sets them with <see cref="SetKey"/> (the stand-in's own setter).
    /// GetKeyDown is true during the one Engine.Step after the key was pressed.
    /// </summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _heldLastFrame = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _heldThisFrame = new HashSet<KeyCode>();

        /// <summary>Presses (true) or releases (false) a key; seen from the next Engine.Step on.</summary>
        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed) _held.Add(key);
            else _held.Remove(key);
        }

        public static bool GetKey(KeyCode key) => _heldThisFrame.Contains(key);

        public static bool GetKeyDown(KeyCode key) => _heldThisFrame.Contains(key) && !_heldLastFrame.Contains(key);

        private static readonly HashSet<int> _mouseHeld = new HashSet<int>();
        private static readonly HashSet<int> _mouseHeldLastFrame = new HashSet<int>();
        private static readonly HashSet<int> _mouseHeldThisFrame = new HashSet<int>();

        /// <summary>Presses (true) or releases (false) mouse button 0, 1, 2...; seen from the next Engine.Step on.</summary>
        public static void SetMouseButton(int button, bool pressed)
        {
            if (pressed) _mouseHeld.Add(button);
            else _mouseHeld.Remove(button);
        }

        /// <summary>True during the one Engine.Step after the button was released.</summary>
        public static bool GetMouseButtonUp(int button) => !_mouseHeldThisFrame.Contains(button) && _mouseHeldLastFrame.Contains(button);

        /// <summary>The pointer in screen pixels, from the bottom-left corner; set by the caller
        /// through <see cref="SetMousePosition"/> (the stand-in's own setter).</summary>
        public static Vector3 mousePosition { get; private set; }

        public static void SetMousePosition(Vector3 position) => mousePosition = position;

        internal static void BeginFrame()
        {
            _heldLastFrame.Clear();
            _heldLastFrame.UnionWith(_heldThisFrame);
            _heldThisFrame.Clear();
            _heldThisFrame.UnionWith(_held);
            _mouseHeldLastFrame.Clear();
            _mouseHeldLastFrame.UnionWith(_mouseHeldThisFrame);
            _mouseHeldThisFrame.Clear();
            _mouseHeldThisFrame.UnionWith(_mouseHeld);
        }

        internal static void Reset()
        {
            mousePosition = Vector3.zero;
            _held.Clear();
            _heldLastFrame.Clear();
            _heldThisFrame.Clear();
            _mouseHeld.Clear();
            _mouseHeldLastFrame.Clear();
            _mouseHeldThisFrame.Clear();
        }
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// An action bound to control paths such as "&lt;Keyboard&gt;/f11". While enabled, pressing one of
    /// its bindings through <see cref="InputSystem.Press"/> raises <see cref="performed"/> at once.
    /// </summary>
    public class InputAction : IDisposable
    {
        private readonly List<string> _bindings = new List<string>();

        public InputAction(string name = null, string binding = null)
        {
            this.name = name;
            if (!string.IsNullOrEmpty(binding)) _bindings.Add(binding);
        }

        public string name { get; }

        public bool enabled { get; private set; }

        public event Action<CallbackContext> performed;

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            InputSystem.Register(this);
        }

        public void Disable()
        {
            if (!enabled) return;
            enabled = false;
            InputSystem.Unregister(this);
        }

        /// <summary>Releases the action; a disposed action is no longer performed.</summary>
        public void Dispose() => Disable();

        internal bool IsBoundTo(string path) =>
            _bindings.Exists(b => string.Equals(b, path, StringComparison.OrdinalIgnoreCase));

        internal void Fire()
        {
            performed?.Invoke(new CallbackContext(this));
        }

        public struct CallbackContext
        {
            public CallbackContext(InputAction action) => this.action = action;

            public InputAction action { get; }
        }
    }

    /// <summary>The enabled actions; the caller presses a control path through <see cref="Press"/>
    /// (the stand-in's own way in).</summary>
    public static class InputSystem
    {
        private static readonly List<InputAction> _enabled = new List<InputAction>();

        /// <summary>Presses a control path such as "&lt;Keyboard&gt;/f11": every enabled action bound to it
        /// is performed at once. Returns how many actions were performed.</summary>
        public static int Press(string path)
        {
            int count = 0;
            foreach (InputAction action in _enabled.ToArray())
            {
                if (!action.enabled || !action.IsBoundTo(path)) continue;
                action.Fire();
                count++;
            }
            return count;
        }

        internal static void Register(InputAction action) => _enabled.Add(action);

        internal static void Unregister(InputAction action) => _enabled.Remove(action);

        internal static void Reset() => _enabled.Clear();
    }
}
