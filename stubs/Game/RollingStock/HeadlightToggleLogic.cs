// Stand-in for the game: the headlight control logic (RollingStock.Controls.HeadlightToggleLogic).
// The headlight key packs both ends into one int: front level | rear level << 2 (0 off, 1 dim,
// 2 bright).
using System;
using System.Runtime.CompilerServices;
using Game.Messages;
using KeyValue.Runtime;

namespace RollingStock.Controls
{
    public static class HeadlightToggleLogic
    {
        /// <summary>F front, R rear; a doubled letter is bright; FRRF both dim, RFFR both bright.</summary>
        public enum State
        {
            Off,
            F,
            FF,
            R,
            RR,
            FRRF,
            RFFR
        }

        private static readonly (int front, int rear)[] Levels = { (0, 0), (1, 0), (2, 0), (0, 1), (0, 2), (1, 1), (2, 2) };

        private static string Key => PropertyChange.KeyForControl(PropertyChange.Control.Headlights);

        public static State GetHeadlightState(KeyValueObject kvObject)
        {
            int packed = kvObject[Key].IntValue;
            int index = Array.IndexOf(Levels, (packed & 3, (packed >> 2) & 3));
            return index < 0 ? State.Off : (State)index;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetHeadlightState(KeyValueObject kvObject, State state)
        {
            var (front, rear) = Levels[(int)state];
            kvObject[Key] = Value.Int(front | rear << 2);
        }

        /// <summary>The game's headlight hotkey: steps the state by direction and returns the new one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static State SetHeadlightStateOffset(KeyValueObject keyValueObject, int direction)
        {
            int count = Levels.Length;
            var next = (State)((((int)GetHeadlightState(keyValueObject) + direction) % count + count) % count);
            SetHeadlightState(keyValueObject, next);
            return next;
        }
    }
}
