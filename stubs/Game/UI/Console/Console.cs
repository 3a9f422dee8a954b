// Stand-in for the game: the in-game console (UI.Console.Console), which keeps the lines posted
// to it. The game has one in its scene; it is the shared console while it exists.
using System.Collections.Generic;
using UnityEngine;

namespace UI.Console
{
    public class Console : MonoBehaviour
    {
        public static Console shared { get; private set; }

        public readonly List<string> Lines = new List<string>();

        private void Awake() => shared = this;

        private void OnDestroy()
        {
            if (shared == this) shared = null;
        }

        public void AddLine(string line) => Lines.Add(line);
    }
}
