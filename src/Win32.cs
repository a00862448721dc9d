using System;
using System.Runtime.InteropServices;

namespace SyvaRel
{
    /// <summary>
    /// The user32 calls that input.cs makes, declared as Windows declares them. Input is the
    /// 32-bit layout of INPUT with its MOUSEINPUT, which is why the program prefers 32 bits.
    /// </summary>
    public class Win32
    {
        public const int INPUT_MOUSE = 0;
        public const int MOUSEEVENTF_LEFTDOWN = 0x0002;
        public const int MOUSEEVENTF_LEFTUP = 0x0004;
        public const int MOUSEEVENTF_RIGHTDOWN = 0x0008;
        public const int MOUSEEVENTF_RIGHTUP = 0x0010;

        public struct POINTAPI
        {
            public int x;
            public int y;
        }

        public struct Input
        {
            public int type;
            public int dx;
            public int dy;
            public int mouseData;
            public int dwFlags;
            public int time;
            public int dwExtra;
        }

        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(ref POINTAPI lpPoint);

        [DllImport("user32.dll")]
        public static extern bool SetCursorPos(int X, int Y);

        [DllImport("user32.dll")]
        public static extern uint SendInput(uint nInputs, Input[] pInputs, int cbSize);
    }
}
