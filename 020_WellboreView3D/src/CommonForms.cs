/*
 * Three modal WPF dialogs: one edits a tubular size list, one edits a proppant list, and one saves
 * the current job design. PipeSizeTable reads the whole pipe list from its data file into psAll.
 * It derives two grid views from it: one row per nominal size, and every entry of the chosen size.
 * Edits go back into psAll, which is written only if the user agrees on close. ProppantTable loads
 * its list in the constructor and converts bulk densities between kg/m³ and the user's unit on
 * load and before saving. SaveJobDesign bundles the LD and job data into a DMSSaves object and
 * saves it either through LoadSaveWindow2 or to a chosen .cfg file.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.IO;
using Forms = System.Windows.Forms;

using dmslib;
using dct;





namespace WellboreView3D
{
    /// <summary>
    /// Interaction logic for PipeSizeTable.xaml
    /// </summary>
    public partial class PipeSizeTable : Window
    {
        MainData mainData;
        LngDictionary dictionary;
        UnitConverter unitConverter;

		/// <summary>
		/// Full path of the tubular data file, built in the constructor under the main directory's
		/// WellboreView data folder.
		/// </summary>
		string pipeListFilepath = "";

        /// <summary>
        /// psAll is the complete list read from file and the only list written back; psMain and
        /// psSelected hold references to its items, so edits in either grid change psAll directly.
        /// </summary>
        PipeSizes psAll = new PipeSizes();
        PipeSizes psMain = new PipeSizes();
        PipeSizes psSelected = new PipeSizes();
        /// <summary>
        /// Result of the dialog; it stays null unless OK is pressed while a row in the lower grid
        /// is selected.
        /// </summary>
        PipeSizes.PipeSizeType selectedPipe = null;

		/// <summary>
		/// Nominal size captured when a group cell edit starts, so CellEditEnding can find the
		/// entries that still carry the old name; empty means no edit is pending.
		/// </summary>
		string lastEditedPipeSize = "";
        
        /// <summary>
        /// Set by removals and cell edits; when true, Close and OK ask whether to save psAll.
        /// </summary>
        bool listChanged = false;

        public PipeSizeTable(MainData mainData, LngDictionary dictionary, UnitConverter unitConverter)
        {
            this.mainData = mainData;
            this.pipeListFilepath = System.IO.Path.Combine(mainData.mainDirectoryPath, Globals.WellboreViewDataFolder, Globals.TubularDataFilename);
            this.dictionary = dictionary;
            this.unitConverter = unitConverter;
            InitializeComponent();
        }


		private void Window_Loaded(object sender, RoutedEventArgs e)
        {
			///kitöltöm a labelt
			UnitConverter.unitType unit;
			// Each unit label is filled only if the converter knows that unit; otherwise the label
			// keeps its content from the XAML.
			if (unitConverter.TryGetUnitParameters("inch", out unit))
			{
                string unitString = dictionary.ExcludeTranslation(unit.nameUser, unit.name);
                lblIDInch.Content = unitString;
                lblODInch.Content = unitString;
            }

			if (unitConverter.TryGetUnitParameters("mm", out unit))
            {
                string unitString = dictionary.ExcludeTranslation(unit.nameUser, unit.name);
                lblIDmm.Content = unitString;
                lblODmm.Content = unitString;
            }

			if (unitConverter.TryGetUnitParameters("lb/ft", out unit))
            {
                string unitString = dictionary.ExcludeTranslation(unit.nameUser, unit.name);
                lblWeightLbFt.Content = unitString;
            }

			if (unitConverter.TryGetUnitParameters("kg/m", out unit))
            {
                string unitString = dictionary.ExcludeTranslation(unit.nameUser, unit.name);
                lblWeightKgM.Content = unitString;
            }



			// fájlból beolvasom a csőméreteket
			psAll.ReadFromFile(pipeListFilepath);

            // Each grid is bound once to a plain List, which raises no change notifications. The
            // refresh methods therefore Clear and refill the same list instance and call
            // Items.Refresh, because assigning a new list would leave the grid bound to the old
            // one.
            psMain.PipeList = new List<PipeSizes.PipeSizeType>();
            dgPipeSizes1.ItemsSource = psMain.PipeList;
			RefreshList1();

            psSelected.PipeList = new List<PipeSizes.PipeSizeType>();
            dgPipeSizes2.ItemsSource = psSelected.PipeList;
            RefreshList2();

            RefreshButtons();
        }


		/// <summary>
		/// Blocks until the window closes, then reports success only if btnOK_Click stored a
		/// selected pipe; closing through btnClose or the title bar returns false with pst null.
		/// </summary>
		public bool ShowWindow(out PipeSizes.PipeSizeType pst)
        {
            ShowDialog();

            pst = selectedPipe;
            if (pst != null)
                return true;
            else
                return false;
        }



        /// <summary>
        /// Rebuilds the group grid from the first entry of each run of equal NominalPipeSize in
        /// psAll, so it relies on equal sizes being adjacent. For example, sizes A, A, B give two
        /// rows, while an unsorted A, B, A would give three. The selection is restored by matching
        /// the nominal size, not the object, because the row object may differ after the rebuild.
        /// </summary>
        private void RefreshList1()
        {
            PipeSizes.PipeSizeType pipe = dgPipeSizes1.SelectedItem as PipeSizes.PipeSizeType;
            psMain.PipeList.Clear();
            if (psAll.PipeList.Count > 0)
            {
				// Starting from an empty string means a leading entry whose NominalPipeSize is ""
				// counts as part of the run and gets no group row.
				string actualPipeSizeName = "";
                foreach (PipeSizes.PipeSizeType p in psAll.PipeList)
                {
                    if (p.NominalPipeSize != actualPipeSizeName)
                        psMain.PipeList.Add(p);
					actualPipeSizeName = p.NominalPipeSize;
				}
            }
            dgPipeSizes1.Items.Refresh();

            if (pipe != null)
            {
                foreach (PipeSizes.PipeSizeType ub in dgPipeSizes1.Items)
                {
					if (ub.NominalPipeSize == pipe.NominalPipeSize)
                    {
                        dgPipeSizes1.SelectedItem = ub;
                        break;
                    }
                }
            }
        }


		/// <summary>
		/// Fills the lower grid with every psAll entry whose nominal size matches the selected
		/// group. It indexes psMain by the grid's SelectedIndex, which assumes the grid shows
		/// psMain in its own order with no sorting applied.
		/// </summary>
		private void RefreshList2()
        {
            psSelected.PipeList.Clear();

            if (dgPipeSizes1.SelectedIndex != -1)
            {
                PipeSizes.PipeSizeType ps = psMain.PipeList[dgPipeSizes1.SelectedIndex];
                if (ps != null)
                {
                    if (psAll.PipeList.Count > 0)
                    {
                        foreach (PipeSizes.PipeSizeType l in psAll.PipeList)
                        {
                            if (l.NominalPipeSize == ps.NominalPipeSize)
                                psSelected.PipeList.Add(l);
						}
                    }
                }
            }
            dgPipeSizes2.Items.Refresh();
        }


		/// <summary>
		/// Group actions need a selected group, removing an entry needs a selected entry, and OK
		/// needs selections in both grids.
		/// </summary>
		private void RefreshButtons()
        {
            if (dgPipeSizes1.SelectedIndex != -1)
            {
                btnRemoveGroup.IsEnabled = true;
                btnAddNew.IsEnabled = true;
            }
            else
            {
                btnRemoveGroup.IsEnabled = false;
                btnAddNew.IsEnabled = false;
            }
            
            if (dgPipeSizes2.SelectedIndex != -1)
            {
                btnRemove.IsEnabled = true;
            }
            else
            {
                btnRemove.IsEnabled = false;
            }

            if ((dgPipeSizes1.SelectedIndex != -1) && (dgPipeSizes2.SelectedIndex != -1))
                btnOK.IsEnabled = true;
            else
                btnOK.IsEnabled = false;
		}


		/// <summary>
		/// Changing the group clears and refills the lower grid, so the lower selection is normally
		/// lost and OK becomes disabled until a size is picked again.
		/// </summary>
		private void dgPipeSizes1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshList2();
            RefreshButtons();
        }
        


		/// <summary>
		/// The blank item is appended to psAll and shows up as a new group row at the end.
		/// Selecting it fires SelectionChanged, which fills the lower grid with it.
		/// </summary>
		private void btnAddNewGroup_Click(object sender, RoutedEventArgs e)
        {
			// létrehozok egy üres új elemet a listában, és kiválasztom
			PipeSizes.PipeSizeType newItem = new PipeSizes.PipeSizeType();
            psAll.PipeList.Add(newItem);

            RefreshList1();
            dgPipeSizes1.ScrollIntoView(newItem);
			dgPipeSizes1.SelectedItem = newItem;
        }


		private void btnRemoveGroup_Click(object sender, RoutedEventArgs e)
        {
			// kidobja az összes csőméretet, amelyben megtalálható a kiválasztott NominalPipeSize értéke
            if (dgPipeSizes1.SelectedIndex != -1)
            {
                PipeSizes.PipeSizeType pipeType = dgPipeSizes1.SelectedItem as PipeSizes.PipeSizeType;
                if (pipeType != null)
                {
					// Iterating backwards keeps RemoveAt from shifting indices that have not been
					// checked yet.
					for (int i = psAll.PipeList.Count - 1; i >= 0; i--)
                    {
						if (psAll.PipeList[i].NominalPipeSize == pipeType.NominalPipeSize)
								psAll.PipeList.RemoveAt(i);
					}
					RefreshList1();
					listChanged = true;
                }
            }
        }


		/// <summary>
		/// Captures the group's name before the edit is applied, so the old value is still
		/// available when the edit ends.
		/// </summary>
		private void dgPipeSizes1_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // editálás elején eltárolom a csőméretet
			if (dgPipeSizes1.SelectedIndex != -1)
            {
				PipeSizes.PipeSizeType pipeType = dgPipeSizes1.SelectedItem as PipeSizes.PipeSizeType;
				string temp = pipeType.NominalPipeSize;				
				lastEditedPipeSize = temp;
            }
        }

		/// <summary>
		/// Copies the group row's nominal size and both OD values onto every psAll entry that still
		/// has the captured old name, so the whole group follows a rename or OD change.
		/// </summary>
		private void dgPipeSizes1_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // a felvitt értékkel átírom a hosszú listába az összes egyező magnevű elemet
			if (dgPipeSizes1.SelectedIndex != -1 && lastEditedPipeSize != "")
            {
				PipeSizes.PipeSizeType pipeType = dgPipeSizes1.SelectedItem as PipeSizes.PipeSizeType;
				for (int i = 0; i < psAll.PipeList.Count; i++)
					if (psAll.PipeList[i].NominalPipeSize == lastEditedPipeSize)
					{
						psAll.PipeList[i].NominalPipeSize = pipeType.NominalPipeSize;
						psAll.PipeList[i].OD_inch = pipeType.OD_inch;
						psAll.PipeList[i].OD_mm = pipeType.OD_mm;
						listChanged = true;
					}
			}
			// Cleared in every case, so a later CellEditEnding without a matching BeginningEdit
			// does not reuse a stale name.
			lastEditedPipeSize = "";
		}

		private void dgPipeSizes2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshButtons();
        }




		/// <summary>
		/// The new entry inherits the selected group's nominal size and ODs so that it falls into
		/// that group. psAll is passed through SortList before the lower grid is rebuilt and the
		/// new item is selected.
		/// </summary>
		private void btnAddNew_Click(object sender, RoutedEventArgs e)
        {
			PipeSizes.PipeSizeType newItem = new PipeSizes.PipeSizeType();
			PipeSizes.PipeSizeType tempItem = dgPipeSizes1.SelectedItem as PipeSizes.PipeSizeType;
			if (tempItem != null)
			{
                newItem.NominalPipeSize = tempItem.NominalPipeSize;
                newItem.OD_inch = tempItem.OD_inch;
                newItem.OD_mm = tempItem.OD_mm;
            }
			psAll.PipeList.Add(newItem);
			psAll.SortList();

            RefreshList2();
            dgPipeSizes2.ScrollIntoView(newItem);
            dgPipeSizes2.SelectedItem = newItem;
		}


		/// <summary>
		/// Only re-reads the lower grid from psAll; it does not change any data.
		/// </summary>
		private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            RefreshList2();
        }


		/// <summary>
		/// Removes exactly the selected object by reference, not other entries with equal values.
		/// Both grids are rebuilt because removing the last entry of a size also removes its group
		/// row.
		/// </summary>
		private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            if (dgPipeSizes2.SelectedIndex != -1)
            {
                PipeSizes.PipeSizeType pipeType = dgPipeSizes2.SelectedItem as PipeSizes.PipeSizeType;
                if (pipeType != null)
                {
					for (int i = psAll.PipeList.Count - 1; i >= 0; i--)
                    {
						if (psAll.PipeList[i] == pipeType)
						{
							psAll.PipeList.RemoveAt(i);
							break;
						}
					}
					RefreshList1();
                    RefreshList2();
                    listChanged = true;
                }
            }
        }


		/// <summary>
		/// Lower-grid edits write straight into the shared objects in psAll, so marking the list as
		/// changed is all that is needed.
		/// </summary>
		private void dgPipeSizes2_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            listChanged = true;
        }




		/// <summary>
		/// Closes without setting selectedPipe, so ShowWindow returns false even if the user saves
		/// changes here.
		/// </summary>
		private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            if (listChanged)
            {
				if (MyMessageBox.ShowWindow(this, dictionary.Translate("DoYouWantToSaveChanges?"), dictionary.Translate("Save")))
				{
					psAll.WriteToFile(pipeListFilepath);
				}																									
			}

            Close();
        }		

        /// <summary>
        /// The selection is stored before the save prompt, so declining to save still returns the
        /// chosen pipe.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
			if (dgPipeSizes2.SelectedIndex != -1)
                selectedPipe = dgPipeSizes2.SelectedItem as PipeSizes.PipeSizeType;

			if (listChanged)
            {
				if (MyMessageBox.ShowWindow(this, dictionary.Translate("DoYouWantToSaveChanges?"), dictionary.Translate("Save")))
				{
					psAll.WriteToFile(pipeListFilepath);
				}																									
			}

            Close();
        }
    }










    /// <summary>
    /// Interaction logic for ProppantTable.xaml
    /// </summary>
    public partial class ProppantTable : Window
    {
        MainData mainData = null;
        LngDictionary dictionary = null;
        BottomHoleSettings settings;

        /// <summary>
        /// Filled in the constructor before InitializeComponent, so the list already exists when
        /// Window_Loaded binds the grid.
        /// </summary>
        ProppantTableType proppantTable = null;

		string proppantListFilepath = "";
		/// <summary>
		/// selectedUnit is the user's bulk density unit for display; unit is kg/m³, the unit the
		/// list stores. Conversion runs in both directions between them.
		/// </summary>
		UnitConverter.unitType selectedUnit;
		UnitConverter.unitType unit;

		bool listChanged = false;

        /// <summary>
        /// Set only by btnOK_Click; it lets ChooseProppant tell a confirmed choice apart from a
        /// plain close.
        /// </summary>
        bool done = false;



		public ProppantTable(MainData mainData, LngDictionary dictionary, BottomHoleSettings settings)
        {
            this.mainData = mainData;
            this.proppantListFilepath = System.IO.Path.Combine(mainData.mainDirectoryPath, Globals.WellboreViewDataFolder, Globals.ProppantDataFilename);
            this.dictionary = dictionary;
			this.settings = settings;

			proppantTable = new ProppantTableType();
			proppantTable.ReadProppantList(proppantListFilepath);
			
            InitializeComponent();
        }

        /// <summary>
        /// Browse and edit mode: OK is hidden, so the user can only edit and close.
        /// </summary>
        public void ShowWindow()
        {
            btnOK.Visibility = System.Windows.Visibility.Collapsed;
            ShowDialog();
        }

        /// <summary>
        /// When a row is still selected at close, proppant is set to it even if the window was
        /// closed without OK; the return value is true only when OK set done.
        /// </summary>
        public bool ChooseProppant(out ProppantTableType.ProppantType proppant)
        {
            ShowDialog();
            if ((dgProppants.SelectedIndex != -1))
            {
                proppant = dgProppants.SelectedItem as ProppantTableType.ProppantType;
                return done;
            }
            else
            {
                proppant = null;
                return false;
            }
        }


		private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // UnitConverter
            string cs = DB.GetConnectionString(mainData);
            UnitConverter unitConverter = new UnitConverter(cs, mainData.SQLDatabaseName, "UnitConverter");
			// If no bulk density unit is set, the general density unit is used and written back
			// into the settings object.
			if (string.IsNullOrEmpty(settings.units.BulkDensity))
				settings.units.BulkDensity = settings.units.Density; // for backward compatibility
			selectedUnit = unitConverter.GetUnitParameters(settings.units.BulkDensity);
			unit = unitConverter.GetUnitParameters("kg/m³");
			foreach (ProppantTableType.ProppantType p in proppantTable.Proppants)
			{
				// Converts each stored kg/m³ value into the selected unit for the grid and rounds
				// it to two decimals, so a converted 1.23456 shows as 1.23.
				p.BulkDensityInSelectedUnit = Math.Round(UnitConverter.CalculateValue(p.BulkDensity, unit.factor, unit.offset, selectedUnit.factor, selectedUnit.offset), 2);
			}

			dgProppants.ItemsSource = proppantTable.Proppants;
			lblBulkDensityUnit.Content = "[ " + dictionary.ExcludeTranslation(selectedUnit.nameUser, selectedUnit.name) + " ]";
		}

		
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }


		private void dgProppants_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshButtons();
        }
		

		/// <summary>
		/// The row named "-" is protected and cannot be edited.
		/// </summary>
		private void dgProppants_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            ProppantTableType.ProppantType proppant = dgProppants.SelectedItem as ProppantTableType.ProppantType;
            if (proppant != null)
            {
                if (proppant.Name == "-")
                    e.Cancel = true;
            }
		}

		private void dgProppants_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
			listChanged = true;
        }
		

		/// <summary>
		/// The blank proppant is appended to the bound list, and the grid is refreshed before
		/// selecting it because the plain list sends no change notification.
		/// </summary>
		private void btnAddNew_Click(object sender, RoutedEventArgs e)
        {
			// itt hozzáteszem az új üres elemet
			ProppantTableType.ProppantType newItem = new ProppantTableType.ProppantType();
			proppantTable.Proppants.Add(newItem);
            
			dgProppants.Items.Refresh();
			dgProppants.SelectedItem = newItem;
			dgProppants.ScrollIntoView(newItem);
        }


		private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            if (dgProppants.SelectedIndex != -1)
            {
                ProppantTableType.ProppantType proppant = dgProppants.SelectedItem as ProppantTableType.ProppantType;
				proppantTable.Proppants.Remove(proppant);
				listChanged = true;
                dgProppants.Items.Refresh();
                RefreshButtons();
            }
		}


		private void RefreshButtons()
        {
            if (dgProppants.SelectedIndex != -1)
            {
                btnOK.IsEnabled = true;
                btnRemove.IsEnabled = true;
            }
            else
            {
                btnOK.IsEnabled = false;
                btnRemove.IsEnabled = false;
            }
        }


        /// <summary>
        /// Display values are converted back to kg/m³ before the prompt, so the in-memory list is
        /// changed even if saving is declined. Rounding to two decimals in both directions can
        /// shift values slightly on each save.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            if (listChanged)
            {
				foreach(ProppantTableType.ProppantType p in proppantTable.Proppants)
				{
					p.BulkDensity = Math.Round(UnitConverter.CalculateValue(p.BulkDensityInSelectedUnit, selectedUnit.factor, selectedUnit.offset, unit.factor, unit.offset), 2);
				}
				if (MyMessageBox.ShowWindow(this, dictionary.Translate("DoYouWantToSaveChanges?"), dictionary.Translate("Save")))
						proppantTable.WriteToFile(proppantListFilepath);
			}
            Close();
        }

        /// <summary>
        /// Unlike Close, OK writes changes without asking. It only acts when a proppant is
        /// selected; otherwise the window stays open.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (dgProppants.SelectedIndex != -1)
            {
				if (listChanged)
				{
					foreach (ProppantTableType.ProppantType p in proppantTable.Proppants)
					{
						p.BulkDensity = Math.Round(UnitConverter.CalculateValue(p.BulkDensityInSelectedUnit, selectedUnit.factor, selectedUnit.offset, unit.factor, unit.offset), 2);
					}
					proppantTable.WriteToFile(proppantListFilepath);
				}

				done = true;
                Close();
            }
        }
	}

















    /// <summary>
    /// Interaction logic for SaveJobDesign.xaml
    /// </summary>
    public partial class SaveJobDesign : Window
    {
        MainData mainData;
        LDData ldData;
        JobData jobData;
        LngDictionary dictionary;
        
        public SaveJobDesign(MainData mainData, LDData ldData, JobData jobData, LngDictionary dictionary)
        {
            this.mainData = mainData;
            this.ldData = ldData;
            this.jobData = jobData;
            this.dictionary = dictionary;
            InitializeComponent();
        }


		/// <summary>
		/// Creates the job settings folder if needed, then hands the bundled data to
		/// LoadSaveWindow2 in SavePerf mode. This window closes after that dialog returns, whatever
		/// its outcome.
		/// </summary>
		private void btnSaveInDMS_Click(object sender, RoutedEventArgs e)
        {
			string dirPath = System.IO.Path.Combine(mainData.mainDirectoryPath, Globals.JobSettingsFolder);
			if (!Directory.Exists(dirPath))
                Directory.CreateDirectory(dirPath);

            DMSSaves dmsSaves = new DMSSaves();
            dmsSaves.ldData = ldData;
            dmsSaves.jobData = jobData;

            LoadSaveWindow2 lsw = new LoadSaveWindow2(LoadSaveWindow2.LsOption.SavePerf, dmsSaves, dictionary, dirPath);
            lsw.Owner = this;
            lsw.ShowWindow();
            
            Close();
        }
		

		private void btnSaveToFile_Click(object sender, RoutedEventArgs e)
        {
            Forms.SaveFileDialog saveFileDialog1 = new Forms.SaveFileDialog();

            // The suggested name uses today's date in yyyyMMdd form so saves from different days
            // get distinct default names.
            saveFileDialog1.FileName = "JobDesign " + DateTime.Now.ToString("yyyyMMdd") + ".cfg"; // Default file name
            string filter = "Config files *.cfg|*.cfg";
            saveFileDialog1.Filter = filter;

            // Show save file dialog box
            
            if (saveFileDialog1.ShowDialog() == Forms.DialogResult.OK)
            {
                DMSSaves dmsSaves = new DMSSaves();
                dmsSaves.ldData = ldData;
                dmsSaves.jobData = jobData;

                // Serializes the bundled LD and job data to the chosen file; if the dialog is
                // cancelled, nothing is written and this window stays open.
                Serialization.SerializeObject(saveFileDialog1.FileName, dmsSaves);
                Close();
            }        
        }






    }
}
