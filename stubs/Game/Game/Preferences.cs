// Stand-in for the game: the player's preferences (Game.Preferences).
namespace Game
{
    public static class Preferences
    {
        public enum ParticleLevel
        {
            None,
            Low,
            High
        }

        /// <summary>How many particles the player allows; None turns particle effects off.</summary>
        public static ParticleLevel GraphicsParticleLevel { get; set; } = ParticleLevel.High;
    }
}
