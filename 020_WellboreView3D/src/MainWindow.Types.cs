using System;
using System.Collections.Generic;
using System.Windows;
using dmslib;

namespace WellboreView3D
{
    public partial class MainWindow : Window
    {
        /// <summary>Path of the fluid list (Globals.FluidDataFilename in the WellboreView data folder), set at start</summary>
        public static string fluidListFilepath = "";

        /// <summary>
        /// The channels of the program: read from the job database (toReadFromDatabase), written into the BHC/BHP/JS
        /// tables (toSaveInDatabase) and shown in the value boxes, grouped by where they are calculated
        /// </summary>
        public class ChannelLists
        {
            public List<ChannelListType> toSaveInDatabase = new List<ChannelListType>();
            public List<ChannelViewType> surface = new List<ChannelViewType>();
            public List<ChannelViewType> wellhead = new List<ChannelViewType>();
            public List<ChannelViewType> controlPoint = new List<ChannelViewType>();
            public List<ChannelViewType> bottomHole = new List<ChannelViewType>();
            public List<ChannelViewType> concentrations;
            public List<ChannelViewType> toReadFromDatabase = new List<ChannelViewType>();
            /// <summary>The channel selection changed: the output tables are made anew</summary>
            public bool listsChanged;
        }

        /// <summary>One row of the raw channels read from the job database</summary>
        public class dataFromSqlType
        {
            public DateTime dateTime;
            public float[] data;
        }
    }

    /// <summary>The last row of calculated values, shown in the value boxes</summary>
    public class RecordType
    {
        public DateTime dateTime;
        public float[] data;
    }

    /// <summary>One calculated value to write; pressures are shifted by the offset in job simulation</summary>
    public class DataToSqlType
    {
        public float value;
        public bool pressureToOffset;
    }
}
