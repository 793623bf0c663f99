/*
 * A modal WPF dialog that edits one fluid and plots it on a logarithmic LightningChart. The fluid
 * is edited either as rheology rows (Cp, Np, Kvp, Time) or as friction rows (a diameter and up to
 * three flow-rate/pressure-loss points). The caller's fluid holds values in the calculation units
 * of BottomHoleSettings.Units. Window_Loaded builds a deep working copy, fluidTemp, converts it
 * into the display units held in settings.units, and binds its rows to a data grid. Each unit
 * combo box converts fluidTemp from the unit recorded in settings.units to the new pick and then
 * records that pick, so settings.units always names the unit the grid shows. On OK the rows are
 * validated and converted back into a fresh calculation-unit copy, which ShowWindow returns with
 * done set to true.
 */
using dct;
using dmslib;
using LightningChartLib.WPF.Charting;
using LightningChartLib.WPF.Charting.Axes;
using LightningChartLib.WPF.Charting.SeriesXY;
using LightningChartLib.WPF.Charting.Views.ViewXY;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WellboreView3D
{
    /// <summary>
    /// Interaction logic for AddOrEditFluid.xaml
    /// </summary>
    public partial class AddOrEditFluid : Window
    {
        /// <summary>
        /// Supplies the database connection for the unit converter and the renderer type read in
        /// CreateChart.
        /// </summary>
        MainData mainData = null;
        /// <summary>
        /// Translates window titles, error messages and unit display names.
        /// </summary>
        LngDictionary dictionary = null;
        /// <summary>
        /// Chooses the path the dialog runs. Rheology uses tab 0, dgRheologyData and
        /// lcuFrictionCurves0. Any other value uses tab 1, dgFrictionData and lcuFrictionCurves.
        /// </summary>
        FluidTableType.FluidDescriptions fluidDescription;

        /// <summary>
        /// The caller's fluid, with values in calculation units. btnOK_Click replaces it with a new
        /// converted copy. ShowWindow hands back whichever object it holds, so after cancel the
        /// caller gets the object it passed in.
        /// </summary>
        FluidTableType.FluidType fluid;
        /// <summary>
        /// Working copy in display units, set as ItemsSource of the active grid and edited in
        /// place. It stays null until Window_Loaded assigns it, and RefreshList depends on that.
        /// </summary>
        FluidTableType.FluidType fluidTemp;

        UnitConverter unitConverter = null;

        /// <summary>
        /// Each unit entry is a string array. Element 0 is the unit key compared with
        /// settings.units and passed to conversions. Element 1 is shown through
        /// dictionary.ExcludeTranslation. The combos are filled from these lists in order, so a
        /// combo's SelectedIndex is a position in its list.
        /// </summary>
        List<string[]> diameterUnits = null;
        List<string[]> rateUnits = null;
        List<string[]> pressureLossUnits = null;
        /// <summary>
        /// These two lists are loaded only on the rheology path, so only the rheology handlers
        /// index them.
        /// </summary>
        List<string[]> polConcUnits = null;
        List<string[]> viscConsIndUnits = null;
        List<string[]> densityUnits = null;

        /// <summary>
        /// Shared with the caller. Its units fields are overwritten whenever the user picks a new
        /// display unit, so the choice outlives the dialog.
        /// </summary>
        BottomHoleSettings settings;

        /// <summary>
        /// The rheology chart, hosted in bdChart0 and drawn by DisplayParametersOnChart0.
        /// lcuFrictionCurves is the friction chart in bdChart1, drawn by DisplayParametersOnChart.
        /// </summary>
        LightningChart lcuFrictionCurves0;
        LightningChart lcuFrictionCurves;

        /// <summary>
        /// Becomes true only after OK passes validation. ShowWindow returns it so the caller knows
        /// whether fluid holds an accepted result.
        /// </summary>
        bool done = false;

        /// <summary>
        /// Builds the unit converter, picks the tab and window size from fluidDescription, loads
        /// the unit lists and creates both charts. Converting the values and filling the combos
        /// wait for Window_Loaded, when the controls are ready.
        /// </summary>
        public AddOrEditFluid(
            FluidTableType.FluidType fluid, 
            FluidTableType.FluidDescriptions fluidDescription,
            MainData mainData, 
            LngDictionary dictionary,
            BottomHoleSettings settings)
        {
            this.fluid = fluid;
            this.fluidDescription = fluidDescription;
            this.mainData = mainData;
            this.dictionary = dictionary;
            this.settings = settings;

            // The converter is built over the connection derived from mainData and the database
            // named in it. ReadDefaultUnitsAndUpdate then applies the default units from mainData.
            string connection = DB.GetConnectionString(mainData);
            unitConverter = new UnitConverter(connection, mainData.SQLDatabaseName, "UnitConverter");
            unitConverter.ReadDefaultUnitsAndUpdate(mainData);

            // Named controls such as tcMain, bdChart0 and bdChart1 exist only after this call, so
            // every step below that touches them must come after it.
            InitializeComponent();

            // Both branches set the same window size. They differ in the row list they guarantee,
            // the title, the selected tab and, for rheology, two extra unit lists.
            if (fluidDescription == FluidTableType.FluidDescriptions.Rheology)
            {
                // A fluid with no rheology list is treated as new: it gets an empty list and a
                // blank name. Both changes are made on the caller's own object.
                if(fluid.RheologyData == null)
                {
                    fluid.RheologyData = new List<FluidTableType.RheologyDataType>();
                    fluid.Name = "";
                }
                // Polymer concentration choices come from the unit category named "density".
                polConcUnits = unitConverter.GetUnitNames("density");
                viscConsIndUnits = unitConverter.GetUnitNames("viscometer consistency index");

                this.Width = 920;
                this.MinWidth = 920;
                this.Height = 750;
                this.MinHeight = 700;

                this.Title = dictionary.Translate("RheologyData");

                tcMain.SelectedIndex = 0;
            }
            else
            {
                // A fluid with no friction list likewise gets an empty list and a blank name, on
                // the caller's object.
                if (fluid.FrictionData == null)
                {
                    fluid.FrictionData = new List<FluidTableType.FrictionDataType>();
                    fluid.Name = "";
                }
                this.Title = dictionary.Translate("FrictionData");

                tcMain.SelectedIndex = 1;
                this.Width = 920;
                this.MinWidth = 920;
                this.Height = 750;
                this.MinHeight = 700;
            }

            // Both Window_Loaded branches fill combos from these four lists, so they are loaded on
            // either path.
            diameterUnits = unitConverter.GetUnitNames("length");
            rateUnits = unitConverter.GetUnitNames("volume flow rate");
            pressureLossUnits = unitConverter.GetUnitNames("pressure loss");
            densityUnits = unitConverter.GetUnitNames("density");

            // Both charts are built although only one tab is used. A double click on either chart
            // redraws it from the current grid data.
            lcuFrictionCurves0 = CreateChart();
            lcuFrictionCurves0.MouseDoubleClick += new MouseButtonEventHandler(lcuFrictionCurves0_MouseDoubleClick);
            bdChart0.Child = lcuFrictionCurves0;
            lcuFrictionCurves = CreateChart();
            lcuFrictionCurves.MouseDoubleClick += new MouseButtonEventHandler(lcuFrictionCurves_MouseDoubleClick);
            bdChart1.Child = lcuFrictionCurves;

            // These titles last only until the first redraw, which replaces them with the fluid
            // name and the selected unit names.
            lcuFrictionCurves0.Title.Text = dictionary.Translate("PressureLoss");
            lcuFrictionCurves0.ViewXY.YAxes[0].Title.Text = dictionary.Translate("PressureLoss");
            lcuFrictionCurves0.ViewXY.XAxes[0].Title.Text = dictionary.Translate("FlowRate");
            lcuFrictionCurves.Title.Text = dictionary.Translate("PressureLoss");
            lcuFrictionCurves.ViewXY.YAxes[0].Title.Text = dictionary.Translate("PressureLoss");
            lcuFrictionCurves.ViewXY.XAxes[0].Title.Text = dictionary.Translate("FlowRate");
        }

        /// <summary>
        /// Shows the dialog modally and, once it closes, returns done. The out value is the
        /// converted copy after OK, or the constructor's fluid object otherwise.
        /// </summary>
        public bool ShowWindow(out FluidTableType.FluidType fluid)
        {
            this.ShowDialog();
            fluid = this.fluid;
            return done;
        }

        /// <summary>
        /// Runs once the controls are ready. It copies the fluid into display units, fills the unit
        /// combos with the current selections, and draws the first chart through RefreshList.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // For a new fluid this shows the blank name the constructor set.
            tbFluidName.Text = fluid.Name;

            if (fluidDescription == FluidTableType.FluidDescriptions.Rheology)
            {
                // Converting from calculation units to settings.units gives fluidTemp the values
                // the grid shows. The RefreshList call inside the copy returns early because
                // fluidTemp is still null here. The density pair is passed but
                // RecalculateFluidDataRh ignores it; density is converted in its text box below.
                fluidTemp = CopyFluidRh(fluid,
                    BottomHoleSettings.Units.CALC_POLYMER_CONCENTRATION_UNIT, settings.units.PolymerConcentrationUnit,
                    BottomHoleSettings.Units.CALC_VISCOSITY_CONS_INDEX_UNIT, settings.units.ViscosityConsistencyIndexUnit,
                    BottomHoleSettings.Units.CALC_DENSITY_UNIT, settings.units.DensityUnit);

                // Density lives in a text box rather than the grid. It is written in calculation
                // units and then converted in place to the display density unit.
                tbFluidDensity2.Text = ConvertDouble.ToString(fluidTemp.FluidDensity, 3);
                ConvertFluidDensity(tbFluidDensity2, BottomHoleSettings.Units.CALC_DENSITY_UNIT, settings.units.DensityUnit);

                // An empty grid gets one default row. That row becomes the first row, whose Time
                // cell dgRheologyData_BeginningEdit refuses to edit.
                if (fluidTemp.RheologyData.Count == 0)
                    fluidTemp.RheologyData.Add(new FluidTableType.RheologyDataType());
                dgRheologyData.ItemsSource = fluidTemp.RheologyData;

                // Legend offset and shadow settings are applied only to the chart of the active
                // path.
                lcuFrictionCurves0.ViewXY.LegendBoxes[0].Offset.X = 30;
                lcuFrictionCurves0.ViewXY.LegendBoxes[0].Offset.Y = 25;
                lcuFrictionCurves0.ViewXY.LegendBoxes[0].Shadow.Visible = false;
                lcuFrictionCurves0.Title.Shadow.Style = TextShadowStyle.None;
                lcuFrictionCurves0.ViewXY.XAxes[0].Title.Shadow.Style = TextShadowStyle.None;
                lcuFrictionCurves0.ViewXY.YAxes[0].Title.Shadow.Style = TextShadowStyle.None;

                // FindIndex gives -1 when the stored unit key is not in the list, which leaves the
                // combo with no selection.
                foreach(string[] item in polConcUnits)
                {
                    cbPolymerConcentrationUnit.Items.Add(dictionary.ExcludeTranslation(item[1], item[0]));
                }
                cbPolymerConcentrationUnit.SelectedIndex = polConcUnits.FindIndex(x => x[0] == settings.units.PolymerConcentrationUnit);

                foreach (string[] item in viscConsIndUnits)
                {
                    cbViscoIndexUnit.Items.Add(dictionary.ExcludeTranslation(item[1], item[0]));
                }
                cbViscoIndexUnit.SelectedIndex = viscConsIndUnits.FindIndex(x => x[0] == settings.units.ViscosityConsistencyIndexUnit);

                foreach (string[] item in densityUnits)
                {
                    cbFluidDensityUnit.Items.Add(dictionary.ExcludeTranslation(item[1], item[0]));
                }
                cbFluidDensityUnit.SelectedIndex = densityUnits.FindIndex(x => x[0] == settings.units.DensityUnit);

                foreach (string[] item in diameterUnits)
                {
                    cbDiameterUnit.Items.Add(dictionary.ExcludeTranslation(item[1], item[0]));
                }
                cbDiameterUnit.SelectedIndex = diameterUnits.FindIndex(x => x[0] == settings.units.InnerDiameterUnit);

                foreach (string[] item in rateUnits)
                {
                    cbRateUnit.Items.Add(dictionary.ExcludeTranslation(item[1], item[0]));
                }
                cbRateUnit.SelectedIndex = rateUnits.FindIndex(x => x[0] == settings.units.VolumeFlowRateUnit);

                foreach (string[] item in pressureLossUnits)
                {
                    cbPressureLossUnit.Items.Add(dictionary.ExcludeTranslation(item[1], item[0]));
                }

                string temp = unitConverter.GetDefaultUnit("pressure loss");
                // Unlike the other combos, the pressure-loss selection comes from the converter's
                // default "pressure loss" unit, not from settings.units.
                cbPressureLossUnit.SelectedIndex = pressureLossUnits.FindIndex(x => x[0] == unitConverter.GetDefaultUnit("pressure loss"));
            }
            else
            {
                // Friction path: diameters, flow rates and pressure losses are converted from
                // calculation units into the units recorded in settings.units.
                fluidTemp = CopyFluidFr(fluid,
                    BottomHoleSettings.Units.CALC_INNER_DIAMETER_UNIT, settings.units.InnerDiameterUnit,
                    BottomHoleSettings.Units.CALC_VOLUME_FLOW_RATE_UNIT, settings.units.VolumeFlowRateUnit,
                    BottomHoleSettings.Units.CALC_PRESSURE_LOSS_UNIT, settings.units.PressureLossUnit);

                tbFluidDensity3.Text = ConvertDouble.ToString(fluidTemp.FluidDensity, 3);
                ConvertFluidDensity(tbFluidDensity3, BottomHoleSettings.Units.CALC_DENSITY_UNIT, settings.units.DensityUnit);

                // An empty friction grid also gets one default row, but here every row, the first
                // included, can be removed later.
                if (fluidTemp.FrictionData.Count == 0)
                    fluidTemp.FrictionData.Add(new FluidTableType.FrictionDataType());
                dgFrictionData.ItemsSource = fluidTemp.FrictionData;

                lcuFrictionCurves.ViewXY.LegendBoxes[0].Offset.X = 30;
                lcuFrictionCurves.ViewXY.LegendBoxes[0].Offset.Y = 25;
                lcuFrictionCurves.ViewXY.LegendBoxes[0].Shadow.Visible = false;
                lcuFrictionCurves.Title.Shadow.Style = TextShadowStyle.None;
                lcuFrictionCurves.ViewXY.XAxes[0].Title.Shadow.Style = TextShadowStyle.None;
                lcuFrictionCurves.ViewXY.YAxes[0].Title.Shadow.Style = TextShadowStyle.None;

                foreach (string[] item in diameterUnits)
                {
                    cbDiameter.Items.Add(dictionary.ExcludeTranslation(item[1], item[0]));
                }
                cbDiameter.SelectedIndex = diameterUnits.FindIndex(x => x[0] == settings.units.InnerDiameterUnit);

                // The three flow-rate combos share one list and one selection, because all X
                // columns are kept in a single unit (see cbPX_DropDownClosed).
                foreach (string[] item in rateUnits)
                {
                    cbP1X.Items.Add(dictionary.ExcludeTranslation(item[1], item[0]));
                    cbP2X.Items.Add(dictionary.ExcludeTranslation(item[1], item[0]));
                    cbP3X.Items.Add(dictionary.ExcludeTranslation(item[1], item[0]));
                }
                int index = rateUnits.FindIndex(x => x[0] == settings.units.VolumeFlowRateUnit);
                cbP1X.SelectedIndex = index;
                cbP2X.SelectedIndex = index;
                cbP3X.SelectedIndex = index;

                // The three pressure-loss combos are filled and selected the same way for the Y
                // columns.
                foreach (string[] item in pressureLossUnits)
                {
                    cbP1Y.Items.Add(dictionary.ExcludeTranslation(item[1], item[0]));
                    cbP2Y.Items.Add(dictionary.ExcludeTranslation(item[1], item[0]));
                    cbP3Y.Items.Add(dictionary.ExcludeTranslation(item[1], item[0]));
                }
                index = -1;
                index = pressureLossUnits.FindIndex(x => x[0] == settings.units.PressureLossUnit);
                cbP1Y.SelectedIndex = index;
                cbP2Y.SelectedIndex = index;
                cbP3Y.SelectedIndex = index;

                foreach (string[] item in densityUnits)
                {
                    cbFluidDensityUnit2.Items.Add(dictionary.ExcludeTranslation(item[1], item[0]));
                }
                cbFluidDensityUnit2.SelectedIndex = densityUnits.FindIndex(x => x[0] == settings.units.DensityUnit);
            }
            // Now that fluidTemp exists, this refreshes the grid, draws the chart and sets the
            // remove button state.
            RefreshList();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
        }

        /// <summary>
        /// Dispatches on the fluid's own Description to the matching copy method. The three unit
        /// pairs stand for different quantities on each path, as the callee parameter names show.
        /// </summary>
        private FluidTableType.FluidType CopyFluid(FluidTableType.FluidType fluid, 
            string unitFrom1, string unitTo1,
            string unitFrom2, string unitTo2,
            string unitFrom3, string unitTo3)
        {
            if (fluid.Description == FluidTableType.FluidDescriptions.Rheology)
                return CopyFluidRh(fluid, unitFrom1, unitTo1, unitFrom2, unitTo2, unitFrom3, unitTo3);
            else
                return CopyFluidFr(fluid, unitFrom1, unitTo1, unitFrom2, unitTo2, unitFrom3, unitTo3);
        }

        /// <summary>
        /// Returns a deep copy. Each row is rebuilt from Cp, Np, Kvp and Time, the friction list is
        /// null, and the name, default factors and density carry over. The copy is then converted
        /// in place, so the conversion never changes the source fluid.
        /// </summary>
        private FluidTableType.FluidType CopyFluidRh(FluidTableType.FluidType fluid, 
            string unitFrom_massConc, string unitTo_massConc,
            string unitFrom_viscConsIndex, string unitTo_viscConsIndex,
            string unitFrom_density, string unitTo_density)
        {
            List<FluidTableType.RheologyDataType> rheologyData = new List<FluidTableType.RheologyDataType>();
            foreach (FluidTableType.RheologyDataType item in fluid.RheologyData)
            {
                FluidTableType.RheologyDataType addItem = new FluidTableType.RheologyDataType(
                    item.Cp, item.Np, item.Kvp, item.Time);
                rheologyData.Add(addItem);
            }
            FluidTableType.FluidType temp = new FluidTableType.FluidType(fluid.Name, FluidTableType.FluidDescriptions.Rheology, rheologyData, null, fluid.DefaultFactorXA, fluid.DefaultFactorXB, fluid.FluidDensity);
            // Density is not converted here: RecalculateFluidDataRh takes only the first two unit
            // pairs, so FluidDensity keeps the source value.
            RecalculateFluidData(temp, unitFrom_massConc, unitTo_massConc, unitFrom_viscConsIndex, unitTo_viscConsIndex, unitFrom_density, unitTo_density);
            return temp;
        }

        /// <summary>
        /// The same deep copy for friction rows. It copies the diameter and the three (X, Y) points
        /// and leaves the rheology list null, then converts diameter, flow rates and pressure
        /// losses in place.
        /// </summary>
        private FluidTableType.FluidType CopyFluidFr(FluidTableType.FluidType fluid,
            string unitFrom_id, string unitTo_id,
            string unitFrom_flowRate, string unitTo_flowRate, 
            string unitFrom_pressureLoss, string unitTo_pressureLoss)
        {
            List<FluidTableType.FrictionDataType> frictionData = new List<FluidTableType.FrictionDataType>();
            foreach (FluidTableType.FrictionDataType item in fluid.FrictionData)
            {
                FluidTableType.FrictionDataType addItem = new FluidTableType.FrictionDataType(
                    item.Diameter, item.P1X, item.P1Y, item.P2X, item.P2Y, item.P3X, item.P3Y);
                frictionData.Add(addItem);
            }
            FluidTableType.FluidType temp = new FluidTableType.FluidType(fluid.Name, FluidTableType.FluidDescriptions.Friction, null, frictionData, fluid.DefaultFactorXA, fluid.DefaultFactorXB, fluid.FluidDensity);
            RecalculateFluidData(temp, unitFrom_id, unitTo_id, unitFrom_flowRate, unitTo_flowRate, unitFrom_pressureLoss, unitTo_pressureLoss);
            return temp;
        }

        /// <summary>
        /// Dispatches by Description. On the rheology path the third unit pair is dropped.
        /// </summary>
        private void RecalculateFluidData(FluidTableType.FluidType fluid, 
            string unitFrom1, string unitTo1,
            string unitFrom2, string unitTo2,
            string unitFrom3, string unitTo3)
        {
            if (fluid.Description == FluidTableType.FluidDescriptions.Rheology)
                RecalculateFluidDataRh(fluid, unitFrom1, unitTo1, unitFrom2, unitTo2);
            else
                RecalculateFluidDataFr(fluid, unitFrom1, unitTo1, unitFrom2, unitTo2, unitFrom3, unitTo3);
        }

        /// <summary>
        /// Converts Cp and Kvp of every row in place, using the factor and offset of the two units.
        /// Np and Time are left untouched. Each column is converted only when both unit names
        /// resolve, so an unknown name leaves it as it was, with no error.
        /// </summary>
        private void RecalculateFluidDataRh(FluidTableType.FluidType fluid, 
            string unitFrom_massConc, string unitTo_massConc,
            string unitFrom_viscConsIndex, string unitTo_viscConsIndex)
        {
            UnitConverter.unitType from;
            UnitConverter.unitType to;

            if (unitConverter.TryGetUnitParameters(unitFrom_massConc, out from) &&
                unitConverter.TryGetUnitParameters(unitTo_massConc, out to))
            {
                for (int i = 0; i < fluid.RheologyData.Count; i++)
                {
                    fluid.RheologyData[i].Cp = UnitConverter.CalculateValue(
                        fluid.RheologyData[i].Cp,
                        from.factor, from.offset, to.factor, to.offset);
                }
            }
            if (unitConverter.TryGetUnitParameters(unitFrom_viscConsIndex, out from) &&
                unitConverter.TryGetUnitParameters(unitTo_viscConsIndex, out to))
            {
                for (int i = 0; i < fluid.RheologyData.Count; i++)
                {
                    fluid.RheologyData[i].Kvp = UnitConverter.CalculateValue(
                        fluid.RheologyData[i].Kvp,
                        from.factor, from.offset, to.factor, to.offset);
                }
            }
            // When reached during a copy, RefreshList acts on fluidTemp rather than on the copy
            // being converted, so the grid still shows fluidTemp.
            RefreshList();
        }

        private void RecalculateFluidDataFr(FluidTableType.FluidType fluid, 
            string unitFrom_id, string unitTo_id,
            string unitFrom_flowRate, string unitTo_flowRate, 
            string unitFrom_pressureLoss, string unitTo_pressureLoss)
        {
            UnitConverter.unitType from;
            UnitConverter.unitType to;

            if (unitConverter.TryGetUnitParameters(unitFrom_id, out from) &&
                unitConverter.TryGetUnitParameters(unitTo_id, out to))
            {
                for (int i = 0; i < fluid.FrictionData.Count; i++)
                {
                    fluid.FrictionData[i].Diameter = ConvertDouble.ToDouble(UnitConverter.CalculateValue(
                        fluid.FrictionData[i].Diameter,
                        from.factor, from.offset, to.factor, to.offset), 3);
                }
            }
            if (unitConverter.TryGetUnitParameters(unitFrom_flowRate, out from) &&
                unitConverter.TryGetUnitParameters(unitTo_flowRate, out to))
            {
                for (int i = 0; i < fluid.FrictionData.Count; i++)
                {
                    fluid.FrictionData[i].P1X = UnitConverter.CalculateValue(
                        fluid.FrictionData[i].P1X,
                        from.factor, from.offset, to.factor, to.offset);
                    fluid.FrictionData[i].P2X = UnitConverter.CalculateValue(
                        fluid.FrictionData[i].P2X,
                        from.factor, from.offset, to.factor, to.offset);
                    fluid.FrictionData[i].P3X = UnitConverter.CalculateValue(
                        fluid.FrictionData[i].P3X,
                        from.factor, from.offset, to.factor, to.offset);
                }
            }
            if (unitConverter.TryGetUnitParameters(unitFrom_pressureLoss, out from) &&
                unitConverter.TryGetUnitParameters(unitTo_pressureLoss, out to))
            {
                for (int i = 0; i < fluid.FrictionData.Count; i++)
                {
                    fluid.FrictionData[i].P1Y = UnitConverter.CalculateValue(
                        fluid.FrictionData[i].P1Y,
                        from.factor, from.offset, to.factor, to.offset);
                    fluid.FrictionData[i].P2Y = UnitConverter.CalculateValue(
                        fluid.FrictionData[i].P2Y,
                        from.factor, from.offset, to.factor, to.offset);
                    fluid.FrictionData[i].P3Y = UnitConverter.CalculateValue(
                        fluid.FrictionData[i].P3Y,
                        from.factor, from.offset, to.factor, to.offset);
                }
            }
            RefreshList();
        }

        /// <summary>
        /// Re-reads the bound grid, redraws the matching chart and updates the remove button. The
        /// null guard matters because the copy methods reach this through the Recalculate methods
        /// before Window_Loaded assigns fluidTemp.
        /// </summary>
        private void RefreshList()
        {
            if (fluidTemp == null) return;
            if (fluidTemp.Description == FluidTableType.FluidDescriptions.Rheology)
            {
                dgRheologyData.Items.Refresh();
                DisplayParametersOnChart0();
            }
            else
            {
                dgFrictionData.Items.Refresh();
                DisplayParametersOnChart();
            }
            EnableDisableButtons();
        }

        /// <summary>
        /// Rheology rows can be removed only when a row is selected and more than one row exists.
        /// Friction rows need only a selection.
        /// </summary>
        private void EnableDisableButtons()
        {
            if (fluidDescription == FluidTableType.FluidDescriptions.Rheology)
            {
                if (dgRheologyData.SelectedIndex != -1 && dgRheologyData.Items.Count > 1)
                    btnRemoveFluidParameters_Rheology.IsEnabled = true;
                else
                    btnRemoveFluidParameters_Rheology.IsEnabled = false;
            }
            else
            {
                if (dgFrictionData.SelectedIndex != -1)
                    btnRemoveFluidParameters_Friction.IsEnabled = true;
                else
                    btnRemoveFluidParameters_Friction.IsEnabled = false;
            }
        }

        /// <summary>
        /// Validates in order and stops at the first failure with a translated message, selecting
        /// the offending row when there is one. The order is: a non-blank name, a parsable density,
        /// then each row in list order.
        /// </summary>
        private bool CheckData(out string errorMessage)
        {
            errorMessage = "";
            if (string.IsNullOrWhiteSpace(tbFluidName.Text))
            {
                errorMessage = "'" + dictionary.Translate("FluidName") + "' " + dictionary.Translate("cannotBeEmpty");
                return false;
            }
            if (fluidDescription == FluidTableType.FluidDescriptions.Rheology)
            {
                if (!ConvertDouble.TryConvertToDouble(tbFluidDensity2.Text, out double res))
                {
                    errorMessage = dictionary.Translate("InvalidData") + ": " + dictionary.Translate("FluidDensity");
                    return false;
                }
                // Rheology rows form a time series. The first row must have Time exactly 0, and
                // each later row a positive Time strictly greater than the row before. Example:
                // times 0, 5, 10 pass; 0, 5, 5 fail on the third row; 2, 5 fail on the first.
                FluidTableType.RheologyDataType prev = null;
                foreach (FluidTableType.RheologyDataType item in fluidTemp.RheologyData)
                {
                    string errorMsg = "";
                    if (!CheckParameters(item, out errorMsg))
                    {
                        dgRheologyData.SelectedItem = item;
                        errorMessage = dictionary.Translate("WrongParameters!") + " " + errorMsg;
                        return false;
                    }
                    if (prev == null)
                    {
                        if (item.Time != 0)
                        {
                            dgRheologyData.SelectedItem = item;
                            errorMessage = dictionary.Translate("Time") + " < 0!";
                            return false;
                        }
                    }
                    else
                    {
                        if (item.Time <= 0)
                        {
                            dgRheologyData.SelectedItem = item;
                            errorMessage = dictionary.Translate("Time") + " <= 0!";
                            return false;
                        }
                        if (item.Time <= prev.Time)
                        {
                            dgRheologyData.SelectedItem = item;
                            errorMessage = dictionary.Translate("WrongParameters!") + " " + dictionary.Translate("Time");
                            return false;
                        }
                    }
                    prev = item;
                }
            }
            else
            {
                if (!ConvertDouble.TryConvertToDouble(tbFluidDensity3.Text, out double res))
                {
                    errorMessage = dictionary.Translate("InvalidData") + ": " + dictionary.Translate("FluidDensity");
                    return false;
                }
                // Friction rows are checked one by one; their order and diameters are not compared
                // with each other. An empty friction list passes.
                foreach (FluidTableType.FrictionDataType item in fluidTemp.FrictionData)
                {
                    string errorMsg = "";
                    if (!CheckParameters(item, out errorMsg))
                    {
                        dgFrictionData.SelectedItem = item;
                        errorMessage = dictionary.Translate("WrongParameters!") + " " + errorMsg;
                        return false;
                    }
                }
            }
            return true;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// On valid input, converts the density text box and every row back into calculation units
        /// and stores the result as a new fluid object. On failure the dialog stays open and shows
        /// the message.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            string errorMessage = "";
            if (CheckData(out errorMessage))
            {
                // The name is copied from the text box only here; typing in the box changes
                // nothing else until OK.
                fluidTemp.Name = tbFluidName.Text;

                if (fluidDescription == FluidTableType.FluidDescriptions.Rheology)
                {
                    // settings.units.DensityUnit names the unit the text box holds, so it is the
                    // source unit here. The box is rewritten in calculation units before it is
                    // parsed.
                    ConvertFluidDensity(tbFluidDensity2, settings.units.DensityUnit, BottomHoleSettings.Units.CALC_DENSITY_UNIT);
                    // As an out argument, resx is always overwritten by TryConvertToDouble.
                    // Parsing should succeed, since CheckData already accepted this text.
                    double resx = 1;
                    ConvertDouble.TryConvertToDouble(tbFluidDensity2.Text, out resx);
                    fluidTemp.FluidDensity = resx;

                    // The copy goes from settings.units back to calculation units and becomes the
                    // new fluid; fluidTemp itself stays in display units.
                    fluid = CopyFluidRh(fluidTemp,
                            settings.units.PolymerConcentrationUnit, BottomHoleSettings.Units.CALC_POLYMER_CONCENTRATION_UNIT,
                            settings.units.ViscosityConsistencyIndexUnit, BottomHoleSettings.Units.CALC_VISCOSITY_CONS_INDEX_UNIT,
                            settings.units.DensityUnit, BottomHoleSettings.Units.CALC_DENSITY_UNIT);
                }
                else
                {
                    // Friction counterpart: the density box is converted back to the calculation
                    // unit before it is parsed into fluidTemp.
                    ConvertFluidDensity(tbFluidDensity3, settings.units.DensityUnit, BottomHoleSettings.Units.CALC_DENSITY_UNIT);
                    double resx = 1;
                    ConvertDouble.TryConvertToDouble(tbFluidDensity3.Text, out resx);
                    fluidTemp.FluidDensity = resx;

                    fluid = CopyFluidFr(fluidTemp,
                    settings.units.InnerDiameterUnit, BottomHoleSettings.Units.CALC_INNER_DIAMETER_UNIT,
                    settings.units.VolumeFlowRateUnit, BottomHoleSettings.Units.CALC_VOLUME_FLOW_RATE_UNIT,
                    settings.units.PressureLossUnit, BottomHoleSettings.Units.CALC_PRESSURE_LOSS_UNIT);
                }
                done = true;
                this.Close();
            }
            else
                MessageBox.Show(errorMessage, dictionary.Translate("Error"));
        }

        /// <summary>
        /// Caps the name at 30 characters by deleting the excess just before the caret, where typed
        /// or pasted text lands. If the caret is too near the start, the tail beyond position 30 is
        /// cut instead. Example: 28 characters plus 5 pasted, caret ending at 15, gives length 33,
        /// excess 3 and start 12, so the last 3 pasted characters go and the caret returns to 12.
        /// </summary>
        private void tbFluidName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (tbFluidName.Text.Length > 30)
            {
                int excess = tbFluidName.Text.Length - 30;
                int start = tbFluidName.CaretIndex >= excess ? tbFluidName.CaretIndex - excess : 30;
                // Setting Text raises this event again, but the length is then 30, so the second
                // call changes nothing.
                tbFluidName.Text = tbFluidName.Text.Remove(start, excess);
                tbFluidName.CaretIndex = start;
            }
        }

        /// <summary>
        /// Converts every row from the unit recorded in settings.units to the new pick, and only
        /// then records the pick. Reversing these steps would convert from the new unit to itself
        /// and leave the values unchanged under the new label. The viscosity pair uses the current
        /// selection, which normally equals the recorded unit.
        /// </summary>
        private void cbPolymerConcentrationUnit_DropDownClosed(object sender, EventArgs e)
        {
            RecalculateFluidDataRh(fluidTemp,
                settings.units.PolymerConcentrationUnit,
                polConcUnits[cbPolymerConcentrationUnit.SelectedIndex][0],
                settings.units.ViscosityConsistencyIndexUnit,
                viscConsIndUnits[cbViscoIndexUnit.SelectedIndex][0]);
            settings.units.PolymerConcentrationUnit = polConcUnits[cbPolymerConcentrationUnit.SelectedIndex][0];
        }

        /// <summary>
        /// The same order as the polymer concentration handler, here for the Kvp column.
        /// </summary>
        private void cbViscoIndexUnit_DropDownClosed(object sender, EventArgs e)
        {
            RecalculateFluidDataRh(fluidTemp,
                settings.units.PolymerConcentrationUnit,
                polConcUnits[cbPolymerConcentrationUnit.SelectedIndex][0],
                settings.units.ViscosityConsistencyIndexUnit,
                viscConsIndUnits[cbViscoIndexUnit.SelectedIndex][0]);
            settings.units.ViscosityConsistencyIndexUnit = viscConsIndUnits[cbViscoIndexUnit.SelectedIndex][0];
        }

        /// <summary>
        /// Converts the density box from the recorded unit to the picked one, then records the
        /// pick, in that order for the same reason as the row conversions.
        /// </summary>
        private void cbFluidDensityUnit_DropDownClosed(object sender, EventArgs e)
        {
            ConvertFluidDensity(tbFluidDensity2, settings.units.DensityUnit, densityUnits[cbFluidDensityUnit.SelectedIndex][0]);
            settings.units.DensityUnit = densityUnits[cbFluidDensityUnit.SelectedIndex][0];
        }

        /// <summary>
        /// Rewrites the text box with its value converted between two units and formatted through
        /// ConvertDouble.ToString with precision 3. The text is left as it was if it does not parse
        /// or either unit name is unknown, so a bad entry survives until CheckData reports it.
        /// </summary>
        private void ConvertFluidDensity(TextBox tb, string unitFrom, string unitTo)
        {
            if (ConvertDouble.TryConvertToDouble(tb.Text, out double res))
            {
                UnitConverter.unitType from;
                UnitConverter.unitType to;

                if (unitConverter.TryGetUnitParameters(unitFrom, out from) &&
                unitConverter.TryGetUnitParameters(unitTo, out to))
                {
                    tb.Text = ConvertDouble.ToString(UnitConverter.CalculateValue(res,
                        from.factor, from.offset, to.factor, to.offset), 3);
                }
            }
        }

        /// <summary>
        /// Cancels editing of the Time cell in the first row only, recognising the column by its
        /// header text "hdrTime". CheckData requires that row's Time to be 0.
        /// </summary>
        private void dgRheologyData_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            if (dgRheologyData.SelectedCells.Count > 0)
            {
                if (e.Column.Header != null)
                {
                    if (e.Column.Header.ToString() == "hdrTime")
                    {
                        FluidTableType.RheologyDataType item = e.Row.Item as FluidTableType.RheologyDataType;
                        if (item != null)
                        {
                            if (item == fluidTemp.RheologyData[0])
                            {
                                e.Cancel = true;
                                return;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Selection changes only update the remove button.
        /// </summary>
        private void dgRheologyData_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            EnableDisableButtons();
        }

        /// <summary>
        /// A new row repeats the first row's Cp with Np, Kvp and Time set to 0. It therefore fails
        /// CheckParameters and is not plotted until Np and Kvp are positive. The chart is not
        /// redrawn here.
        /// </summary>
        private void btnAddFluidParameters_Rheology_Click(object sender, RoutedEventArgs e)
        {
            if (fluidTemp.RheologyData.Count == 0)
                fluidTemp.RheologyData.Add(new FluidTableType.RheologyDataType());
            else
                fluidTemp.RheologyData.Add(new FluidTableType.RheologyDataType(
                    fluidTemp.RheologyData[0].Cp,
                    0, 0, 0));
            dgRheologyData.Items.Refresh();
            EnableDisableButtons();
        }

        /// <summary>
        /// The first row is never removed, whatever the button state.
        /// </summary>
        private void btnRemoveFluidParameters_Rheology_Click(object sender, RoutedEventArgs e)
        {
            if (dgRheologyData.SelectedItem != null)
            {
                FluidTableType.RheologyDataType item = dgRheologyData.SelectedItem as FluidTableType.RheologyDataType;
                if (item != fluidTemp.RheologyData[0])
                {
                    fluidTemp.RheologyData.Remove(item);
                    dgRheologyData.Items.Refresh();
                    DisplayParametersOnChart0();
                }
            }
            EnableDisableButtons();
        }

        /// <summary>
        /// Enter in the grid redraws the chart so edits appear on it; releasing the mouse over the
        /// grid does the same below.
        /// </summary>
        private void dgRheologyData_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Return)
                DisplayParametersOnChart0();
        }

        private void dgRheologyData_MouseUp(object sender, MouseButtonEventArgs e)
        {
            DisplayParametersOnChart0();
        }

        /// <summary>
        /// The diameter box only sets the pipe size used for plotting; it is not stored in the
        /// fluid.
        /// </summary>
        private void tbDiameter_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                DisplayParametersOnChart0();
        }

        /// <summary>
        /// Switching the diameter unit does not convert the number in tbDiameter; the same number
        /// is read in the new unit on this redraw.
        /// </summary>
        private void cbDiameterUnit_DropDownClosed(object sender, EventArgs e)
        {
            DisplayParametersOnChart0();
        }

        /// <summary>
        /// Redraws the rheology chart when this combo closes.
        /// </summary>
        private void cbFrictionUnit_DropDownClosed(object sender, EventArgs e)
        {
            DisplayParametersOnChart0();
        }

        /// <summary>
        /// The flow-rate unit affects only the chart's X values and axis title; the rheology rows
        /// have no flow-rate column.
        /// </summary>
        private void cbRateUnit_DropDownClosed(object sender, EventArgs e)
        {
            DisplayParametersOnChart0();
        }

        /// <summary>
        /// Double-clicking the rheology chart redraws it, which also resets any zoom or pan to the
        /// computed range.
        /// </summary>
        private void lcuFrictionCurves0_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DisplayParametersOnChart0();
        }

        /// <summary>
        /// A rheology row is usable only when both Np and Kvp are positive; Cp and Time are not
        /// checked here.
        /// </summary>
        private bool CheckParameters(FluidTableType.RheologyDataType rd, out string errorMsg)
        {
            errorMsg = "";
            if (rd.Np <= 0)
            {
                errorMsg = "n' <= 0!";
                return false;
            }
            if (rd.Kvp <= 0)
            {
                errorMsg = "K' <= 0!";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Plots the pressure loss over a range of flow rates for each valid rheology row, in a
        /// pipe of the diameter typed in tbDiameter. All inputs are first converted into the
        /// calculation units that the WellboreCalc routines use. The curve is computed there, and
        /// each point is converted back to the units chosen in the combos.
        /// </summary>
        private void DisplayParametersOnChart0()
        {
            lcuFrictionCurves0.ViewXY.PointLineSeries.Clear();

            lcuFrictionCurves0.Title.Text = tbFluidName.Text;
            lcuFrictionCurves0.ViewXY.XAxes[0].Title.Text = (string)cbRateUnit.SelectedItem;
            lcuFrictionCurves0.ViewXY.YAxes[0].Title.Text = (string)cbPressureLossUnit.SelectedItem;

            // With no rows the chart stays empty; only the titles are updated.
            if (fluidTemp.RheologyData.Count == 0) return;

            // An empty diameter box is filled with 3 inch expressed in the selected diameter unit,
            // so the first draw has a pipe size.
            if (string.IsNullOrEmpty(tbDiameter.Text))
            {
                double val = 3;
                unitConverter.TryCalculateValue(val, "inch", diameterUnits[cbDiameterUnit.SelectedIndex][0], out val);
                tbDiameter.Text = val.ToString();
            }
            double diameter = 0;
            // A parsable diameter is converted to the calculation diameter unit. An unparsable one
            // turns the text red and leaves the chart empty, and a zero or negative value stops
            // the draw just below.
            if (ConvertDouble.TryConvertToDouble(tbDiameter.Text, out diameter))
            {
                unitConverter.TryCalculateValue(diameter, diameterUnits[cbDiameterUnit.SelectedIndex][0],
                    BottomHoleSettings.Units.CALC_INNER_DIAMETER_UNIT, out diameter);
                tbDiameter.Foreground = Brushes.Black;
            }
            else
            {
                tbDiameter.Foreground = Brushes.Red;
                return;
            }
            if (diameter <= 0) return;

            double density = 0;
            // The density box is converted from the recorded unit to the combo's unit, normally
            // the same. It is then parsed and converted from the recorded unit to the calculation
            // unit; if it does not parse, density stays 0.
            ConvertFluidDensity(tbFluidDensity2, settings.units.DensityUnit, densityUnits[cbFluidDensityUnit.SelectedIndex][0]);
            if (ConvertDouble.TryConvertToDouble(tbFluidDensity2.Text, out double densityValue))
            {
                unitConverter.TryCalculateValue(densityValue, settings.units.DensityUnit,
                    BottomHoleSettings.Units.CALC_DENSITY_UNIT, out density);
            }

            // Rows are copied with Kvp and Cp converted to calculation units from the combo
            // selections, and Np copied as is. Time is not needed for the curve, and fluidTemp is
            // left unchanged.
            List<FluidTableType.RheologyDataType> rheologyData = new List<FluidTableType.RheologyDataType>();
            for (int i = 0; i < fluidTemp.RheologyData.Count; i++)
            {
                FluidTableType.RheologyDataType addItem = new FluidTableType.RheologyDataType();
                double value = 0;
                unitConverter.TryCalculateValue(fluidTemp.RheologyData[i].Kvp,
                    viscConsIndUnits[cbViscoIndexUnit.SelectedIndex][0],
                    BottomHoleSettings.Units.CALC_VISCOSITY_CONS_INDEX_UNIT, out value);
                addItem.Kvp = value;

                unitConverter.TryCalculateValue(fluidTemp.RheologyData[i].Cp,
                    polConcUnits[cbPolymerConcentrationUnit.SelectedIndex][0],
                    BottomHoleSettings.Units.CALC_POLYMER_CONCENTRATION_UNIT, out value);
                addItem.Cp = value;
                addItem.Np = fluidTemp.RheologyData[i].Np;
                rheologyData.Add(addItem);
            }

            // Builds 100 flow rates in the calculation flow-rate unit, starting at 0.05 with steps
            // of (20 - 0.05) / 100 = 0.1995. The last is 0.05 + 0.99 * 19.95 = 19.8005, so 20
            // itself is never reached.
            double[] points = new double[100];
            double xFrom = 0.05;
            double xTo = 20;
            for (int i = 0; i < points.Length; i++)
                points[i] = xFrom + ((double)i / points.Length) * (xTo - xFrom);

            // Axis bounds start at 1 and are replaced by the first plotted point once the first
            // series exists.
            double minX = 1;
            double maxX = 1;
            double minY = 1;
            double maxY = 1;

            // The legend shows the diameter converted back into the selected unit and rounded to 2
            // decimals, plus the 1-based row number. The number counts skipped rows too, so it
            // matches the grid row.
            double visualDiameter = 0;
            unitConverter.TryCalculateValue(diameter, BottomHoleSettings.Units.CALC_INNER_DIAMETER_UNIT,
                diameterUnits[cbDiameterUnit.SelectedIndex][0], out visualDiameter);
            string visualDiameterUnit = dictionary.ExcludeTranslation(diameterUnits[cbDiameterUnit.SelectedIndex][1], diameterUnits[cbDiameterUnit.SelectedIndex][0]);
            visualDiameter = Math.Round(visualDiameter, 2);

            for (int i = 0; i < rheologyData.Count; i++)
            {
                FluidTableType.RheologyDataType rh = rheologyData[i];
                string errorMsg = "";
                // Rows failing CheckParameters are skipped silently and get no series.
                if (CheckParameters(rh, out errorMsg))
                {
                    PointLineSeries p = new PointLineSeries();
                    p.Title.Text = visualDiameter.ToString() + " [" + visualDiameterUnit + "] (" + (i + 1).ToString() + ")";
                    SeriesPoint[] points2 = new SeriesPoint[points.Length];

                    for (int j = 0; j < points.Length; j++)
                    {
                        double flowRate = 0;
                        // X is the flow rate in the selected display unit; all computation below
                        // uses the calculation-unit value points[j].
                        unitConverter.TryCalculateValue(points[j], BottomHoleSettings.Units.CALC_VOLUME_FLOW_RATE_UNIT, rateUnits[cbRateUnit.SelectedIndex][0], out flowRate);
                        points2[j].X = flowRate;

                        // Velocity, Reynolds number and pressure drop come from WellboreCalc. The
                        // pipe is described by a single tubular point with the chosen inner
                        // diameter, the pumping mode is drill string, and 1 is passed for each of
                        // the last three pressure-drop arguments.
                        double vel = WellboreCalc.Velocity_m_s(points[j], new WellParameters.WellTubularDataPoint() { innerDiameter = diameter },
                            WellboreData.PumpingMode.drillString);
                        double re = WellboreCalc.GetReynoldsNumber(rh, diameter, vel, density);
                        double ff = WellboreCalc.FrictionFactor(re, rh.Np);

                        double pressureDropFromRDD = WellboreCalc.GetPressureDropFromRheologyData_bar_m(rh,
                            diameter, vel, density, re, 1, 1, 1);

                        double pressureDrop = 0;
                        unitConverter.TryCalculateValue(pressureDropFromRDD,
                            BottomHoleSettings.Units.CALC_PRESSURE_LOSS_UNIT,
                            pressureLossUnits[cbPressureLossUnit.SelectedIndex][0], out pressureDrop);
                        points2[j].Y = pressureDrop;
                    }
                    p.AddPoints(points2, false);
                    // Colours cycle through the 10 defaultLineColors by series count, so skipped
                    // rows leave no gaps in the colour order.
                    p.LineStyle.Color = defaultLineColors[lcuFrictionCurves0.ViewXY.PointLineSeries.Count % 10];
                    lcuFrictionCurves0.ViewXY.PointLineSeries.Add(p);

                    //current signal min/max:
                    if (lcuFrictionCurves0.ViewXY.PointLineSeries.Count == 1)
                    {
                        // The first series seeds all four bounds with its first point, replacing
                        // the initial 1s.
                        minX = p.Points[0].X;
                        maxX = p.Points[0].X;
                        minY = p.Points[0].Y;
                        maxY = p.Points[0].Y;
                    }
                    // Each bound is multiplied or divided by 10 until it covers every point, so
                    // the range is the first point's value scaled by powers of 10. Example: a
                    // first X of 0.5 sets minX and maxX to 0.5; a point at 19.8 then lifts maxX to
                    // 5 and then 50.
                    for (int k = 0; k < p.PointCount; k++)
                    {
                        SeriesPoint pt = p.Points[k];
                        while (pt.X < minX) minX /= 10.0;
                        while (pt.X > maxX) maxX *= 10.0;

                        while (pt.Y < minY) minY /= 10.0;
                        while (pt.Y > maxY) maxY *= 10.0;
                    }
                }
            }

            // Axis ranges change only when something was plotted; otherwise the previous range
            // remains.
            if(lcuFrictionCurves0.ViewXY.PointLineSeries.Count > 0)
            {
                lcuFrictionCurves0.ViewXY.XAxes[0].SetRange(minX, maxX);
                lcuFrictionCurves0.ViewXY.YAxes[0].SetRange(minY, maxY);
            }
        }

        /// <summary>
        /// Redraws the rheology chart on double click.
        /// </summary>
        private void lcuFrictionCurves_MouseDoubleClick0(object sender, MouseButtonEventArgs e)
        {
            DisplayParametersOnChart0();
        }

        /// <summary>
        /// The new empty row fails CheckParameters, so it shows in the grid but not on the chart
        /// until points 2 and 3 are filled in.
        /// </summary>
        private void btnAddFluidParameters_Friction_Click(object sender, RoutedEventArgs e)
        {
            fluidTemp.FrictionData.Add(new FluidTableType.FrictionDataType());
            RefreshList();
        }

        /// <summary>
        /// Unlike rheology, any selected row may be removed, even the last one, which leaves an
        /// empty grid and an empty chart.
        /// </summary>
        private void btnRemoveFluidParameters_Friction_Click(object sender, RoutedEventArgs e)
        {
            FluidTableType.FrictionDataType item = dgFrictionData.SelectedItem as FluidTableType.FrictionDataType;
            if (item != null)
            {
                fluidTemp.FrictionData.Remove(item);
                RefreshList();
                EnableDisableButtons();
                DisplayParametersOnChart();
            }
        }

        /// <summary>
        /// Converts diameters from the recorded unit to the new pick. The flow-rate and
        /// pressure-loss pairs use the current selections, which normally equal their recorded
        /// units, so those columns normally stay as they are. Only the diameter setting is then
        /// updated.
        /// </summary>
        private void cbDiameter_DropDownClosed(object sender, EventArgs e)
        {
            RecalculateFluidDataFr(fluidTemp, 
                settings.units.InnerDiameterUnit, diameterUnits[cbDiameter.SelectedIndex][0],
                settings.units.VolumeFlowRateUnit, rateUnits[cbP1X.SelectedIndex][0], 
                settings.units.PressureLossUnit, pressureLossUnits[cbP1Y.SelectedIndex][0]);
            settings.units.InnerDiameterUnit = diameterUnits[cbDiameter.SelectedIndex][0];
        }

        /// <summary>
        /// Friction-tab counterpart of the density unit handler, working on tbFluidDensity3.
        /// </summary>
        private void cbFluidDensityUnit2_DropDownClosed(object sender, EventArgs e)
        {
            ConvertFluidDensity(tbFluidDensity3, settings.units.DensityUnit, densityUnits[cbFluidDensityUnit2.SelectedIndex][0]);
            settings.units.DensityUnit = densityUnits[cbFluidDensityUnit2.SelectedIndex][0];
        }

        /// <summary>
        /// Whichever X combo changed, all three are set to its choice so every point's flow rate
        /// shares one unit. The rows are then converted and the unit recorded.
        /// </summary>
        private void cbPX_DropDownClosed(object sender, EventArgs e)
        {
            ComboBox cb = sender as ComboBox;
            cbP1X.SelectedIndex = cb.SelectedIndex;
            cbP2X.SelectedIndex = cb.SelectedIndex;
            cbP3X.SelectedIndex = cb.SelectedIndex;
            RecalculateFluidDataFr(fluidTemp, settings.units.InnerDiameterUnit, diameterUnits[cbDiameter.SelectedIndex][0],
                settings.units.VolumeFlowRateUnit, rateUnits[cbP1X.SelectedIndex][0], 
                settings.units.PressureLossUnit, pressureLossUnits[cbP1Y.SelectedIndex][0]);
            settings.units.VolumeFlowRateUnit = rateUnits[cbP1X.SelectedIndex][0];
        }

        /// <summary>
        /// The same for the three pressure-loss combos and the Y values.
        /// </summary>
        private void cbPY_DropDownClosed(object sender, EventArgs e)
        {
            ComboBox cb = sender as ComboBox;
            cbP1Y.SelectedIndex = cb.SelectedIndex;
            cbP2Y.SelectedIndex = cb.SelectedIndex;
            cbP3Y.SelectedIndex = cb.SelectedIndex;
            RecalculateFluidDataFr(fluidTemp, settings.units.InnerDiameterUnit, diameterUnits[cbDiameter.SelectedIndex][0],
                settings.units.VolumeFlowRateUnit, rateUnits[cbP1X.SelectedIndex][0], 
                settings.units.PressureLossUnit, pressureLossUnits[cbP1Y.SelectedIndex][0]);
            settings.units.PressureLossUnit = pressureLossUnits[cbP1Y.SelectedIndex][0];
        }

        /// <summary>
        /// Selection changes only update the remove button.
        /// </summary>
        private void dgFrictionData_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            EnableDisableButtons();
        }

        /// <summary>
        /// Redraws the friction chart as a cell edit ends; Enter and a mouse release in the grid
        /// below do the same.
        /// </summary>
        private void dgFrictionData_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            DisplayParametersOnChart();
        }

        private void dgFrictionData_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Return)
                DisplayParametersOnChart();
        }

        private void dgFrictionData_MouseUp(object sender, MouseButtonEventArgs e)
        {
            DisplayParametersOnChart();
        }

        /// <summary>
        /// Points 2 and 3 are required, with positive values and P3X greater than P2X; Y values
        /// need not increase. Point 1 is optional and checked only when both its values are
        /// nonzero; then P2X must exceed P1X. Example: P1 (0, 0), P2 (100, 5), P3 (200, 12) passes
        /// and plots two points; P1 (150, 3) with the same P2 fails with "P2X &lt;= P1X!".
        /// </summary>
        private bool CheckParameters(FluidTableType.FrictionDataType fr, out string errorMsg)
        {
            errorMsg = "";
            if (fr.Diameter <= 0)
            {
                errorMsg = dictionary.Translate("Diameter") + " <= 0!";
                return false;
            }
            if (fr.P2X <= 0)
            {
                errorMsg = "P2X <= 0!";
                return false;
            }
            if (fr.P2Y <= 0)
            {
                errorMsg = "P2Y <= 0!";
                return false;
            }
            if (fr.P3X <= 0)
            {
                errorMsg = "P3X <= 0!";
                return false;
            }
            if (fr.P3Y <= 0)
            {
                errorMsg = "P3Y <= 0!";
                return false;
            }
            if (fr.P3X <= fr.P2X)
            {
                errorMsg = "P3X <= P2X!";
                return false;
            }
            if (fr.P1X != 0 && fr.P1Y != 0)
            {
                if (fr.P2X <= fr.P1X)
                {
                    errorMsg = "P2X <= P1X!";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Draws each valid friction row as a 2- or 3-point line straight from its stored values.
        /// Those values are already in the units the combos show, so nothing is converted here.
        /// </summary>
        private void DisplayParametersOnChart()
        {
            lcuFrictionCurves.ViewXY.PointLineSeries.Clear();

            lcuFrictionCurves.Title.Text = tbFluidName.Text;
            lcuFrictionCurves.ViewXY.XAxes[0].Title.Text = cbP1X.SelectedItem as string;
            lcuFrictionCurves.ViewXY.YAxes[0].Title.Text = cbP1Y.SelectedItem as string;

            if (fluidTemp.FrictionData.Count == 0) return;

            // Bounds start at 1 and are never reset to a data point, so they end on powers of 10.
            // Example: X values 150 and 300 give minX 1 and maxX 1000; a Y of 0.02 brings minY to
            // 0.01.
            double minX = 1;
            double maxX = 1;
            double minY = 1;
            double maxY = 1;
            for (int i = 0; i < fluidTemp.FrictionData.Count; i++)
            {
                FluidTableType.FrictionDataType item = fluidTemp.FrictionData[i];
                string errorMsg = "";
                if (CheckParameters(item, out errorMsg))
                {
                    PointLineSeries p = new PointLineSeries();
                    // The legend text is the row's diameter followed by the selected diameter
                    // unit.
                    p.Title.Text = item.Diameter.ToString() + " [" + (string)cbDiameter.SelectedItem + "]";

                    SeriesPoint[] points = null;
                    // Point 1 is drawn only when both its values are positive; otherwise the line
                    // runs from point 2 to point 3.
                    if (item.P1X > 0 && item.P1Y > 0)
                        points = new SeriesPoint[3];
                    else
                        points = new SeriesPoint[2];

                    if (points != null)
                    {
                        if(points.Length > 2)
                        {
                            points[0].X = item.P1X;
                            points[0].Y = item.P1Y;
                            points[1].X = item.P2X;
                            points[1].Y = item.P2Y;
                            points[2].X = item.P3X;
                            points[2].Y = item.P3Y;
                        }
                        else
                        {
                            points[0].X = item.P2X;
                            points[0].Y = item.P2Y;
                            points[1].X = item.P3X;
                            points[1].Y = item.P3Y;
                        }

                        p.AddPoints(points, false);
                        // Colours cycle by series count here as well, so skipped rows leave no
                        // gap.
                        p.LineStyle.Color = defaultLineColors[lcuFrictionCurves.ViewXY.PointLineSeries.Count % 10];
                        lcuFrictionCurves.ViewXY.PointLineSeries.Add(p);

                        //current signal min/max:
                        for (int j = 0; j < p.PointCount; j++)
                        {
                            SeriesPoint pt = p.Points[j];
                            while (pt.X < minX) minX /= 10.0;
                            while (pt.X > maxX) maxX *= 10.0;

                            while (pt.Y < minY) minY /= 10.0;
                            while (pt.Y > maxY) maxY *= 10.0;
                        }
                    }
                }
            }

            if (lcuFrictionCurves.ViewXY.PointLineSeries.Count > 0)
            {
                lcuFrictionCurves.ViewXY.XAxes[0].SetRange(minX, maxX);
                lcuFrictionCurves.ViewXY.YAxes[0].SetRange(minY, maxY);
            }
        }

        /// <summary>
        /// Double-clicking the friction chart redraws it from the grid, resetting any zoom or pan
        /// to the computed range.
        /// </summary>
        private void lcuFrictionCurves_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DisplayParametersOnChart();
        }

        /// <summary>
        /// Builds one chart with logarithmic X and Y axes spanning 0.1 to 1000 and dotted major and
        /// minor grids. The legend sits top centre without checkboxes. Zoom is on the primary
        /// button, pan on the secondary, plus wheel and multi-touch zoom. The legend box and both
        /// axes at index 0 are replaced by new objects, which later code addresses by index 0.
        /// </summary>
        private LightningChart CreateChart()
        {
            LightningChart lc = new LightningChart();
            lc.ColorTheme = ColorTheme.Light;
            lc.Background = Brushes.Transparent;
            lc.Title.Visible = true;
            lc.Title.Color = Colors.Black;

            lc.Title.AllowUserInteraction = false;

            //allow drag: don't allow at all:
            lc.Title.AllowDragging = false;
            lc.Margin = new Thickness(10, 10, 10, 0);

            //chart background:
            lc.ChartBackground.Color = Color.FromArgb(255, 240, 240, 240);
            lc.ChartBackground.GradientFill = GradientFill.Solid;

            //rendering:
            lc.ChartRenderOptions.DeviceType = (RendererDeviceType)mainData.ChartRenderOption;

            // Graph back color without Gradient:
            lc.ViewXY.Border.Color = Colors.LightGray;
            lc.ViewXY.GraphBackground.Color = Colors.White;
            lc.ViewXY.GraphBackground.GradientColor = Colors.White;

            //pan and zoom:
            lc.ViewXY.ZoomPanOptions.DevicePrimaryButtonAction = UserInteractiveDeviceButtonAction.Zoom;
            lc.ViewXY.ZoomPanOptions.DeviceSecondaryButtonAction = UserInteractiveDeviceButtonAction.Pan;
            lc.ViewXY.ZoomPanOptions.WheelZooming = WheelZooming.Both;
            lc.ViewXY.ZoomPanOptions.MultiTouchZoomEnabled = true;

            //legend box:
            lc.ViewXY.LegendBoxes[0] = new LegendBoxXY();
            lc.ViewXY.LegendBoxes[0].Visible = true;
            lc.ViewXY.LegendBoxes[0].Position = LegendBoxPositionXY.TopCenter;
            lc.ViewXY.LegendBoxes[0].Layout = LegendBoxLayout.Grid;
            lc.ViewXY.LegendBoxes[0].ShowCheckboxes = false;

            //X-Axis
            lc.ViewXY.XAxes[0] = new AxisX();
            lc.ViewXY.XAxes[0].Visible = true;
            lc.ViewXY.XAxes[0].AxisColor = Colors.Black;
            lc.ViewXY.XAxes[0].LabelsColor = Colors.Black;
            lc.ViewXY.XAxes[0].ValueType = AxisValueType.Number;
            // This starting range holds until a draw sets a range from the data.
            lc.ViewXY.XAxes[0].Minimum = 0.1;
            lc.ViewXY.XAxes[0].Maximum = 1000;
            lc.ViewXY.XAxes[0].AutoFormatLabels = true;
            lc.ViewXY.XAxes[0].ScrollMode = XAxisScrollMode.None;
            lc.ViewXY.XAxes[0].ScaleType = ScaleType.Logarithmic;
            lc.ViewXY.XAxes[0].LabelsNumberFormat = "0.########";
            lc.ViewXY.XAxes[0].PanningEnabled = true;
            lc.ViewXY.XAxes[0].AllowUserInteraction = true;
            lc.ViewXY.XAxes[0].AllowScrolling = true;
            lc.ViewXY.XAxes[0].MinorDivCount = 9;
            lc.ViewXY.XAxes[0].MajorGrid.Color = Colors.Gray;
            lc.ViewXY.XAxes[0].MajorGrid.Visible = true;
            lc.ViewXY.XAxes[0].MajorGrid.Pattern = LinePattern.Dot;
            lc.ViewXY.XAxes[0].MinorGrid.Color = Colors.Gray;
            lc.ViewXY.XAxes[0].MinorGrid.Visible = true;
            lc.ViewXY.XAxes[0].MinorGrid.Pattern = LinePattern.Dot;

            // X-Axis Title:
            lc.ViewXY.XAxes[0].Title.Color = Colors.Black;
            lc.ViewXY.XAxes[0].Title.AllowDragging = false;
            lc.ViewXY.XAxes[0].Title.VerticalAlign = XAxisTitleAlignmentVertical.On_ScaleOutwards;
            lc.ViewXY.XAxes[0].Title.HorizontalAlign = XAxisTitleAlignmentHorizontal.Center;

            //Y-Axis
            lc.ViewXY.YAxes[0] = new AxisY();
            lc.ViewXY.YAxes[0].Visible = true;
            lc.ViewXY.YAxes[0].AxisColor = Colors.Black;
            lc.ViewXY.YAxes[0].LabelsColor = Colors.Black;
            lc.ViewXY.YAxes[0].Minimum = 0.1;
            lc.ViewXY.YAxes[0].Maximum = 1000;
            lc.ViewXY.YAxes[0].ScaleType = ScaleType.Logarithmic;

            lc.ViewXY.YAxes[0].LabelsNumberFormat = "0.########";
            lc.ViewXY.YAxes[0].LabelsVisible = true;
            lc.ViewXY.YAxes[0].AutoFormatLabels = true;
            lc.ViewXY.YAxes[0].ZoomingEnabled = true;
            lc.ViewXY.YAxes[0].PanningEnabled = true;
            lc.ViewXY.YAxes[0].AllowScaling = true;
            lc.ViewXY.YAxes[0].AllowUserInteraction = true;
            lc.ViewXY.YAxes[0].AllowScrolling = true;
            lc.ViewXY.YAxes[0].MinorDivCount = 9;
            lc.ViewXY.YAxes[0].MajorGrid.Color = Colors.Gray;
            lc.ViewXY.YAxes[0].MajorGrid.Visible = true;
            lc.ViewXY.YAxes[0].MajorGrid.Pattern = LinePattern.Dot;
            lc.ViewXY.YAxes[0].MinorGrid.Color = Colors.Gray;
            lc.ViewXY.YAxes[0].MinorGrid.Visible = true;
            lc.ViewXY.YAxes[0].MinorGrid.Pattern = LinePattern.Dot;
            lc.ViewXY.YAxes[0].ScaleNibs.Color = Colors.Transparent;
            lc.ViewXY.YAxes[0].MajorDivTickStyle.Color = Colors.Black;
            lc.ViewXY.YAxes[0].MajorDivTickStyle.Visible = true;
            lc.ViewXY.YAxes[0].MajorDivTickStyle.Alignment = LightningChartLib.WPF.Charting.Alignment.Edge;
            lc.ViewXY.YAxes[0].MinorDivTickStyle.Color = Colors.Transparent;

            // Y-Axis Title:
            lc.ViewXY.YAxes[0].Title.Color = Colors.Black;
            lc.ViewXY.YAxes[0].Title.Angle = 90;
            lc.ViewXY.YAxes[0].Title.AllowDragging = false;
            lc.ViewXY.YAxes[0].Title.HorizontalAlign = YAxisTitleAlignmentHorizontal.Center;
            lc.ViewXY.YAxes[0].Title.VerticalAlign = YAxisTitleAlignmentVertical.On_ScaleOutwards;

            return lc;
        }

        /// <summary>
        /// Ten colours, matching the modulo 10 used when colouring series. The array is static and
        /// shared by both charts of every dialog instance.
        /// </summary>
        public static System.Windows.Media.Color[] defaultLineColors = new System.Windows.Media.Color[] {
                Colors.Red, Colors.Green, Colors.Blue, Colors.Violet, Colors.Orange,
                Colors.Brown, Colors.Black, Colors.DeepPink,
                Colors.Coral, Colors.LightGreen};
    }
}
