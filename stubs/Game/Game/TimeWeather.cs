// Stand-in for the game: the time of day (Game.TimeWeather), set by tests and the example as the
// game's clock would set it.
namespace Game
{
    public static class TimeWeather
    {
        public static GameDateTime Now { get; set; } = new GameDateTime(12f);
    }

    /// <summary>A moment of the game's day, in hours from midnight.</summary>
    public readonly struct GameDateTime
    {
        public readonly float Hours;

        public GameDateTime(float hours)
        {
            Hours = hours;
        }

        /// <summary>The time as hours and minutes, e.g. "18:30".</summary>
        public string TimeString()
        {
            int minutes = (int)(Hours * 60f) % (24 * 60);
            return $"{minutes / 60:00}:{minutes % 60:00}";
        }
    }
}
