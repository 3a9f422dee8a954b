// Stand-in for the game: car definitions (Model.Definition) and their components.
using System.Collections.Generic;

namespace Model.Definition
{
    public class CarDefinition
    {
        /// <summary>The model shared by similar cars, e.g. "GP38-2".</summary>
        public string ModelIdentifier = "";
        public List<Components.Component> Components = new List<Components.Component>();
    }

    public class CarDefinitionInfo
    {
        public CarDefinition Definition = new CarDefinition();
    }
}

namespace Model.Definition.Components
{
    public abstract class Component
    {
    }

    public enum DecalContent
    {
        Reportingmark,
        RoadNumber,
        Lettering
    }

    /// <summary>A decal on the car's body showing one part of its lettering.</summary>
    public class DecalComponent : Component
    {
        public DecalContent Content;
    }

    /// <summary>A part of the car's body painted in its colour scheme.</summary>
    public class ColorizerComponent : Component
    {
    }
}
