// Colour themes of the DMS desktop programs (019 Wireline, 006 BottomHole, 020 WellboreView3D): swaps the
// style dictionary Resources/<Theme>Style.xaml of the running program (dmslib/Styles, linked into each program).
using System;
using System.Linq;
using System.Windows;

namespace dmslib
{
    /// <summary>
    /// Switches the color theme by swapping one merged dictionary inside the ResourceDictionary it
    /// was given; that object is changed in place and also returned.
    /// </summary>
    public class MyStyles
    {
        private ResourceDictionary Resources;

        public MyStyles(ResourceDictionary Resources)
        {
            this.Resources = Resources;
        }

        /// <summary>
        /// Maps a theme number to a style: 0 dark, 1 gray, 2 blue, and any other value, negative
        /// ones included, white. MyGlobals.DefaultColorTheme of 1 therefore gives gray.
        /// </summary>
        public ResourceDictionary SetResource(int colorTheme)
        {
            if (colorTheme == 0)
                return SetResource(Styles.DarkStyle);
            else if (colorTheme == 1)
                return SetResource(Styles.GrayStyle);
            else if (colorTheme == 2)
                return SetResource(Styles.BlueStyle);
            else
                return SetResource(Styles.WhiteStyle);
        }

        public ResourceDictionary SetResource(Styles style)
        {
            string styleFilename = "";

            if (style == Styles.DarkStyle)
                styleFilename = "DarkStyle.xaml";
            else if (style == Styles.GrayStyle)
                styleFilename = "GrayStyle.xaml";
            else if (style == Styles.BlueStyle)
                styleFilename = "BlueStyle.xaml";
            else if (style == Styles.WhiteStyle)
                styleFilename = "WhiteStyle.xaml";

            string path = System.IO.Path.Combine("Resources", styleFilename);
            ResourceDictionary rd = new ResourceDictionary();
            rd.Source = new System.Uri(path, System.UriKind.Relative);

            // Cerchiamo il primo ResourceDictionary il cui nome inizia per "style"
            int indexStyleResDictionary = -1;

            // Only the first merged dictionary whose ResourceDictionaryName value starts with
            // "style" (case-sensitive) is replaced; if none matches, the new one is appended. A
            // later call can replace it only if the loaded file carries such a name, otherwise
            // each call adds another dictionary.
            for (int i = 0; i < Resources.MergedDictionaries.Count; i++)
            {
                ResourceDictionary rDictionary = Resources.MergedDictionaries[i];

                if (rDictionary.Contains("ResourceDictionaryName") == true)
                {
                    if (rDictionary["ResourceDictionaryName"].ToString().StartsWith("style") == true)
                    {
                        indexStyleResDictionary = i;
                        break;
                    }
                }
            }

            //Inseriamo il ResourceDictionary del nuovo stile (o lo sostituiamo)
            if (indexStyleResDictionary == -1)
                Resources.MergedDictionaries.Add(rd);
            else
                Resources.MergedDictionaries[indexStyleResDictionary] = rd;

            return Resources;
        }

        /// <summary>
        /// The values 0 to 3 line up with the theme numbers, but SetResource(int) compares each
        /// number explicitly and does not cast.
        /// </summary>
        public enum Styles
        {
            DarkStyle,
            GrayStyle,
            BlueStyle,
            WhiteStyle
        }
    }
}
