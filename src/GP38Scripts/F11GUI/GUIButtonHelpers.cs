/*
 * Unity immediate-mode GUI helpers that draw one button per call and keep the button's state in a
 * KeyValueObject under a key, so callers need no state of their own. Boolean keys are toggled or
 * held, and integer keys are cycled through a fixed number of states. One shared integer
 * "headlight" key packs front and rear lamp states that ChangeHeadlightState steps independently.
 * Most helpers tint GUI.backgroundColor from the stored value, draw, write a new value only on
 * click (the momentary button writes on every call), then restore the global colour.
 */
using KeyValue.Runtime;
using UnityEngine;

#nullable enable

namespace GP38Scripts.F11GUI;

public static class GUIButtonHelpers {
    /// <summary>
    /// Shared amber tints with the same hue; the dim one is at half alpha and marks the middle of a
    /// three-step state, the bright one the full state.
    /// </summary>
    private static readonly Color dimAmberColor = new Color(1f, 0.75f, 0f, 0.5f);
    private static readonly Color brightAmberColor = new Color(1f, 0.75f, 0f, 1f);

    /// <summary>
    /// Toggles a boolean key on click. The button takes activeColor only while the key is true, and
    /// otherwise keeps the background colour already in effect.
    /// </summary>
    public static void RenderColoredButton(
        KeyValueObject keyValueObject,
        string label,
        string keyValue,
        bool isEnabled,
        Color activeColor,
        float width = 150f,
        float height = 20f) {

        // GUI.enabled is global, so this greys out and blocks only the button drawn below; it is
        // set back to true at the end, not to its earlier value.
        GUI.enabled = isEnabled;
        bool currentState = keyValueObject.GetBool(keyValue);
        Color originalColor = GUI.backgroundColor;
        GUI.backgroundColor = currentState ? activeColor : originalColor;

        // GUILayout.Button returns true once per completed click, so the key is flipped and
        // written once rather than on every GUI pass.
        if (GUILayout.Button(label, GUILayout.Width(width), GUILayout.Height(height))) {
            currentState = !currentState;
            keyValueObject.SetBool(keyValue, currentState);
        }

        // Without this restore the tint would carry over to every control drawn after this button.
        GUI.backgroundColor = originalColor;
        GUI.enabled = true;
    }

    /// <summary>
    /// Same toggle, but the false state gets its own inactiveColor instead of the inherited
    /// background, and the size is fixed at 150 by 20.
    /// </summary>
    public static void RenderInvertedColoredButton(
        KeyValueObject keyValueObject,
        string label,
        string keyValue,
        bool isEnabled,
        Color inactiveColor,
        Color activeColor) {

        GUI.enabled = isEnabled;
        bool currentState = keyValueObject.GetBool(keyValue);
        Color originalColor = GUI.backgroundColor;
        GUI.backgroundColor = currentState ? activeColor : inactiveColor;

        if (GUILayout.Button(label, GUILayout.Width(150f), GUILayout.Height(20f))) {
            currentState = !currentState;
            keyValueObject.SetBool(keyValue, currentState);
        }

        GUI.backgroundColor = originalColor;
        GUI.enabled = true;
    }

    public static void RenderTwoColorButton(
        KeyValueObject keyValueObject,
        string label,
        string keyValue,
        bool isEnabled,
        Color colorWhenFalse,
        Color colorWhenTrue) {

        GUI.enabled = isEnabled;
        bool currentState = keyValueObject.GetBool(keyValue);
        Color originalColor = GUI.backgroundColor;

        // Set button color based on state
        GUI.backgroundColor = currentState ? colorWhenTrue : colorWhenFalse;

        // Button toggles its state
        if (GUILayout.Button(label, GUILayout.Width(150f), GUILayout.Height(20f))) {
            currentState = !currentState;
            keyValueObject.SetBool(keyValue, currentState);
        }

        GUI.backgroundColor = originalColor;
        GUI.enabled = true;
    }

    /// <summary>
    /// Keeps a boolean key true only while the button is held. RepeatButton reports true while
    /// pressed and every other call writes false, so the key is written on each call and drops to
    /// false as soon as it is released.
    /// </summary>
    public static void RenderMomentaryButton(
        KeyValueObject keyValueObject,
        string label,
        string keyValue,
        bool isEnabled,
        Color activeColor) {

        GUI.enabled = isEnabled;
        Color originalColor = GUI.backgroundColor;
        GUI.backgroundColor = keyValueObject.GetBool(keyValue) ? activeColor : originalColor;

        if (GUILayout.RepeatButton(label, GUILayout.Width(150f), GUILayout.Height(20f))) {
            keyValueObject.SetBool(keyValue, true);
        } else {
            keyValueObject.SetBool(keyValue, false);
        }

        GUI.backgroundColor = originalColor;
        GUI.enabled = true;
    }

    /// <summary>
    /// Cycles an integer key through four states: 0 Off in the current background, 1 White, 2
    /// Green, 3 Red. Any other stored value shows ERROR in grey.
    /// </summary>
    public static void RenderMarkerLightButton(
        KeyValueObject keyValueObject,
        string label,
        string keyValue,
        bool isEnabled) {

        GUI.enabled = isEnabled;
        int currentState = keyValueObject.GetInt(keyValue);
        string stateText;
        Color buttonColor;

        switch (currentState) {
            case 0:
                stateText = "Off";
                buttonColor = GUI.backgroundColor;
                break;
            case 1:
                stateText = "White";
                buttonColor = Color.white;
                break;
            case 2:
                stateText = "Green";
                buttonColor = Color.green;
                break;
            case 3:
                stateText = "Red";
                buttonColor = Color.red;
                break;
            default:
                buttonColor = Color.gray;
                stateText = "ERROR";
                break;
        }

        Color originalColor = GUI.backgroundColor;
        GUI.backgroundColor = buttonColor;

        if (GUILayout.Button($"{label}: {stateText}", GUILayout.Width(110f), GUILayout.Height(20f))) {
            // Red wraps back to Off, since (3 + 1) % 4 = 0, and an out-of-range 7 also restarts at
            // 0.
            int newState = (currentState + 1) % 4;
            keyValueObject.SetInt(keyValue, newState);
        }

        GUI.backgroundColor = originalColor;
        GUI.enabled = true;
    }

    /// <summary>
    /// Front and rear buttons share the single "headlight" key. The front lamp is the low step (0,
    /// 1 or 2 added) and the rear lamp the multiple of 4 (0, 4 or 8), so 6 reads front On, rear
    /// Dim. Values outside those nine combinations show Unknown. This helper returns without
    /// drawing on a null object and leaves GUI.enabled untouched.
    /// </summary>
    public static void RenderHeadlightButton(
        KeyValueObject keyValueObject,
        string label,
        bool isForward) {

        if (keyValueObject == null) return;

        int currentState = keyValueObject.GetInt("headlight");
        string stateText;
        Color buttonColor;

        if (isForward) {
            switch (currentState) {
                case 0:
                case 4:
                case 8:
                    stateText = "Off";
                    buttonColor = GUI.backgroundColor;
                    break;
                case 1:
                case 5:
                case 9:
                    stateText = "Dim";
                    buttonColor = dimAmberColor;
                    break;
                case 2:
                case 6:
                case 10:
                    stateText = "On";
                    buttonColor = brightAmberColor;
                    break;
                default:
                    stateText = "Unknown";
                    buttonColor = GUI.backgroundColor;
                    break;
            }
        } else {
            switch (currentState) {
                case 0:
                case 1:
                case 2:
                    stateText = "Off";
                    buttonColor = GUI.backgroundColor;
                    break;
                case 4:
                case 5:
                case 6:
                    stateText = "Dim";
                    buttonColor = dimAmberColor;
                    break;
                case 8:
                case 9:
                case 10:
                    stateText = "On";
                    buttonColor = brightAmberColor;
                    break;
                default:
                    stateText = "Unknown";
                    buttonColor = GUI.backgroundColor;
                    break;
            }
        }

        Color originalColor = GUI.backgroundColor;
        GUI.backgroundColor = buttonColor;

        if (GUILayout.Button($"{label}: {stateText}", GUILayout.Width(150f), GUILayout.Height(20f))) {
            ChangeHeadlightState(keyValueObject, isForward);
        }

        GUI.backgroundColor = originalColor;
    }

    /// <summary>
    /// Advances one lamp through Off, Dim, On and back without touching the other. Forward adds 1
    /// within a group and drops back by 2 from On, so 5 becomes 6 and 6 becomes 4. Rear adds 4 and
    /// wraps the 8s to the 0s, so 5 becomes 9 and 9 becomes 1. An unrecognised value resets both
    /// lamps to 0.
    /// </summary>
    private static void ChangeHeadlightState(KeyValueObject keyValueObject, bool isForward) {
        int currentState = keyValueObject.GetInt("headlight");

        int newState = isForward
            ? currentState switch {
                0 => 1,
                4 => 5,
                8 => 9,

                1 => 2,
                5 => 6,
                9 => 10,

                2 => 0,
                6 => 4,
                10 => 8,

                _ => 0,
            }
            : currentState switch {
                0 => 4,
                1 => 5,
                2 => 6,

                4 => 8,
                5 => 9,
                6 => 10,

                8 => 0,
                9 => 1,
                10 => 2,

                _ => 0,
            };

        keyValueObject.SetInt("headlight", newState);
    }

    /// <summary>
    /// Cycles an integer key through as many states as stateNames holds and labels the button with
    /// the matching name. stateNames must be non-empty, because its length is the modulus used on
    /// click.
    /// </summary>
    public static void RenderIntegerControlButton(
        KeyValueObject keyValueObject,
        string label,
        string keyValue,
        string[] stateNames,
        bool isEnabled,
        float width = 110f,
        float height = 20f) {

        GUI.enabled = isEnabled;
        int currentState = keyValueObject.GetInt(keyValue);
        // Out-of-range values, negatives included, show Unknown instead of indexing past the
        // array.
        string currentStateName = currentState >= 0 && currentState < stateNames.Length
            ? stateNames[currentState]
            : "Unknown";

        if (GUILayout.Button($"{label}: {currentStateName}", GUILayout.Width(width), GUILayout.Height(height))) {
            // With four names, state 3 becomes (3 + 1) % 4 = 0.
            int newState = (currentState + 1) % stateNames.Length;
            keyValueObject.SetInt(keyValue, newState);
        }

        GUI.enabled = true;
    }

    /// <summary>
    /// Three-state cycle: 0 Off in the current background, 1 Dim in dim amber, 2 Bright in bright
    /// amber. Other values show Unknown, and Bright wraps to Off because (2 + 1) % 3 = 0.
    /// </summary>
    public static void Render3ColorButton(
        KeyValueObject keyValueObject,
        string label,
        string keyValue,
        bool isEnabled,
        float width = 110f,
        float height = 20f) {

        GUI.enabled = isEnabled;
        int currentState = keyValueObject.GetInt(keyValue);
        string stateText;
        Color buttonColor;

        switch (currentState) {
            case 0:
                stateText = "Off";
                buttonColor = GUI.backgroundColor;
                break;
            case 1:
                stateText = "Dim";
                buttonColor = dimAmberColor;
                break;
            case 2:
                stateText = "Bright";
                buttonColor = brightAmberColor;
                break;
            default:
                stateText = "Unknown";
                buttonColor = GUI.backgroundColor;
                break;
        }

        Color originalColor = GUI.backgroundColor;
        GUI.backgroundColor = buttonColor;

        if (GUILayout.Button($"{label}: {stateText}", GUILayout.Width(width), GUILayout.Height(height))) {
            int newState = (currentState + 1) % 3;
            keyValueObject.SetInt(keyValue, newState);
        }

        GUI.backgroundColor = originalColor;
        GUI.enabled = true;
    }

    /// <summary>
    /// Draws three exclusive choices for a mode stored as an integer (0 None, 1 Hard, 2 Soft),
    /// reading the key through IntValueOrDefault with 0 as the fallback.
    /// </summary>
    public static void DrawLightShadowControl(KeyValueObject keyValueObject, string key = "lightShadowMode") {
        GUILayout.BeginHorizontal();

        var current = keyValueObject[key].IntValueOrDefault(0);
        var labels = new[] { "None", "Hard", "Soft" };
        var buttonStyle = GUI.skin.button;

        // Using labels.Length as the column count puts all three choices in one row.
        var newSelection = GUILayout.SelectionGrid(current, labels, labels.Length, buttonStyle);

        // Writing only on change keeps the key from being reassigned on every GUI pass.
        if (newSelection != current) {
            keyValueObject[key] = newSelection;
        }

        GUILayout.EndHorizontal();
    }
}
