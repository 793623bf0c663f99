/*
 * Lists the channels of the current pumping stage that belong to group "all", one name/value/unit
 * row each. LoadSchedule only stores the schedule, settings, unit converter and number format, so
 * it must be called before RefreshPumpingSchedule can show anything; without it the list is empty.
 * RefreshPumpingSchedule converts each numeric value into the unit selected for that channel in
 * the pumping-schedule settings and formats it. RefreshPumpingScheduleUnits sets the dictionary
 * used to translate the headers, names and units, and then refreshes the rows.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Controls;
using dmslib;

namespace WellboreView3D.BasicComponents
{
    /// <summary>
    /// The stage being pumped (BHP): the main channels of the pumping schedule (group "all") with their values in
    /// the units chosen in the PumpingSchedule program's settings (LDData.pumpingScheduleSettings)
    /// </summary>
    public partial class ucPumpingSchedule : UserControl
    {
        /// <summary>
        /// One displayed row; Value and Unit hold text that is already formatted and translated.
        /// </summary>
        public class RowType
        {
            public string Name { get; set; }
            public string Value { get; set; }
            public string Unit { get; set; }
        }

        private PumpingScheduleType schedule;
        private LDData ldData;
        private UnitConverter unitConverter;
        private DataExportOptionsType dataFormatOptions;
        /// <summary>
        /// Null until RefreshPumpingScheduleUnits runs; until then names are shown as they are and
        /// units keep their raw names.
        /// </summary>
        private dct.LngDictionary dictionary;

        public ucPumpingSchedule()
        {
            InitializeComponent();
        }

        public void LoadSchedule(PumpingScheduleType schedule, LDData ldData, UnitConverter unitConverter, DataExportOptionsType dataFormatOptions)
        {
            this.schedule = schedule;
            this.ldData = ldData;
            this.unitConverter = unitConverter;
            this.dataFormatOptions = dataFormatOptions;
        }

        /// <summary>Shows the values of the current stage</summary>
        public void RefreshPumpingSchedule()
        {
            List<RowType> rows = new List<RowType>();
            // With no schedule or no stage, the list is set to empty rather than left as it was.
            PumpingScheduleType.PumpingStageType stage = schedule?.GetStage();
            if (stage != null)
            {
                foreach (PumpingScheduleType.ChannelIntType ch in PumpingScheduleType.GetChannelList(stage))
                {
                    if (!ch.IsInGroupAll) continue;
                    string unit = SelectedUnit(ch);
                    string value = ch.value;
                    // Only float channels whose text parses with the invariant culture are
                    // converted and reformatted; every other value is shown exactly as stored.
                    if (ch.dataType == PumpingScheduleType.ChannelIntType.DataTypes.floatType
                        && double.TryParse(ch.value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                    {
                        // When the selected unit differs and conversion fails, the unit label
                        // falls back to the channel's own unit.
                        if (unit != ch.unit && !unitConverter.TryCalculateValue(v, ch.unit, unit, out v)) unit = ch.unit;
                        // Reformatted with DigitsPrograms digits even when no conversion was
                        // needed.
                        value = ConvertDouble.ToString(v, dataFormatOptions.DigitsPrograms);
                    }
                    rows.Add(new RowType()
                    {
                        Name = dictionary != null ? dictionary.Translate(ch.name) : ch.name,
                        Value = value,
                        Unit = unit == "-" ? "" : UnitNameUser(unit)
                    });
                }
            }
            // A new list replaces ItemsSource on each refresh, so the view rebuilds all rows.
            lvStage.ItemsSource = rows;
        }

        /// <summary>Translates the column headers and the channel names and units</summary>
        public void RefreshPumpingScheduleUnits(dct.LngDictionary dictionary)
        {
            this.dictionary = dictionary;
            gvcName.Header = dictionary.Translate("Name");
            gvcValue.Header = dictionary.Translate("Value");
            gvcUnit.Header = dictionary.Translate("Unit");
            RefreshPumpingSchedule();
        }

        private string SelectedUnit(PumpingScheduleType.ChannelIntType ch)
        {
            if (ldData?.pumpingScheduleSettings?.ChannelListSettings != null)
            {
                // The setting is matched by channel name, and the first match wins; an empty
                // selectedUnit counts as no choice.
                PumpingScheduleType.ChannelIntType setting = ldData.pumpingScheduleSettings.ChannelListSettings.Find(x => x.name == ch.name);
                if (setting != null && !string.IsNullOrEmpty(setting.selectedUnit)) return setting.selectedUnit;
            }
            return ch.unit;
        }

        private string UnitNameUser(string unit)
        {
            // Without a dictionary, or for a unit the converter does not know, the raw unit string
            // is shown.
            if (dictionary != null && unitConverter.TryGetUnitParameters(unit, out UnitConverter.unitType u))
                return dictionary.ExcludeTranslation(u.nameUser, u.name);
            return unit;
        }
    }
}
