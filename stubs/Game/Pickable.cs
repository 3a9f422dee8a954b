// Stand-in for the game: cab parts the player points at and clicks (IPickable). The game's picker
// shows a pickable's tooltip while it is pointed at, calls Activate on a click and Deactivate on the
// release; tests and the example call them as the picker would.
/// <summary>A part of the cab the player can click.</summary>
public interface IPickable
{
    float MaxPickDistance { get; }
    int Priority { get; }
    TooltipInfo TooltipInfo { get; }
    PickableActivationFilter ActivationFilter { get; }
    void Activate(PickableActivateEvent evt);
    void Deactivate();
}

/// <summary>Which clicks the picker hands to a pickable.</summary>
public enum PickableActivationFilter
{
    All,
    Primary,
    Directed
}

/// <summary>A click, with the modifier keys held during it.</summary>
public struct PickableActivateEvent
{
    public bool IsShiftDown;
    public bool IsControlDown;
}

/// <summary>The title and text shown while the player points at a pickable.</summary>
public readonly struct TooltipInfo
{
    public readonly string Title;
    public readonly string Text;

    public TooltipInfo(string title, string text)
    {
        Title = title;
        Text = text;
    }
}
