// Part of the tracker stand-ins (not a vendor SDK): the gaze that the stand-in trackers report is the mouse pointer.
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TrackerStandIns
{
    internal static class MousePointer
    {
        private struct POINT
        {
            public int X;
            public int Y;
        }

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT point);

        private static readonly Stopwatch clock = Stopwatch.StartNew();

        // The pointer's position in screen pixels.
        public static void Position(out float x, out float y)
        {
            POINT point;
            GetCursorPos(out point);
            x = point.X;
            y = point.Y;
        }

        // Microseconds since the stand-in started.
        public static long TimestampMicroseconds()
        {
            return clock.ElapsedTicks * 1000000 / Stopwatch.Frequency;
        }
    }
}
