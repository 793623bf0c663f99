/*
 * Public fields with defaults describe one window: a new instance is 800 by 600 at 100,100,
 * standard frame, DarkDMS theme, no channels.
 */
using System.Collections.Generic;

namespace dmslib
{
    /// <summary>
    /// Settings of a program's window (saved in the program's .cfg file)
    /// </summary>
    public partial class LDData
    {
        public enum ColorTheme { DarkDMS, GrayDMS, ProjectDifferent, WhitePrintView }

        public enum FrameStyle { Standard, FramelessWithSimpleResizeFrame, FramelessWithCustomFrame }

        public string WindowTitle = "";
        public bool showTitle = true;
        /// <summary>
        /// Theme and frame style are stored as ints of their enums, so readers cast them back.
        /// </summary>
        public int colorTheme = (int)ColorTheme.DarkDMS;
        public int WindowFrameStyle = (int)FrameStyle.Standard;
        public double WindowHeight = 600, WindowWidth = 800, WindowX = 100, WindowY = 100;
        public List<ChannelViewType> channelList = new List<ChannelViewType>();
        public ConvertDataGrid.DataGridProperties dataGridProperties;
    }
}
