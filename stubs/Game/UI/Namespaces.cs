// Stand-in for the game's UI: namespaces the mod's compiled files import (BasicWindow.cs) without
// using any of their types yet. A namespace exists only through a type, so each holds an internal
// marker; the types the mod uses from them come with the files that use them.
namespace UI.CarInspector
{
    internal static class NamespaceMarker
    {
    }
}

namespace UI.EngineControls
{
    internal static class NamespaceMarker
    {
    }
}

namespace UI.Console.Commands
{
    internal static class NamespaceMarker
    {
    }
}

namespace UI.Map
{
    internal static class NamespaceMarker
    {
    }
}

namespace UI.CarConfig
{
    internal static class NamespaceMarker
    {
    }
}
