/*
 * Holds the default title visibility, frame style index and colour theme index that the settings
 * dialog's Default buttons restore.
 */
using System.Windows.Media;

namespace PumpingSchedule
{
    internal class MyGlobals
    {
        public static bool defaultShowTitle = true;
        public static int defaultWindowFrameStyle = 1;
        public static int DefaultColorTheme = 1;
        public static Color[] defaultTitleColor = {
          Colors.Cyan,
          Colors.Black,
          Colors.DarkBlue,
          Colors.Black };
    }
}
