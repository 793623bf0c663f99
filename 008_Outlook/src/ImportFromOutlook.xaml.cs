/*
 * Modal picker that lists the contacts returned by Contacts.GetContacts and lets the user choose
 * one. OK is enabled only while the selected entry has a name and an e-mail address containing
 * "@". ShowWindow blocks in ShowDialog, then reads the list's selection, and returns true only if
 * the dialog was left through OK.
 */
using static Outlook.Contacts;
using dct;
using dmslib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Outlook
{
    public partial class ImportFromOutlook : Window
    {
        /// <summary>
        /// Current selection, which CheckData inspects to enable OK.
        /// </summary>
        OutlookContact contact = null;
        MainData mainData = null;
        /// <summary>
        /// Set only by the OK button, so leaving through Close or the title bar leaves it false.
        /// </summary>
        bool done = false;
        public ImportFromOutlook(LngDictionary dictionary, MainData mainData)
        {
            this.mainData = mainData;
            InitializeComponent();
            this.Resources = dictionary.SetLanguage();
        }              

        /// <summary>
        /// The contact comes from the list's selection, not from how the dialog closed, so a row
        /// selected before pressing Close is still returned through the out parameter, with a
        /// result of false.
        /// </summary>
        public bool ShowWindow(out OutlookContact contact)
        {
            ShowDialog();
            if(lvAddressList.SelectedIndex != -1)
            {
                contact = lvAddressList.Items[lvAddressList.SelectedIndex] as OutlookContact;
                return done;
            } else
            {
                contact = null;
                return false;
            }
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded when the window appears, using the mainData passed to the constructor.
            List<OutlookContact> outlookContacts = Contacts.GetContacts(mainData);
            foreach (OutlookContact outlookContact in outlookContacts)
            {
                lvAddressList.Items.Add(outlookContact);
            }
        }

        private void lvAddressList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(lvAddressList.SelectedIndex!=-1)
            {
                contact = (OutlookContact)lvAddressList.SelectedItem;
                // A blank or whitespace companyID is replaced with "" on the listed object itself,
                // so the caller receives the normalised value.
                if (String.IsNullOrWhiteSpace(contact.companyID)) contact.companyID = "";
                CheckData();
            }
        }

        bool CheckData()
        {
            // OK is disabled first so that every failed check below leaves it off; it is enabled
            // only when all checks pass.
            btnOK.IsEnabled = false;

            if (contact == null)
                return false;

            if (String.IsNullOrWhiteSpace(contact.fullName))
                return false;

            if (String.IsNullOrWhiteSpace(contact.emailAddress))
                return false;

            if (!contact.emailAddress.Contains("@"))
                return false;            
            
            btnOK.IsEnabled = true;

            return true;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();           
        } 

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            done = true;            
            this.Close();
        }        

    }
}
