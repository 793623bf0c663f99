/*
 * Runs a modal dialog that edits a caller's list of additives in place. ShowWindow stores the list
 * and dictionary, then blocks in ShowDialog. On load, each additive is wrapped in a
 * ucAdditiveField row in the list view. Add and remove change the list directly and then rebuild
 * every row. OK closes the dialog only when all rows pass their own check, and ShowWindow reports
 * whether OK was used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using System.Xml.Serialization;


using dmslib;
using dct;
using System.Diagnostics.Contracts;


namespace WellboreView3D
{
    /// <summary>
    /// Interaction logic for Additives.xaml
    /// </summary>
    public partial class Additives : Window
    {
        LngDictionary dictionary = null;
        List<PumpingScheduleType.AdditiveType> additives = null;
        bool done = false;
        public Additives()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns true only if the dialog was closed through OK, but the passed list is changed in
        /// place either way.
        /// </summary>
        public bool ShowWindow(List<PumpingScheduleType.AdditiveType> additives, LngDictionary dictionary )
        {
            this.dictionary = dictionary;
            this.additives = additives;
            this.ShowDialog();
            return done;
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshView();
        }
        private void RefreshView()
        {
            // With no list supplied, the view stays empty and the buttons are not refreshed.
            if (additives == null) return;
            lvAdditives.Items.Clear();
            // Rows are rebuilt in list order, so a selected row's index is also its position in
            // additives, which removal relies on.
            for (int i = 0; i < additives.Count; i++)
            {
                PumpingScheduleType.AdditiveType additive = additives[i];
                ucAdditiveField ucf = new ucAdditiveField(additive, dictionary);
                ucf.Margin = new Thickness(-7, 0, -7, 0);
                lvAdditives.Items.Add(ucf);
            }
            RefreshButtons();
        }
        private void RefreshButtons()
        {
            if (lvAdditives.SelectedIndex == -1)
                btnRemoveAdditive.IsEnabled = false;
            else
                btnRemoveAdditive.IsEnabled = true;
        }

        private void btnAddAdditive_Click(object sender, RoutedEventArgs e)
        {
            PumpingScheduleType.AdditiveType ad = new PumpingScheduleType.AdditiveType();
            // A new additive copies unit, unit id and type from the last entry and takes its Id
            // plus one, so last Id 4 gives 5. On an empty list it keeps its defaults.
            if (additives.Count > 0)
            {
                ad.Unit = additives.Last().Unit;
                ad.UnitId = additives.Last().UnitId;
                ad.Type = additives.Last().Type;
                ad.Id = additives.Last().Id + 1;
            }
            additives.Add(ad);
            RefreshView();
            if (lvAdditives.Items.Count > 0)
                lvAdditives.ScrollIntoView(lvAdditives.Items[lvAdditives.Items.Count-1]);
        }

        private void btnRemoveAdditive_Click(object sender, RoutedEventArgs e)
        {
            int index = lvAdditives.SelectedIndex;
            if (index == -1) return;
            additives.RemoveAt(index);
            RefreshView();
        }
        private bool CheckData()
        {
            bool result = false;
            // Every row is checked without stopping at the first failure, and result records
            // whether any row failed.
            foreach (var item in lvAdditives.Items)
            {
                var ucf = item as ucAdditiveField;
                if (!ucf.CheckData()) result = true;
            }
            return !result;
        }
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (CheckData())
            {
                done = true;
                this.Close();
            }
        }
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void lvAdditives_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshButtons();
        }
    }
}
