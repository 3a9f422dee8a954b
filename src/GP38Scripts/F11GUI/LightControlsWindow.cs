/*
 * Draws a draggable window of lighting controls for the locomotive selected in F11MenuManager,
 * built from GUIButtonHelpers calls that read and write the manager's KeyValueObject. OnGUI
 * registers the window only while the manager shows it and has a KeyValueObject, so every section
 * below uses that object without a null check. Each pass draws a name header, front and rear
 * headlight buttons and the MU headlight selector. Aux, class-light and gyralight sections are
 * added only when particular keys in the same object select them. The close and advanced-options
 * buttons hand control back to the manager.
 */
using System;
using UnityEngine;

#nullable enable

namespace GP38Scripts.F11GUI;

public class LightControlsWindow {
    private F11MenuManager manager;
    /// <summary>
    /// Zero width and height let GUILayout.Window size the window to its contents, so only the 10,
    /// 30 position is fixed. Storing the returned rect keeps the position after a drag.
    /// </summary>
    private Rect windowRect = new Rect(10f, 30f, 0, 0);

    /// <summary>
    /// Button tint for this window's toggles. The title amber is 255/191/0 as bytes and converts to
    /// about (1, 0.75, 0), the same hue as the helpers' dim and bright amber.
    /// </summary>
    private readonly Color amberColor = new Color(1.000f, 0.65f, 0.000f);
    private readonly Color amberTitleColor = new Color32(255, 191, 0, 255);

    public LightControlsWindow(F11MenuManager menuManager) {
        manager = menuManager;
    }

    public void OnGUI() {
        // Returning before GUILayout.Window means nothing is drawn while hidden. The section
        // methods rely on this check for KeyValueObject being non-null.
        if (!manager.ShowLightControls || manager.KeyValueObject == null) return;
        
        // Window id 1 must not be shared with another window drawn in the same GUI pass, or Unity
        // treats the two as one window.
        windowRect = GUILayout.Window(1, windowRect, DoLightControlsWindow, "Light Controls");
    }
    
    
    /// <summary>
    /// Moves the window back to its starting spot and lets it size to content again, undoing any
    /// drag.
    /// </summary>
    public void ResetWindowRect() {
        windowRect = new Rect(10f, 30f, 0, 0);
    }

    /// <summary>
    /// Sections are stacked in a fixed order. The gating keys are read fresh on every pass, so a
    /// change made elsewhere shows or hides a section on the next repaint.
    /// </summary>
    private void DoLightControlsWindow(int windowID) {
        GUILayout.BeginVertical();

        RenderLocomotiveNameHeader();

        RenderHeadlightControls();

        if (manager.HasCustomizableGP38Base) {
            RenderGP38AuxLighting();
        }

        // The class-light section appears only when this key holds 3.
        if (manager.KeyValueObject.GetInt("classlightkv") == 3) {
            RenderMarkerLightControls();
        }

        // The gyralight section is shown only for 1, 3 or 5.
        if (manager.KeyValueObject.GetInt("fendopts") is 1 or 3 or 5) {
            RenderGyralightControls();
        }

        RenderMUHLCSRow();

        RenderWindowButtons();

        GUILayout.EndVertical();
        // Called last and without a rectangle, this makes the whole window draggable while the
        // buttons above still get their clicks.
        GUI.DragWindow();
    }
    
    
    
    /// <summary>
    /// Sets global GUI.color to the title amber for the name label, then resets it to white so the
    /// sections below are not tinted.
    /// </summary>
    private void RenderLocomotiveNameHeader() {
        GUI.color = amberTitleColor;
        if (manager.SelectedLocomotive != null) {
            GUILayout.BeginVertical("box", GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
            // A null DisplayName falls back to an empty label.
            GUILayout.Label(
                manager.SelectedLocomotive.DisplayName ?? "",
                new GUIStyle(GUI.skin.label) {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                }
            );
            GUILayout.EndVertical();
        } else {
            GUILayout.Label(
                "You should not see this. There is something very wrong here....",
                new GUIStyle(GUI.skin.label) {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                }
            );
        }

        GUI.color = Color.white;
    }
    
    
    /// <summary>
    /// Both buttons edit the one "headlight" key, so a click on either leaves the other lamp's
    /// state intact. FlexibleSpace pushes the two buttons to opposite edges.
    /// </summary>
    private void RenderHeadlightControls() {
        GUILayout.BeginVertical("box", GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));

        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUILayout.Label(
            "Headlight Control",
            new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold }
        );
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        GUILayout.Space(10f);

        GUILayout.BeginHorizontal();
        GUIButtonHelpers.RenderHeadlightButton(manager.KeyValueObject, "Front", true);
        GUILayout.FlexibleSpace();
        GUIButtonHelpers.RenderHeadlightButton(manager.KeyValueObject, "Rear", false);
        GUILayout.EndHorizontal();

        GUILayout.EndVertical();
    }
    /// <summary>
    /// Four rows of three 150-wide controls. Each row helper draws inside the horizontal group that
    /// the loop opens and closes.
    /// </summary>
    private void RenderGP38AuxLighting() {
        GUILayout.BeginVertical("box", GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
        GUILayout.Label("Aux Lighting", new GUIStyle(GUI.skin.label)
            { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold });
        GUILayout.Space(10f);

        // Row layout for additional lights
        var rows = 4; // Number of rows for additional lights
        for (var row = 0; row < rows; row++) {
            GUILayout.BeginHorizontal();
            switch (row) {
                case 0:
                    RenderDitchAndStrobeRow();
                    break;
                case 1:
                    RenderDitchFlashAndEngineRoomRow();
                    break;
                case 2:
                    RenderNumberBoardsAndPlatformRow();
                    break;
                case 3:
                    RenderStepGroundCabRow();
                    break;
            }

            GUILayout.EndHorizontal();
        }

        GUILayout.EndVertical();
    }

    /// <summary>
    /// Ditch and strobe buttons appear only when their feature keys are true. Otherwise an empty
    /// 150 by 20 box fills the same space so the columns line up with the rows below. The enabled
    /// argument repeats the show condition, so a button that is shown is enabled.
    /// </summary>
    private void RenderDitchAndStrobeRow() {
        if (manager.KeyValueObject.GetBool("ditch_lightf")) {
            GUIButtonHelpers.RenderColoredButton(
                manager.KeyValueObject,
                "Front Ditch",
                "DitchLightsFActive",
                manager.KeyValueObject.GetBool("ditch_lightf"),
                amberColor
            );
        } else {
            GUILayout.Box("", GUILayout.Width(150), GUILayout.Height(20));
        }
        GUILayout.FlexibleSpace();
        if (manager.KeyValueObject.GetBool("ditch_lightr")) {
            GUIButtonHelpers.RenderColoredButton(
                manager.KeyValueObject,
                "Rear Ditch",
                "DitchLightsRActive",
                manager.KeyValueObject.GetBool("ditch_lightr"),
                amberColor
            );
        } else {
            GUILayout.Box("", GUILayout.Width(150), GUILayout.Height(20));
        }
        GUILayout.FlexibleSpace();
        // Strobes show when any one of the three strobe keys is true.
        if ((manager.KeyValueObject.GetBool("strobecenter")
             || manager.KeyValueObject.GetBool("strobec"))
            || manager.KeyValueObject.GetBool("strobee")) {
            var isEnabled = (manager.KeyValueObject.GetBool("strobecenter")
                             || manager.KeyValueObject.GetBool("strobec"))
                            || manager.KeyValueObject.GetBool("strobee");
            GUIButtonHelpers.RenderColoredButton(
                manager.KeyValueObject,
                "Strobes",
                "strobelight",
                isEnabled,
                amberColor
            );
        } else {
            GUILayout.Box("", GUILayout.Width(150), GUILayout.Height(20));
        }
    }

    /// <summary>
    /// When the flashing-ditch key is true, a latching toggle and a momentary button are drawn; the
    /// momentary one writes its key on every pass and holds true only while pressed. Without it,
    /// two blank boxes keep Engine Room in the third column.
    /// </summary>
    private void RenderDitchFlashAndEngineRoomRow() {
        if (manager.KeyValueObject.GetBool("flashingditch")) {
            var isFlashingDitchEnabled = manager.KeyValueObject.GetBool("flashingditch");
            GUIButtonHelpers.RenderColoredButton(
                manager.KeyValueObject,
                "DL Flash /W Horn",
                "DitchLightHornToggle",
                isFlashingDitchEnabled,
                amberColor
            );
            GUILayout.FlexibleSpace();
            GUIButtonHelpers.RenderMomentaryButton(
                manager.KeyValueObject,
                "DL Flash Toggle",
                "DitchLightFlashButton",
                isFlashingDitchEnabled,
                amberColor
            );
        } else {
            GUILayout.Box("", GUILayout.Width(150), GUILayout.Height(20));
            GUILayout.FlexibleSpace();
            GUILayout.Box("", GUILayout.Width(150), GUILayout.Height(20));
        }
        GUILayout.FlexibleSpace();
        GUIButtonHelpers.RenderColoredButton(
            manager.KeyValueObject,
            "Engine Room",
            "engrmltkv",
            true,
            amberColor
        );
    }

    /// <summary>
    /// These three toggles are always drawn and never disabled.
    /// </summary>
    private void RenderNumberBoardsAndPlatformRow() {
        GUIButtonHelpers.RenderColoredButton(
            manager.KeyValueObject,
            "NumBoards Front",
            "nbdlfkv",
            true,
            amberColor
        );
        GUILayout.FlexibleSpace();
        GUIButtonHelpers.RenderColoredButton(
            manager.KeyValueObject,
            "NumBoards Rear",
            "nbdlrkv",
            true,
            amberColor
        );
        GUILayout.FlexibleSpace();
        GUIButtonHelpers.RenderColoredButton(
            manager.KeyValueObject,
            "Platform",
            "platformlightskv",
            true,
            amberColor
        );
    }

    /// <summary>
    /// These three toggles are always drawn and never disabled.
    /// </summary>
    private void RenderStepGroundCabRow() {
        GUIButtonHelpers.RenderColoredButton(
            manager.KeyValueObject,
            "Step",
            "steplightskv",
            true,
            amberColor
        );
        GUILayout.FlexibleSpace();
        GUIButtonHelpers.RenderColoredButton(
            manager.KeyValueObject,
            "Ground/Gauge",
            "csgl",
            true,
            amberColor
        );
        GUILayout.FlexibleSpace();
        GUIButtonHelpers.RenderColoredButton(
            manager.KeyValueObject,
            "Cab",
            "cablighteng",
            true,
            amberColor
        );
    }
    
    
    /// <summary>
    /// Two power toggles sit above four marker buttons, each cycling Off, White, Green, Red. Marker
    /// buttons are 110 wide, which fits all four in one row.
    /// </summary>
    private void RenderMarkerLightControls() {
        GUILayout.BeginVertical("box", GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUILayout.Label("Class Light Control", new GUIStyle(GUI.skin.label)
            { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold });
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.Space(10f);

        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUIButtonHelpers.RenderColoredButton(
            manager.KeyValueObject,
            "F Class Pwr",
            "classlightf",
            true,
            amberColor
        );
        GUILayout.FlexibleSpace();
        GUIButtonHelpers.RenderColoredButton(
            manager.KeyValueObject,
            "R Class Pwr",
            "classlightr",
            true,
            amberColor
        );
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        GUILayout.Space(10f);

        GUILayout.BeginHorizontal();
        GUIButtonHelpers.RenderMarkerLightButton(
            manager.KeyValueObject,
            "FL",
            "ClassLight_CLFR",
            true
        );
        GUILayout.FlexibleSpace();
        GUIButtonHelpers.RenderMarkerLightButton(
            manager.KeyValueObject,
            "FR",
            "ClassLight_CLFL",
            true
        );
        GUILayout.FlexibleSpace();
        GUIButtonHelpers.RenderMarkerLightButton(
            manager.KeyValueObject,
            "RL",
            "ClassLight_CLRR",
            true
        );
        GUILayout.FlexibleSpace();
        GUIButtonHelpers.RenderMarkerLightButton(
            manager.KeyValueObject,
            "RR",
            "ClassLight_CLRL",
            true
        );
        GUILayout.EndHorizontal();

        GUILayout.EndVertical();
    }

    private void RenderGyralightControls() {
        GUILayout.BeginVertical("box", GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));

        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUILayout.Label(
            "Gyralight Control",
            new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold }
        );
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        GUILayout.Space(10f);

        GUILayout.BeginHorizontal();
        // Both buttons are widened to 210 so the pair fills the row. Lights cycles Off, Dim,
        // Bright, and Run is a plain boolean toggle.
        GUIButtonHelpers.Render3ColorButton(manager.KeyValueObject, "Lights", "GyraState", true, 210f, 20f);
        GUILayout.FlexibleSpace();
        GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "Run", "GyraM", true, amberColor, 210f, 20f);
        GUILayout.EndHorizontal();

        GUILayout.EndVertical();
    }

    private void RenderMUHLCSRow() {
        GUILayout.BeginVertical("box", GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUILayout.Label("MU Headlight Control", new GUIStyle(GUI.skin.label)
            { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold });
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        GUILayout.Space(10f);

        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        // Four names give MUHLCS the values 0 to 3, so a click on Trailing wraps back to
        // Single/Int.
        string[] muHeadlightStateNames = { "Single/Int", "LH Leading", "SH Leading", "Trailing" };
        GUIButtonHelpers.RenderIntegerControlButton(
            manager.KeyValueObject,
            "MU Headlight",
            "MUHLCS",
            muHeadlightStateNames,
            true,
            300f,
            20f
        );
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
    }

    private void RenderWindowButtons() {
        GUILayout.FlexibleSpace();
        GUILayout.Space(10f);

        // Colours are forced to white because the header and the helpers change global GUI colour
        // state earlier in the pass.
        GUI.backgroundColor = Color.white;
        GUI.contentColor = Color.white;
        GUI.color = Color.white;

        if (GUILayout.Button("Advanced Light Options", GUILayout.ExpandWidth(true))) {
            manager.ToggleAdvancedLightControls();
        }

        if (GUILayout.Button("Close Window", GUILayout.ExpandWidth(true))) {
            // Passes -1 as the toolbar selection; what this hides is decided by the manager.
            manager.SetToolbarSelection(-1);
        }
    }
}
