// Stand-in for the game: its pick system's contract (global namespace). The game points at a
// pickable under the cursor, shows its tooltip, and sends Activate when the player clicks it and
// Deactivate when the button is let go; a test or the example sends them the same way.

/// <summary>Which clicks the pick system passes on to a pickable.</summary>
public enum PickableActivationFilter
{
    None,
    Default,
    All,
    Primary,
    Mouse,
    Directed,
    LocalOnly,
    PlayArea,
    AnyIndependent
}

/// <summary>A click on a pickable, with the modifier keys held at the time.</summary>
public struct PickableActivateEvent
{
    public bool IsShiftDown { get; set; }
    public bool IsControlDown { get; set; }
}

/// <summary>The title and text the game shows while the cursor rests on a pickable.</summary>
public class TooltipInfo
{
    public readonly string Title;
    public readonly string Text;

    public TooltipInfo(string title, string text)
    {
        Title = title;
        Text = text;
    }
}

/// <summary>Something in the world the player can point at and click.</summary>
public interface IPickable
{
    float MaxPickDistance { get; }
    int Priority { get; }
    TooltipInfo TooltipInfo { get; }
    PickableActivationFilter ActivationFilter { get; }
    void Activate(PickableActivateEvent evt);
    void Deactivate();
}
