// Stand-in for the gamepad library Vortice.XInput, which NuGet does not serve. It holds only the
// members Form1 calls. Slot 0 has no controller unless a test plugs one in through PluggedIn.
using System;

namespace Vortice.XInput
{
    [Flags]
    public enum GamepadButtons : ushort
    {
        DPadUp = 0x0001,
        DPadDown = 0x0002,
        DPadLeft = 0x0004,
        DPadRight = 0x0008,
        A = 0x1000
    }

    public struct Gamepad
    {
        public GamepadButtons Buttons;
    }

    public struct State
    {
        public Gamepad Gamepad;
    }

    public static class XInput
    {
        /// <summary>
        /// The controller in slot 0, or null for none.
        /// </summary>
        public static Gamepad? PluggedIn;

        public static bool GetState(int userIndex, out State state)
        {
            state = default;
            if (userIndex != 0 || PluggedIn == null) return false;
            state.Gamepad = PluggedIn.Value;
            return true;
        }
    }
}
