// Stand-in for Bannerlord's API (TaleWorlds.InputSystem), written from this mod's calls.
using System.Collections.Generic;

namespace TaleWorlds.InputSystem
{
    public enum InputKey
    {
        G,
        C,
        Up,
        Down
    }

    public static class Input
    {
        private static readonly HashSet<InputKey> Pressed = new HashSet<InputKey>();

        /// <summary>True for a key pressed in the current tick only.</summary>
        public static bool IsKeyPressed(InputKey key) => Pressed.Contains(key);

        /// <summary>The game's side: presses the key for the next tick.</summary>
        public static void PressKey(InputKey key) => Pressed.Add(key);

        internal static void ReleaseKeys() => Pressed.Clear();
    }
}
