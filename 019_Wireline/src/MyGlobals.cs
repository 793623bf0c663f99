/*
 * Static defaults for the color theme, the window frame style and the settings file name.
 */
namespace Wireline
{
    class MyGlobals
    {
        public MyGlobals()
        {

        }
        public static int DefaultColorTheme = 1;
        public static int defaultWindowFrameStyle = 0;
        public static string defaultSettingsFilename = "wir.cfg";
    }
}
