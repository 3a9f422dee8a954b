// Stand-in for the game's UI: UIBuilderAssets, the prefabs and styles a panel is built from.
namespace UI.Builder
{
    /// <summary>
    /// The set of assets panels are built from. The stand-in draws nothing, so it holds nothing; it is
    /// passed along from UIHelper to every panel and read back from a builder's private _assets field.
    /// </summary>
    public class UIBuilderAssets
    {
    }
}
