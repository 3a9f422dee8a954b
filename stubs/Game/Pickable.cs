// Stand-in for the game: what the player can click in the world (IPickable). The game's picker calls
// Activate with the modifier keys held on a click and Deactivate on release; a test or the example
// calls them the same way.
public interface IPickable
{
    float MaxPickDistance { get; }
    int Priority { get; }
    TooltipInfo TooltipInfo { get; }
    PickableActivationFilter ActivationFilter { get; }
    void Activate(PickableActivateEvent evt);
    void Deactivate();
}

/// <summary>Which clicks may activate a pickable.</summary>
public enum PickableActivationFilter
{
    None,
    Default,
    All,
    AnyIndependent,
    Primary,
    PlayArea,
    LeftClick,
    Mouse,
    Directed,
    LocalOnly
}

/// <summary>A click on a pickable, with the modifier keys held.</summary>
public struct PickableActivateEvent
{
    public bool IsShiftDown;
    public bool IsControlDown;
}

/// <summary>The title and text shown while the pointer rests on a pickable.</summary>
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
