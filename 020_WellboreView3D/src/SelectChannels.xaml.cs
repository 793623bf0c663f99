/*
 * Lets the user pick a database job and map its recorded channels to the fixed inputs of a BHC
 * calculation (three fields) or a BHP calculation (eight fields), plus any number of extra
 * concentration fields. The caller builds the dialog with its current selection and LDData, then
 * calls ShowWindow, which blocks until the window closes. Window_Loaded forces a job choice when
 * none, or a simulation job, is selected; LoadChannelList then builds the fields from
 * ldData.channelList and bottomHoleSettings. On OK, btnOK_Click validates the fields, writes the
 * choices back into ldData and sets settingsChanged whenever a stored value differs; ShowWindow
 * reports all of this through its out parameters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using dmslib;
using dct;

namespace WellboreView3D
{
    /// <summary>
    /// Kanavalistan kiireikkuna avautuva ikkuna
    /// </summary>
    public partial class SelectChannels : Window
    {
        #region Local Variables

        /// <summary>
        /// Valittu LDData tietue, omitaan nyt täällä eikä kopioida. Vanha valinta muuttuja suunniteltu poistattavaksi (jos lasketaan että SelectChannels sulkeutuu aina tallentaen) .
        /// </summary>
        LDData ldData = null;
        /// <summary>
        /// Valitun tietokannan indeksi dbList -listassa.
        /// </summary>
        int selectedDbIndex = -1;
        /// <summary>
        /// Valitun tietokannan sisältämän keikan indeksi tietokannan keikka listassa.
        /// </summary>
        int selectedJobIndex = -1;
        /// <summary>
        /// Tietokantalista, sisältää tällä hetkellä myös UNDEFINEDin eli valitsematta tietokannan kylkeen.
        /// </summary>
        private List<dmslib.DatabaseType> dbList;
        /// <summary>
        /// Tosi, jos ikkuna suljettiin OK-painikkeella.
        /// </summary>
        private bool done = false;
        /// <summary>
        /// Palvelimen IP osoitteet.
        /// </summary>
        private List<dmslib.ServerIpAndPortType> serverList = null;
        /// <summary>
        /// BHC/BHP.
        /// </summary>
        MainWindow.Modes mode = MainWindow.Modes.BHC;
        /// <summary>
        /// Annetaan tieto mainWindowlle halutaanko asetukset tallentaa.
        /// </summary>
        bool settingsChanged = false;
        /// <summary>
        /// Lista johon kerätään ainoastaan kiinnostavat channelit talteen.
        /// </summary>
        List<dmslib.ChannelViewType> concentrations = new List<ChannelViewType>();
        /// <summary>
        /// MainData, sisältää asetustiedostoa muokatessa muokkaukset Herccostuksien ym suhteen.
        /// </summary>
        dmslib.MainData mainData;
        /// <summary>
        /// Kielivalinnat.
        /// </summary>
        dct.LngDictionary dictionary = null;
        /// <summary>
        /// BHC:ssä alustus.
        /// </summary>
        bool useModifiedData = false;
        /// <summary>
        /// Jos wellboreview.exe argumenttina /demo, estetään database ja
        /// kuperkeikan valinta.
        /// </summary>
        bool demoMode = false;
        /// <summary>
        /// Mittayksiköt.
        /// </summary>
        dmslib.UnitConverter unitConverter;

        #endregion

        #region Constructor

        /// <summary>
        /// Konstruktori.
        /// </summary>
        /// <param name="dbList">Saatavilla olevien tietokantojen lista.</param>
        /// <param name="ldData">Valitun kanavan sisältö.</param>
        /// <param name="mainData">Paikalliset palvelinten osoitteet.</param>
        /// <param name="serverList">Lista palvelimen ipnumeroista, jota muokataan paikallista listaa varten.</param>
        /// <param name="selectedDbIndex">Valitun tietokannan indeksi dbList listassa.</param>
        /// <param name="selectedJobIndex">Valitun jobin indeksi tietokannassa.</param>
        /// <param name="dictionary">Kielivalinnat.</param>
        /// <param name="mode">BHC/BHP.</param>
        /// <param name="demoMode">/demo käytetty starttiargumenttina, dbLIst tulee jo valmiina, eikä dbLista tarvitse kyseenalaistaa.</param>
        public SelectChannels(List<dmslib.DatabaseType> dbList, dmslib.LDData ldData, dmslib.MainData mainData, System.Collections.Generic.List<dmslib.ServerIpAndPortType> serverList, int selectedDbIndex, int selectedJobIndex, bool useModifiedData, dct.LngDictionary dictionary, MainWindow.Modes mode, bool demoMode, UnitConverter unitConverter)
        {
            // The caller's lists and settings objects are kept as given: ldData is read and
            // written through this field by CheckChannelList, LoadChannelList and btnOK_Click, and
            // ChooseJob may replace dbList with the list returned by the job chooser.
            this.dbList = dbList;
            this.ldData = ldData;
            this.mainData = mainData;
            this.serverList = serverList;
            this.selectedDbIndex = selectedDbIndex;
            this.selectedJobIndex = selectedJobIndex;
            this.dictionary = dictionary;
            this.mode = mode;
            this.demoMode = demoMode;

            InitializeComponent();

            // The checkbox exists only after InitializeComponent. useModifiedData keeps the
            // initial value so that ShowWindow can tell whether the user changed it.
            this.useModifiedData = useModifiedData;
            cbUseModifiedData.IsChecked = useModifiedData;

            // BHC shows three fixed fields instead of eight, so the window is made shorter than
            // the 700 set in XAML.
            if (mode == MainWindow.Modes.BHC)
                this.Height = 500;


            // In demo mode ChooseJob picks the job by itself, so the job box is disabled and its
            // MouseDown never opens the database chooser.
            if(demoMode)
                tbJob.IsEnabled = false;
            
            this.unitConverter = unitConverter;
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Settings huolehtii välttämättä data saattaa tulla "modoidusta" UseModifitedData lippu benassa (lisähässäkkä
        /// rewrite istanceen mahomassa).
        /// </summary>
        /// <param name="selectedDbIndex">Valitun tietokannan indeksi dbList -listassa.</param>
        /// <param name="selectedJobIndex">Valitun jobin indeksi tietokannassa.</param>
        /// <param name="useModifiedData">Modoidutdata lipun valinta.</param>
        /// <param name="settingsChanged">Indikoi onko settingsejä muokattu, muuten ei tarvitse lennossa muuttaa, jos menee OK.</param>
        /// <param name="concentrations">Palautettava channel lista, jossa nyt on myös slurryVolume, eri muodossa kuin ennen.</param>
        /// <returns>Indikoi tieto, jos painettu OK nappia, jota koodissa kutsutaan done nimiseksi tilanmuuttujasta.</returns>
        public bool ShowWindow(out int selectedDbIndex, out int selectedJobIndex, out bool useModifiedData, out bool settingsChanged, out List<dmslib.ChannelViewType> concentrations)
        {
            // ShowDialog blocks until the window closes, whether through OK or any other way, so
            // everything below reads the final state of the dialog.
            ShowDialog(); // wait for the event OKClick              
            selectedDbIndex = this.selectedDbIndex;
            selectedJobIndex = this.selectedJobIndex;
            // A change of the modified-data checkbox counts as a settings change, even though
            // btnOK_Click itself never looks at the checkbox.
            if (cbUseModifiedData.IsChecked.Value != this.useModifiedData)
                this.settingsChanged = true;
            useModifiedData = cbUseModifiedData.IsChecked.Value;
            settingsChanged = this.settingsChanged;
            concentrations = this.concentrations;

            // done is set only by btnOK_Click after validation, so closing the window any other
            // way returns false, yet the selected indices, flag and concentrations above are still
            // handed out.
            return done;
        }


        #endregion

        #region Events
        /// <summary>
        /// Ikkuna avataan. Mikäli serverlist on tyhjä, lopetetaan.
        /// Mikäli keikkaa ei ole valittu tai valittu keikka on simulaatio, valitaan keikka.
        /// Näytetään valitun keikan nimi ja ladataan kanavat ruudulle.
        /// </summary>
        /// <param name="sender">Kutsuja.</param>
        /// <param name="e">Eventargs.</param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Without any server there is nothing to choose from, so the window stays empty: no
            // job is chosen and no channel fields are built.
            if (serverList.Count == 0)
                return;

            // A missing selection, or a job marked as a simulation, makes the job chooser open at
            // once. If that choice is cancelled, ChooseJob restores the old indices, so a
            // simulation job then stays selected.
            if (selectedDbIndex == -1 || selectedJobIndex == -1)
            {
                ChooseJob();
            }
            else
            {
                if (dbList[selectedDbIndex].jobList[selectedJobIndex].isJobSimulation)
                    ChooseJob();
            }

            // Only a complete selection has a name to show. ChooseJob also sets this text, so this
            // line matters mainly when ChooseJob was skipped.
            if (selectedDbIndex != -1 && selectedJobIndex != -1)
            {
                // näin monesko tietokanta ja keikka, mikäli jobindeksin getter kaatuu nullin takia.
                tbJob.Text = dbList[selectedDbIndex].jobList[selectedJobIndex].name;
            }

            EnableDisableButtons();
            // LoadChannelList builds fields only while icChannels is empty, so the fields are
            // created once per window; later job changes go through ChooseJob instead.
            LoadChannelList();
        }

        /// <summary>
        /// Tarkistetaan onko valitulle keikalle jo olemassa laskentataulu ja varoitetaan käyttäjää.
        /// </summary>
        private void CheckIfTableExists()
        {
            bool tableExists = false;
            // Both branches build a DB for the selected database's server and look for the table
            // named from the job identifier and the mode tag. An existing table only brings up a
            // warning and never blocks the choice. The method indexes dbList directly, so it is
            // called only with a complete selection.
            if (mode == MainWindow.Modes.BHC)
            {
                DB db = new DB(DB.GetConnectionString(dbList[selectedDbIndex].ip, mainData), mainData);
                db.CheckIfTableExists(DB.GetDataTableName(dbList[selectedDbIndex].jobList[selectedJobIndex].identifier, "BHC"), ref tableExists);
                if (tableExists)
                    MessageBox.Show(dictionary.Translate("CalculationsForTheJobAlreadyExist!"), dictionary.Translate("Warning"));
            }
            else if (mode == MainWindow.Modes.BHP)
            {
                DB db = new DB(DB.GetConnectionString(dbList[selectedDbIndex].ip, mainData), mainData);
                db.CheckIfTableExists(DB.GetDataTableName(dbList[selectedDbIndex].jobList[selectedJobIndex].identifier, "BHP"), ref tableExists);
                if (tableExists)
                    MessageBox.Show(dictionary.Translate("CalculationsForTheJobAlreadyExist!"), dictionary.Translate("Warning"));
            }
        }

        /// <summary>
        /// Ikkuna suljetaan.
        /// </summary>
        /// <param name="sender">Tapahtuman kutsuja.</param>
        /// <param name="e">Argumentit.</param>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
        }

        /// <summary>
        /// Haetaan keikka aineisto.
        /// </summary>
        /// <param name="sender">Kutsuja.</param>
        /// <param name="e">Parametrit.</param>
        private void tbJob_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the job box reopens the chooser at any time, so ChooseJob must also handle
            // a job change after the channel fields exist.
            ChooseJob();
        }

        /// <summary>
        /// Valitaan keikka. Jos valinta peruttiin, palautetaan edellinen valinta.
        /// </summary>
        private void ChooseJob()
        {
            // The old indices let a cancelled choice be undone, and they let the code below detect
            // a real change.
            int selectedDbIndexOld = selectedDbIndex;
            int selectedJobIndexOld = selectedJobIndex;

            if (!demoMode)
            {
                ReadDatabases window = new ReadDatabases(dbList, serverList, mainData, dictionary);
                // ReadDatabases may return an updated database list, which replaces dbList. An
                // index of -1 in either out value means nothing was chosen.
                dbList = window.ShowWindow(this, true, false, false, out selectedDbIndex, out selectedJobIndex);
            }
            else
            {
                // Demo mode always takes the last job of the first database, without asking the
                // user.
                selectedDbIndex = 0;
                selectedJobIndex = dbList[0].jobList.Count - 1;
            }

            // Example: the old selection is (1, 4) and the chooser is cancelled, returning (-1,
            // -1). The indices go back to (1, 4), and the check below sees no change.
            if (selectedDbIndex == -1 || selectedJobIndex == -1)
            {
                selectedDbIndex = selectedDbIndexOld;
                selectedJobIndex = selectedJobIndexOld;
            }

            if (selectedDbIndex != selectedDbIndexOld || selectedJobIndex != selectedJobIndexOld)
            {
                // CheckChannelList resolves the stored channels against the new job. If any of
                // them is missing there, it empties ldData.channelList.
                CheckChannelList();
                settingsChanged = true;
                // Existing fields are pointed at the new job. Their channels are cleared only when
                // the stored list was emptied, so a full match keeps every field's selection. On
                // the first load there are no fields yet, and this loop does nothing.
                foreach (ucChannelField ch in icChannels.Items)
                {
                    if (ldData.channelList.Count == 0)
                        ch.Channel = null;
                    ch.SelectedDbIndex = selectedDbIndex;
                    ch.SelectedJobIndex = selectedJobIndex;                  
                }
            }
            if (selectedDbIndex != -1 && selectedJobIndex != -1)
            {
                // näin monesko tietokanta ja keikka, mikäli jobindeksin getter kaatuu nullin takia.
                tbJob.Text = dbList[selectedDbIndex].jobList[selectedJobIndex].name;
                // The warning appears after every choice that ends with a complete selection,
                // including a cancelled choice that kept the old job.
                CheckIfTableExists();
            }
            else
            {
                // This is reached only when there was no complete selection before the choice and
                // there is none now.
                tbJob.Text = "";
            }
                // Rechecks the modified-data checkbox against the stop time of the chosen job.
                EnableDisableButtons();          
        }

        /// <summary>
        /// Check channel list.
        /// </summary>
        private void CheckChannelList()
        {
            // Matches each stored channel to the selected job, first by unit connection and then
            // by channel name, and stamps the server IP, job identifier and job name onto every
            // match. It checks every job, whether or not its units are already loaded. The units,
            // and each unit's channels, are read from the database on first use and cached in
            // dbList. Whenever ldData.channelList is non-empty, this relies on valid selected
            // indices.
            if (ldData.channelList.Count > 0)
            {
                DB db = new DB(DB.GetConnectionString(dbList[selectedDbIndex].ip, mainData), mainData);
                if (dbList[selectedDbIndex].jobList[selectedJobIndex].unitList.Count == 0)
                    dbList[selectedDbIndex].jobList[selectedJobIndex].unitList = db.ReadUnitList(dbList[selectedDbIndex].jobList[selectedJobIndex].identifier, dictionary);
                // Stored channels are checked in order. Earlier matches keep their new stamps
                // even if a later channel fails.
                for (int i = 0; i < ldData.channelList.Count; i++)
                {
                    int unitIndex = dbList[selectedDbIndex].jobList[selectedJobIndex].unitList.FindIndex(delegate(UnitType x)
                    {
                        return x.connection == ldData.channelList[i].unitConnection;
                    });
                    int channelIndex = -1;
                    if (unitIndex != -1)
                    {
                        // Only this unit's channels are read, and only when they are not
                        // cached yet.
                        if (dbList[selectedDbIndex].jobList[selectedJobIndex].unitList[unitIndex].channelList.Count == 0)
                            dbList[selectedDbIndex].jobList[selectedJobIndex].unitList[unitIndex].channelList = db.ReadChannelList(
                             dbList[selectedDbIndex].jobList[selectedJobIndex].identifier, dbList[selectedDbIndex].jobList[selectedJobIndex].unitList[unitIndex].connection, dictionary);

                        channelIndex = dbList[selectedDbIndex].jobList[selectedJobIndex].unitList[unitIndex].channelList.FindIndex(delegate(ChannelType x)
                        {
                            return x.name == ldData.channelList[i].channelName;
                        });
                        if (channelIndex != -1)
                        {
                            ldData.channelList[i].serverIp = dbList[selectedDbIndex].ip;
                            ldData.channelList[i].identifier = dbList[selectedDbIndex].jobList[selectedJobIndex].identifier;
                            ldData.channelList[i].jobName = dbList[selectedDbIndex].jobList[selectedJobIndex].name;
                        }
                    }
                    // One unresolved channel throws away the whole stored mapping. Example: of
                    // three stored channels, the second names a unit connection that is not in
                    // the job. The first channel is stamped, then the list is cleared and the
                    // loop stops, so every field starts empty.
                    if (unitIndex == -1 || channelIndex == -1)
                    {
                        ldData.channelList.Clear();
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Fetch channel list.
        /// </summary>
        private void LoadChannelList()
        {
            // Runs CheckChannelList first, so the fields are filled from a list already resolved
            // against the current job.
            CheckChannelList();

            if (mode == MainWindow.Modes.BHC)
            {
                if (icChannels.Items.Count == 0)
                {
                    // channelCount walks ldData.channelList in step with the fields. A field takes
                    // the next stored channel only when it will use a recorded channel, which
                    // mirrors btnOK_Click, where only fields without a selected alternative add
                    // their channel. Example in BHC with CalculateProppantTotal true and four
                    // stored channels: SlurryTotal takes [0], ProppantConcentration takes [1],
                    // ProppantTotal takes none, and [2] and [3] become extra concentration fields.
                    int channelCount = 0;
                    // The index of the next field, 0 to 2, decides its role; btnOK_Click reads the
                    // fields back by the same indices.
                    while (icChannels.Items.Count < 3)
                    {
                        ucChannelField ucChannel = new ucChannelField(this, mainData, dbList, selectedDbIndex, selectedJobIndex, dictionary, unitConverter);            // viiva välissä, kaikki on sama aluksi.
                        if (icChannels.Items.Count == 0) // BHC first channel
                        {
                            ucChannel.ChannelName = dictionary.Translate("SlurryTotal"); // total slurry volume.
                            ucChannel.EnableAlternativeOption = false; // no calculate option. default: false.
                            ucChannel.UnitFilter = "volume";
                            if (channelCount < ldData.channelList.Count)
                                ucChannel.Channel = ldData.channelList[channelCount++];
                        }
                        else if (icChannels.Items.Count == 1) // BHC second channel.
                        {
                            ucChannel.ChannelName = dictionary.Translate("ProppantConcentration");
                            ucChannel.EnableAlternativeOption = false; // no calculate option. default: false.
                            ucChannel.UnitFilter = "density";
                            if (channelCount < ldData.channelList.Count)
                                ucChannel.Channel = ldData.channelList[channelCount++];
                            ucChannel.EnableFilter = true;
                            // The stored filter is shown only on this field, and btnOK_Click reads
                            // it back from index 1.
                            ucChannel.Filter = ldData.bottomHoleSettings.ProppantConcentrationFilter;
                        }
                        else if (icChannels.Items.Count == 2) // BHC third channel
                        {
                            ucChannel.ChannelName = dictionary.Translate("ProppantTotal");
                            ucChannel.EnableAlternativeOption = true; // enable calculate checkbox. default: true.
                            ucChannel.UnitFilter = "weight and mass";
                            ucChannel.AlternativeOptionText = dictionary.Translate("CalculateFromProppantProperties");
                            // When the total is calculated from proppant properties, no stored
                            // channel belongs to this field, so channelCount does not move on.
                            if (ldData.bottomHoleSettings.CalculateProppantTotal == false)
                            {
                                ucChannel.AlternativeOptionIsSelected = false; // default: true.
                                if (channelCount < ldData.channelList.Count)
                                    ucChannel.Channel = ldData.channelList[channelCount++];
                            }
                            else
                                ucChannel.AlternativeOptionIsSelected = true; // default: true.
                        }

                        AddChannel(ucChannel);
                    }
                    // channelit viereillä samanväristä tausta valikolle EO: Nyt varmistettu riippumatta siitä miten globaalivaro.
                    while (channelCount < ldData.channelList.Count)
                    {
                        AddChannel(ldData.channelList[channelCount++], false);
                    }
                }
            }
            else // mode == MainWindow.Modes.BHP
            {
                if (icChannels.Items.Count == 0)
                {
                    int channelCount = 0;
                    // BHP uses eight fixed fields in this order, and btnOK_Click relies on the
                    // same indices 0 to 7.
                    while (icChannels.Items.Count < 8)
                    {
                        ucChannelField ucChannel = new ucChannelField(this, mainData, dbList, selectedDbIndex, selectedJobIndex, dictionary, unitConverter);            // viiva välissä, kaikki on sama aluksi.
                        if (icChannels.Items.Count == 0) // BHP first channel
                        {
                            ucChannel.ChannelName = dictionary.Translate("SlurryTotal"); // total slurry volume.
                            ucChannel.EnableAlternativeOption = false; // no calculate option. default: false.
                            ucChannel.UnitFilter = "volume";
                            if (channelCount < ldData.channelList.Count)
                                ucChannel.Channel = ldData.channelList[channelCount++];
                        }
                        else if (icChannels.Items.Count == 1) // BHP second channel
                        {
                            ucChannel.ChannelName = dictionary.Translate("CurrentStage");// stage
                            ucChannel.EnableAlternativeOption = true; // enable calculate checkbox. default: true.
                            ucChannel.UnitFilter = "-";
                            ucChannel.AlternativeOptionText = dictionary.Translate("FromPumpingSchedule");
                            // With the stage taken from the pumping schedule, this field has no
                            // recorded channel and channelCount is left unchanged.
                            if (ldData.bottomHoleSettings.StageFromPumpingSchedule == false)
                            {
                                ucChannel.AlternativeOptionIsSelected = false; // default: true.
                                if (channelCount < ldData.channelList.Count)
                                    ucChannel.Channel = ldData.channelList[channelCount++];
                            }
                            else
                                ucChannel.AlternativeOptionIsSelected = true; // default: true.
                        }
                         else if (icChannels.Items.Count == 2) // BHP third channel
                        {
                            ucChannel.ChannelName = dictionary.Translate("ProppantConcentration");
                            ucChannel.UnitFilter = "density";
                            ucChannel.EnableFilter = true;
                            // This field is set to the Explicit alternative mode and offers two
                            // alternatives: taking the value from the pumping schedule, or
                            // calculating it from slurry density.
                            ucChannel.AlternativeMode = ucChannelField.AlternativeModes.Explicit;
                            ucChannel.EnableAlternativeOption = true;
                            ucChannel.AlternativeOptionText = dictionary.Translate("FromPumpingSchedule");
                            ucChannel.EnableAlternativeOption2 = true;
                            ucChannel.AlternativeOptionText2 = dictionary.Translate("CalculateFromSlurryDensity");
                            // A stored channel is taken only when neither alternative is stored as
                            // selected. This matches btnOK_Click, which keeps the channel only
                            // when both boxes are cleared.
                            if (ldData.bottomHoleSettings.ProppantConcFromPumpingSchedule == false && ldData.bottomHoleSettings.ProppantConcFromSlurryDensity == false)
                            {
                                if (channelCount < ldData.channelList.Count)
                                    ucChannel.Channel = ldData.channelList[channelCount++];
                            }
                            // Both flags are copied in every case, so a field that took a stored
                            // channel shows both boxes cleared.
                            ucChannel.AlternativeOptionIsSelected = ldData.bottomHoleSettings.ProppantConcFromPumpingSchedule;
                            ucChannel.AlternativeOptionIsSelected2 = ldData.bottomHoleSettings.ProppantConcFromSlurryDensity;
                            ucChannel.Filter = ldData.bottomHoleSettings.ProppantConcentrationFilter;
                        }
                         else if (icChannels.Items.Count == 3) // BHP fourth channel
                        {
                            ucChannel.ChannelName = dictionary.Translate("ProppantTotal");
                            ucChannel.EnableAlternativeOption = true; // enable calculate checkbox. default: true.
                            ucChannel.UnitFilter = "weight and mass";
                            ucChannel.AlternativeOptionText = dictionary.Translate("CalculateFromProppantProperties");
                            if (ldData.bottomHoleSettings.CalculateProppantTotal == false)
                            {
                                ucChannel.AlternativeOptionIsSelected = false; // default: true.
                                if (channelCount < ldData.channelList.Count)
                                    ucChannel.Channel = ldData.channelList[channelCount++];
                            }
                            else
                                ucChannel.AlternativeOptionIsSelected = true; // default: true.
                        }
                        else if (icChannels.Items.Count == 4) // BHP fifth channel
                        {
                            ucChannel.ChannelName = dictionary.Translate("TubingPressure");
                            ucChannel.EnableAlternativeOption = false; // no calculate option. default: false.
                            ucChannel.UnitFilter = "pressure";
                            if (channelCount < ldData.channelList.Count)
                                ucChannel.Channel = ldData.channelList[channelCount++];
                            ucChannel.EnableFilter = true;
                            ucChannel.Filter = ldData.bottomHoleSettings.SurfacePressureFilter;
                        }
                        else if (icChannels.Items.Count == 5) // BHP sixth channel
                        {
                            ucChannel.ChannelName = dictionary.Translate("AnnulusPressure");
                            ucChannel.EnableAlternativeOption = true; // enable simulate checkbox.
                            ucChannel.UnitFilter = "pressure";
                            ucChannel.AlternativeOptionText = dictionary.Translate("Simulate");
                            // The alternative here is labelled Simulate and is stored as
                            // UseConstantAnnullusPressure. When it is set, no stored channel is
                            // taken.
                            if (ldData.bottomHoleSettings.UseConstantAnnullusPressure == false)
                            {
                                ucChannel.AlternativeOptionIsSelected = false; // default: true.
                                if (channelCount < ldData.channelList.Count)
                                    ucChannel.Channel = ldData.channelList[channelCount++];
                            }
                            else
                                ucChannel.AlternativeOptionIsSelected = true; // default: true.
                            ucChannel.EnableFilter = true;
                                ucChannel.Filter = ldData.bottomHoleSettings.AnnulusPressureFilter;
                        }
                        else if (icChannels.Items.Count == 6) // BHP seventh channel is flow
                        {
                            ucChannel.ChannelName = dictionary.Translate("FlowRate");
                            ucChannel.EnableAlternativeOption = true; // enable calculate checkbox. default: true.
                            ucChannel.UnitFilter = "volume flow rate";
                            ucChannel.AlternativeOptionText = dictionary.Translate("CalculateFromSlurryTotal");
                            // Taking the flow rate from the slurry total means no recorded channel
                            // is used, so channelCount is not advanced.
                            if (ldData.bottomHoleSettings.FlowRateFromSlurryTotal == false)
                            {
                                ucChannel.AlternativeOptionIsSelected = false; // default: true.
                                if (channelCount < ldData.channelList.Count)
                                    ucChannel.Channel = ldData.channelList[channelCount++];
                            }
                            else
                                ucChannel.AlternativeOptionIsSelected = true; // default: true.
                            ucChannel.EnableFilter = true;
                            ucChannel.Filter = ldData.bottomHoleSettings.FlowrateFilter;
                        }
                        else if (icChannels.Items.Count == 7) // BHP eighth channel
                        {
                            ucChannel.ChannelName = dictionary.Translate("SlurryDensity");
                            ucChannel.EnableAlternativeOption = true; // enable calculate checkbox. default: true.
                            ucChannel.UnitFilter = "density";
                            ucChannel.AlternativeOptionText = dictionary.Translate("CalculateFromFluidAndProppantData");
                            // CheckChannelFields rejects this alternative when it is set together
                            // with the slurry-density option of the concentration field at index
                            // 2.
                            if (ldData.bottomHoleSettings.CalculateSlurryDensity == false)
                            {
                                ucChannel.AlternativeOptionIsSelected = false; // default: true.
                                if (channelCount < ldData.channelList.Count)
                                    ucChannel.Channel = ldData.channelList[channelCount++];
                            }
                            else
                                ucChannel.AlternativeOptionIsSelected = true; // default: true.
                            ucChannel.EnableFilter = true;
                            ucChannel.Filter = ldData.bottomHoleSettings.SlurryDensityFilter;
                    }

                        AddChannel(ucChannel);
                    }
                    // channelit viereillä samanväristä tausta valikolle EO: Nyt varmistettu riippumatta siitä miten globaalivaro.
                    while (channelCount < ldData.channelList.Count)
                    {
                        AddChannel(ldData.channelList[channelCount++], true);
                    }
                }
            }

            // Enables the remove button only if extra fields were added.
            EnableDisableButtons();
        }
        /// <summary>
        /// UC kanava lisätään listaan vuorottelevalla taustavärillä.
        /// </summary>
        /// <param name="channelField">field ==field.</param>
        private void AddChannel(ucChannelField channelField)
        {
            // Backgrounds alternate by position: a field added at an even index gets light gray,
            // and one at an odd index gets the other fixed colour. Since only the last field is
            // ever removed, the pattern stays intact.
            channelField.Margin = new Thickness(1, 1, 2, 1);
            if ((icChannels.Items.Count % 2) == 0)
                channelField.DefaultBackground = Brushes.LightGray; // DIREKTIT, EI KONFIGUROITAVISSA.
            else
                channelField.DefaultBackground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 235, 234, 234));
               // All fields live in icChannels.Items, and their index there is their role.
               // LoadChannelList, CheckChannelFields and btnOK_Click all depend on this.
               icChannels.Items.Add(channelField);
        }
        /// <summary>
        /// Lisätään konsentraatiokanava listaan.
        /// </summary>
        /// <param name="channel">Lisättävän channelin kuvaus.</param>
        /// <param name="advancedMode">BHP-tila, jossa kiinteitä kanavia on enemmän.</param>
        private void AddChannel(dmslib.ChannelViewType channel, bool advancedMode)
        {
            // Builds an extra concentration field with no alternative option. channel is null when
            // the user adds a blank field.
            ucChannelField channelField = new ucChannelField(this, mainData, dbList, selectedDbIndex, selectedJobIndex, dictionary, unitConverter);
            channelField.Channel = channel;
            channelField.EnableAlternativeOption = false;
            channelField.UnitDisabled = false;
            // The number is computed before the field is added. In BHC, with three fixed fields,
            // the first extra gets 3 - 2 = 1; in BHP, with eight, it gets 8 - 7 = 1.
            if (!advancedMode)
                channelField.ChannelName = dictionary.Translate("ConcentrationChannel") + " " + (icChannels.Items.Count - 2).ToString();
            else
                channelField.ChannelName = dictionary.Translate("ConcentrationChannel") + " " + (icChannels.Items.Count - 7).ToString();
            AddChannel(channelField);
        }
        /// <summary>
        /// Päivitetään painikkeiden ja valintaruudun tila.
        /// </summary>
        private void EnableDisableButtons()
        {
            if (cbUseModifiedData != null)
            {
                // With a complete selection, a job whose stopJob is still the default DateTime has
                // its modified-data box cleared and disabled, and a job with a stop time has the
                // box enabled.
                if (selectedDbIndex != -1 && selectedJobIndex != -1)
                {
                    if (dbList[selectedDbIndex].jobList[selectedJobIndex].stopJob != new DateTime())
                        cbUseModifiedData.IsEnabled = true;
                    else
                    {
                        cbUseModifiedData.IsChecked = false;
                        cbUseModifiedData.IsEnabled = false;
                    }
                }
            }

            // The remove button is available only while fields exist beyond the fixed three (BHC)
            // or eight (BHP), which matches the guard in btnRemoveChannel_Click.
            if (mode == MainWindow.Modes.BHC)
            {
                if (icChannels.Items.Count > 3)
                    btnRemoveChannel.IsEnabled = true;
                else
                    btnRemoveChannel.IsEnabled = false;
            }
            else
            {
                if (icChannels.Items.Count > 8)
                    btnRemoveChannel.IsEnabled = true;
                else
                    btnRemoveChannel.IsEnabled = false;
            }
        }
        /// <summary>
        /// Compares channel unit and channel name.
        /// </summary>
        /// <param name="channel1">Channel ref, first.</param>
        /// <param name="channel2">Channel ref, second.</param>
        /// <returns>Boolean, if the values matches or not.</returns>
        private bool CompareChannels(dmslib.ChannelViewType channel1, dmslib.ChannelViewType channel2)
        {
            // Two channels count as equal when their unit connection and channel name match.
            // Server IP, job identifier and all other fields are ignored, so the same channel
            // stamped for another job still compares equal; ChooseJob flags job changes on its
            // own.
            if (channel1.unitConnection != channel2.unitConnection)
                return false;
            else if (channel1.channelName != channel2.channelName)
                return false;
            else
                return true;
        }
        /// <summary>
        /// Tarkista että jokaiselle kentälle on valittu kanava tai vaihtoehto, merkitään virheelliset punaisella.
        /// </summary>
        /// <returns>Tosi, jos kaikki kentät ovat kunnossa.</returns>
        private bool CheckChannelFields()
        {
            // ret collects any error and the method returns its negation, so true means every
            // field is usable. A field is usable if it has a selected alternative or a chosen
            // channel. Each field's red mark is set or cleared on every call, so a corrected field
            // loses its mark at the next OK.
            bool ret = false;
            foreach (ucChannelField ucChFl in icChannels.Items)
            {
                bool bad = false;
                if (ucChFl.AlternativeOptionIsSelected || ucChFl.AlternativeOptionIsSelected2)
                {
                }
                else
                {
                    if (ucChFl.Channel == null)
                    {
                        bad = true;
                        ret = true;
                    }
                }
                ucChFl.SetRedBackground(bad);
            }
            // BHP Concentration and Density cannot be both automatic, give red error flags
            if (icChannels.Items.Count > 7)
            {
                // Indices 2 and 7 are, in BHP, the proppant concentration and slurry density
                // fields. When the concentration is to be calculated from slurry density and the
                // slurry density is itself to be calculated, both fields are marked red and OK is
                // refused.
                ucChannelField ch2 = icChannels.Items[2] as ucChannelField;
                ucChannelField slurryDensity = icChannels.Items[7] as ucChannelField;

                if(ch2.AlternativeOptionIsSelected2 && slurryDensity.AlternativeOptionIsSelected){
                    ch2.SetRedBackground(true);
                    slurryDensity.SetRedBackground(true);
                    ret = true;
                }
            }
            return !ret;
        }
        /// <summary>
        /// Lisää valikkoon channel field.
        /// </summary>
        /// <param name="sender">esim button.</param>
        /// <param name="e">eventin argumentit.</param>
        private void btnAddChannel_Click(object sender, RoutedEventArgs e)
        {
            // The null cast selects the overload that builds a new blank concentration field,
            // rather than the one that adds an existing field.
            if(mode == MainWindow.Modes.BHC)
                AddChannel((ChannelViewType)null, false);
            else
                AddChannel((ChannelViewType)null, true);
            // Scrolls to the new field, which is always last, and then calls SelectChannel on it.
            svChannels.ScrollToEnd();
            EnableDisableButtons();
            ucChannelField ch = icChannels.Items[icChannels.Items.Count - 1] as ucChannelField;
            ch.SelectChannel();
            // Adding a field counts as a change even if it is left empty, though
            // CheckChannelFields then blocks OK until it gets a channel.
            settingsChanged = true;
        }
        /// <summary>
        /// Poistetaan valikosta channel field, listan viimeinen.
        /// </summary>
        /// <param name="sender">esim. button.</param>
        /// <param name="e">Eventin argumentit.</param>
        private void btnRemoveChannel_Click(object sender, RoutedEventArgs e)
        {
            // Only extra concentration fields, which are always the last ones, can be removed; the
            // fixed fields always stay.
            if (mode == MainWindow.Modes.BHC)
            {
                if (icChannels.Items.Count > 3)
                    icChannels.Items.RemoveAt(icChannels.Items.Count - 1);
            }
            else
            {
                if (icChannels.Items.Count > 8)
                    icChannels.Items.RemoveAt(icChannels.Items.Count - 1);
            }
            EnableDisableButtons();
            settingsChanged = true;
        }
        /// <summary>
        /// OK click
        /// </summary>
        /// <param name="sender">OK buttoni.</param>
        /// <param name="e"></param>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is stored unless every field passes CheckChannelFields. On failure the
            // window stays open with the bad fields marked red.
            if (CheckChannelFields())
            {
                // channels collects the recorded channels in field order, skipping fields whose
                // values are derived; this is the order that LoadChannelList later consumes with
                // channelCount. concentrations is rebuilt from scratch.
                List<ChannelViewType> channels = new List<ChannelViewType>();
                concentrations.Clear();

                if (mode == MainWindow.Modes.BHC)
                {
                    for (int i = 0; i < icChannels.Items.Count; i++)
                    {
                        ucChannelField ch = icChannels.Items[i] as ucChannelField; ;
                        // In BHC the concentrations list holds the ProppantConcentration field at
                        // index 1 and every extra field from index 3 on. SlurryTotal at 0 and
                        // ProppantTotal at 2 are not added.
                        if (i == 1)
                        {
                            concentrations.Add(ch.Channel);
                            // Each stored setting is compared before it is overwritten, so that
                            // any difference sets settingsChanged. The same pattern repeats for
                            // every flag and filter below.
                            if (ldData.bottomHoleSettings.ProppantConcentrationFilter != ch.Filter)
                                settingsChanged = true;
                            ldData.bottomHoleSettings.ProppantConcentrationFilter = ch.Filter;
                        }
                        else if (i == 2)
                        {
                            if (ldData.bottomHoleSettings.CalculateProppantTotal != ch.AlternativeOptionIsSelected)
                                settingsChanged = true;
                            ldData.bottomHoleSettings.CalculateProppantTotal = ch.AlternativeOptionIsSelected;
                        }
                        else if (i > 2)
                            concentrations.Add(ch.Channel);

                        // Fields with the alternative selected add no channel, so the stored list
                        // holds no gap for them.
                        if (ch.AlternativeOptionIsSelected == false)
                        {
                            channels.Add(ch.Channel);
                        }
                    }
                }
                else
                {
                    // BHP index meanings: 0 slurry total, 1 stage, 2 proppant concentration, 3
                    // proppant total, 4 tubing pressure, 5 annulus pressure, 6 flow rate, 7 slurry
                    // density, then the extra concentration fields.
                    for (int i = 0; i < icChannels.Items.Count; i++)
                    {
                        ucChannelField ch = icChannels.Items[i] as ucChannelField; ;
                        if (i == 1)
                        {
                            if (ldData.bottomHoleSettings.StageFromPumpingSchedule != ch.AlternativeOptionIsSelected)
                                settingsChanged = true;
                            ldData.bottomHoleSettings.StageFromPumpingSchedule = ch.AlternativeOptionIsSelected;
                        }
                        else if (i == 2)
                        {
                            if (ldData.bottomHoleSettings.ProppantConcFromPumpingSchedule != ch.AlternativeOptionIsSelected)
                                settingsChanged = true;
                            ldData.bottomHoleSettings.ProppantConcFromPumpingSchedule = ch.AlternativeOptionIsSelected;
                            if (ldData.bottomHoleSettings.ProppantConcFromSlurryDensity != ch.AlternativeOptionIsSelected2)
                                settingsChanged = true;
                            ldData.bottomHoleSettings.ProppantConcFromSlurryDensity = ch.AlternativeOptionIsSelected2;

                            // When the concentration is derived, concentrations still gets an
                            // entry at this position: a new ChannelViewType named
                            // ProppantConcentration with the calculated-concentration unit. The
                            // list therefore has the same shape either way.
                            if (ldData.bottomHoleSettings.ProppantConcFromPumpingSchedule || ldData.bottomHoleSettings.ProppantConcFromSlurryDensity)
                            {
                                concentrations.Add(new ChannelViewType()
                                {
                                    channelName = "ProppantConcentration",
                                    channelUnitName = BottomHoleSettings.Units.CALC_PROPPANT_CONC_UNIT
                                });
                            }
                            else
                                concentrations.Add(ch.Channel);

                            if (ldData.bottomHoleSettings.ProppantConcentrationFilter != ch.Filter)
                                settingsChanged = true;
                            ldData.bottomHoleSettings.ProppantConcentrationFilter = ch.Filter;
                        }
                        else if (i == 3)
                        {
                            if (ldData.bottomHoleSettings.CalculateProppantTotal != ch.AlternativeOptionIsSelected)
                                settingsChanged = true;
                            ldData.bottomHoleSettings.CalculateProppantTotal = ch.AlternativeOptionIsSelected;
                        }
                        else if (i == 4)
                        {
                            if (ldData.bottomHoleSettings.SurfacePressureFilter != ch.Filter)
                                settingsChanged = true;
                            ldData.bottomHoleSettings.SurfacePressureFilter = ch.Filter;
                        }
                        else if (i == 5)
                        {
                            if (ldData.bottomHoleSettings.UseConstantAnnullusPressure != ch.AlternativeOptionIsSelected)
                                settingsChanged = true;
                           ldData.bottomHoleSettings.UseConstantAnnullusPressure = ch.AlternativeOptionIsSelected;
                            if (ldData.bottomHoleSettings.AnnulusPressureFilter != ch.Filter)
                                settingsChanged = true;
                            ldData.bottomHoleSettings.AnnulusPressureFilter = ch.Filter;
                        }
                        else if (i == 6)
                        {
                            if (ldData.bottomHoleSettings.FlowRateFromSlurryTotal != ch.AlternativeOptionIsSelected)
                                settingsChanged = true;
                            ldData.bottomHoleSettings.FlowRateFromSlurryTotal = ch.AlternativeOptionIsSelected;
                            if (ldData.bottomHoleSettings.FlowrateFilter != ch.Filter)
                                settingsChanged = true;
                            ldData.bottomHoleSettings.FlowrateFilter = ch.Filter;
                        }
                        else if (i == 7)
                        {
                            if (ldData.bottomHoleSettings.CalculateSlurryDensity != ch.AlternativeOptionIsSelected)
                                settingsChanged = true;
                            ldData.bottomHoleSettings.CalculateSlurryDensity = ch.AlternativeOptionIsSelected;
                            if (ldData.bottomHoleSettings.SlurryDensityFilter != ch.Filter)
                                settingsChanged = true;
                            ldData.bottomHoleSettings.SlurryDensityFilter = ch.Filter;
                        }
                        else if (i > 7)
                            concentrations.Add(ch.Channel);

                        // In BHP the channel is kept only if neither alternative is checked, which
                        // matches how field 2 takes a stored channel in LoadChannelList.
                        if (ch.AlternativeOptionIsSelected || ch.AlternativeOptionIsSelected2)
                        {
                        }
                        else
                        {
                            channels.Add(ch.Channel);
                        }
                    }
                }

                // Compares the new list with the stored one position by position. Example: stored
                // [A, B] and new [A, X, C] stops at index 1. Stored [A, B, C] and new [A, B] finds
                // no mismatch here, and the count check below catches the difference.
                for (int i = 0; i < channels.Count; i++)
                {
                    if (i < ldData.channelList.Count)
                    {
                        if (!CompareChannels(channels[i], ldData.channelList[i]))
                        {
                            settingsChanged = true;
                            break;
                        }
                    }
                    else
                    {
                        settingsChanged = true;
                        break;
                    }
                }
                // Catches a new list shorter than the stored one, which the loop above cannot see.
                if (ldData.channelList.Count != channels.Count)
                    settingsChanged = true;
                // The stored list is replaced, so from now on its order and length follow the
                // fields.
                ldData.channelList = channels;

                // done is set before Close, so ShowWindow, resuming after ShowDialog, returns
                // true.
                done = true;
                this.Close();
            }
        }
        #endregion
    }
}
