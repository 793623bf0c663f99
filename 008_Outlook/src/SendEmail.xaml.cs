/*
 * Modal compose window that collects addressees, attachments, a subject and plain message text,
 * and passes them to Email.SendEmail. Addressees appear as checkboxes whose DataContext is a
 * ContactPerson; they come from a chosen customer, a new contact or an Outlook import. Attachments
 * appear as checkboxes bound to AttachmentType. Send is enabled only while at least one addressee
 * is checked and the subject is not empty; checkbox clicks, text changes and selection changes all
 * re-run that check through RefreshButtons. Sending runs a background task that drives a progress
 * bar and calls back to the UI thread for the actual send, then closes the window.
 */
using static Outlook.Contacts;
using dct;
using dmslib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Outlook
{
    public partial class SendEmail : Window
    {
        /// <summary>
        /// Both properties stay null when the file does not exist at construction, and such entries
        /// are later skipped because their Filepath is empty.
        /// </summary>
        public class AttachmentType
        {
            public AttachmentType(string filepath)
            {
                if(System.IO.File.Exists(filepath))
                {
                    Filepath = filepath;
                    Filename = System.IO.Path.GetFileName(filepath);
                }
            }
            public string Filename { get; set; }
            public string Filepath{ get; set; }
        }
        /// <summary>
        /// Filled by ShowWindow before the dialog opens and read by Window_Loaded and
        /// RefreshAttachmentList; files added through Browse go only into the list view.
        /// </summary>
        List<AttachmentType> attachments = new List<AttachmentType>();
        
        /// <summary>
        /// Every addressee added so far; RefreshAddressList may see the same contact more than once
        /// and removes duplicates when it builds checkboxes.
        /// </summary>
        List<ContactPerson> contacts = new List<ContactPerson>();
        LngDictionary dictionary = null;
        MainData mainData = null;
        Customer customer = null;

        bool quickJobReport = false;
        bool done=false;

        /// <summary>
        /// Set only when this window had to start Outlook itself; cleared when that process exits,
        /// and used by Window_Closing to close it again.
        /// </summary>
        private Process outlookProcess = null;
        public SendEmail(LngDictionary dictionary, MainData mainData, bool quickJobReport)
        {
            this.mainData = mainData;
            this.quickJobReport = quickJobReport;
            InitializeComponent();
            this.Resources = dictionary.SetLanguage();
            this.dictionary = dictionary;
        }

        public bool ShowWindow(string subject)
        {
            return ShowWindow(subject, "");
        }
        /// <summary>
        /// An empty path, as passed by the subject-only overload, becomes an AttachmentType with no
        /// file, which PrepareAndSendEmail leaves out.
        /// </summary>
        public bool ShowWindow(string subject, string attachment)
        {
            List<string> attachments = new List<string>();
            attachments.Add(attachment);
            return ShowWindow(null,subject, attachments);
        }
        public bool ShowWindow(string subject, List<string> attachments)
        {
            return ShowWindow(null,subject, attachments);
        }
        /// <summary>
        /// Returns false without showing anything when Outlook is not registered; otherwise blocks
        /// until the window closes and returns true only after a successful send. The attachment
        /// list must not be null.
        /// </summary>
        public bool ShowWindow(Customer customer, string subject, List<string> attachments)
        {
            this.customer = customer;
            if (!CheckIfOutlookInstalled())
                return false;
            foreach (string attachment in attachments)
                this.attachments.Add(new AttachmentType(attachment));
            tbSubject.Text = subject;
            ShowDialog();
            return done;
        }
        public static bool CheckIfOutlookInstalled()
        {
            // GetTypeFromProgID returns null when the ProgID is not registered, so this checks
            // that Outlook is installed, not that it is running.
            Type officeType = Type.GetTypeFromProgID("Outlook.Application");
            if (officeType != null)
                return true;
            return false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The customer is null when one of the overloads without a customer opened the window,
            // and the address list then starts empty.
            if(customer!=null)
            {
                tbCustomer.Text = customer.CompanyName;
                foreach (ContactPerson contact in customer.Contacts)
                {
                    contacts.Add(contact);
                }
            }
            // The lists are filled before RefreshButtons runs, so the Send button reflects the
            // initially checked addressees.
            RefreshAddressList(contacts);
            RefreshAttachmentList(attachments);
            RefreshButtons();
        }

        private void btnImportCustomer_Click(object sender, RoutedEventArgs e)
        {
            ChooseCustomer chooseCustomer = new ChooseCustomer(mainData, dictionary);
            chooseCustomer.Owner = this;
            // The out argument writes straight into the customer field, whatever GetCustomer
            // returns.
            if(chooseCustomer.GetCustomer(out customer))
            {
                contacts.Clear();
                tbCustomer.Text = customer.CompanyName;
                foreach (ContactPerson contact in customer.Contacts)
                {
                    contacts.Add(contact);
                }
                // Both the contact list and the checkboxes are cleared, so addressees added
                // earlier by hand or by import are dropped along with the previous customer's
                // contacts.
                lvAddressList.Items.Clear();
                RefreshAddressList(contacts);
            }
        }
        private void SortList(List<string> list)
        {
            list.Sort(delegate (string s1, string s2)
            {
                int result = s1.CompareTo(s2);
                return result;
            });
        }
        /// <summary>
        /// Adds a checkbox only for contacts whose nameAndEmail text is not already shown. For
        /// example, importing the same contact twice leaves one checkbox, and existing checkboxes
        /// keep their checked state.
        /// </summary>
        private void RefreshAddressList(List<ContactPerson> contacts)
        {
            foreach (ContactPerson contactPerson in contacts)
            {
                bool alreadyPresent = false;
                foreach (Object obj in lvAddressList.Items)
                {
                    if (obj is CheckBox)
                    {
                        CheckBox checkbox = obj as CheckBox;
                        ContactPerson contactPersonInCheckBox = checkbox.DataContext as ContactPerson;
                        if (contactPerson.nameAndEmail == contactPersonInCheckBox.nameAndEmail)
                        {
                            alreadyPresent = true;
                        }

                    }
                }
                if (!alreadyPresent)
                {
                    lvAddressList.Items.Add(PrepareContactCheckBox(contactPerson));
                }
            }
            RefreshButtons();
        }

        private void lvAddressList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshButtons();
        }

        private void btnAddNew_Click(object sender, RoutedEventArgs e)
        {
            AddNewContact addNewCotact = new AddNewContact(dictionary, mainData, true);
            addNewCotact.Owner = this;
            if (addNewCotact.ShowWindow(out OutlookContact contact))
            {
                // ConvertContact turns the new contact into a ContactPerson; the whole contact
                // list is passed again and the duplicate check keeps earlier entries from
                // doubling.
                contacts.Add(AddOrEditCustomer.ConvertContact(contact));
                RefreshAddressList(contacts);
            }            

        }

        private void btnImportFromOutlook_Click(object sender, RoutedEventArgs e)
        {

            ImportFromOutlook importFromOutlook = new ImportFromOutlook(dictionary, mainData);
            importFromOutlook.Owner = this;
            if (importFromOutlook.ShowWindow(out OutlookContact contact))
            {
                contacts.Add(AddOrEditCustomer.ConvertContact(contact));
                RefreshAddressList(contacts);
            }
        }

        private void RefreshAttachmentList(List<AttachmentType> attachments)
        {
            // The list is rebuilt from the attachments field with every entry checked.
            lvAttachments.Items.Clear();
            if (attachments != null)
            {
                if (attachments.Count == 0)
                    return;
                foreach (AttachmentType attachment in attachments)
                {
                    CheckBox cb = PrepareAttachmentCheckBox(attachment);
                    cb.IsChecked = true;
                    lvAttachments.Items.Add(cb);

                }
            }
            if(lvAttachments.Items[0] is CheckBox)
            {
                CheckBox cb = lvAttachments.Items[0] as CheckBox;
                if(cb.DataContext is AttachmentType)
                {
                    AttachmentType attachment = cb.DataContext as AttachmentType;
                    string filepath = attachment.Filename;
                }
                
            }                
        }

        /// <summary>
        /// Content is bound to nameAndEmail with the contact as DataContext, so Content holds the
        /// text that PrepareAndSendEmail later parses back into an address. The box starts checked,
        /// so a new addressee counts immediately.
        /// </summary>
        private CheckBox PrepareContactCheckBox(ContactPerson contact)
        {
            CheckBox cb = new CheckBox();

            cb.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            cb.HorizontalAlignment = HorizontalAlignment.Stretch;
            cb.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
            cb.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;

            Binding binding = new Binding();
            binding.Path = new System.Windows.PropertyPath("nameAndEmail");
            cb.SetBinding(CheckBox.ContentProperty, binding);

            cb.DataContext = contact;
            cb.Margin = new Thickness(10, 2, 2, 0);
            cb.FontSize = 12;
            cb.IsChecked = true;
            cb.Click += new RoutedEventHandler(cb_Click);
            return cb;
        }
        private CheckBox PrepareAttachmentCheckBox(AttachmentType attachment)
        {
            CheckBox cb = new CheckBox();

            cb.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            cb.HorizontalAlignment = HorizontalAlignment.Stretch;
            cb.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
            cb.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;

            Binding binding = new Binding();
            binding.Path = new System.Windows.PropertyPath("Filename");
            cb.SetBinding(CheckBox.ContentProperty, binding);

            cb.DataContext = attachment;
            cb.Margin = new Thickness(10, 2, 2, 0);
            cb.FontSize = 12;
            cb.IsChecked = true;
            cb.Click += new RoutedEventHandler(cb_Click);
            return cb;
        }

        /// <summary>
        /// Shared by addressee and attachment checkboxes; it re-evaluates the Send button after
        /// each toggle.
        /// </summary>
        void cb_Click(object sender, RoutedEventArgs e)
        {
            RefreshButtons();
            CheckBox cb = sender as CheckBox;
            lvAddressList.SelectedItem = cb;
        }

        private void tb_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshButtons();
        }

        /// <summary>
        /// Uses the Windows Forms dialog; the chosen file is appended checked to the list view.
        /// </summary>
        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
            if(openFileDialog.ShowDialog()==System.Windows.Forms.DialogResult.OK)
            {
                if (!lvAttachments.Items.Contains(openFileDialog.FileName))
                {
                    CheckBox cb = PrepareAttachmentCheckBox(new AttachmentType(openFileDialog.FileName));
                    cb.IsChecked = true;
                    lvAttachments.Items.Add(cb);
                }
            }

            RefreshButtons();
        }

        private void lvAttachments_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshButtons();
        }



        void RefreshButtons()
        {
            // Guards against calls made before the button exists.
            if (btnSend != null)
            {
                if (CheckSettings())
                    btnSend.IsEnabled = true;
                else
                    btnSend.IsEnabled = false;
            }
        }

        /// <summary>
        /// Every item in the address list is cast to CheckBox, so that list must hold only
        /// checkboxes. The message text and attachments are not required.
        /// </summary>
        bool CheckSettings()
        {
            bool addresseeChecked = false;
            foreach (CheckBox cb in lvAddressList.Items)
            {
                if (cb.IsChecked == true)
                {
                    addresseeChecked = true;
                    break;
                }
            }
            if (!addresseeChecked)
                return false;

            if (String.IsNullOrEmpty(tbSubject.Text))
                return false;

            return true;
        }

        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            if (CheckSettings())
            {
                // Runs on a thread-pool thread. Each Dispatcher.Invoke blocks the task until the
                // UI thread has run it. The bar's maximum of 600 matches 100 steps before sending
                // plus 500 after a successful send, each 10 ms apart: about 1 s before the send
                // and 5 s after it. The window stays disabled and on top meanwhile.
                Task measurementsTask = new Task(() => {

                    this.Dispatcher.Invoke(new Action(() => {
                        this.Activate();
                        this.Topmost = true;
                        this.IsEnabled = false;
                        pbProgress.Minimum = 0;
                        pbProgress.Maximum = 600;
                        pbProgress.Value = 0;
                        spProgress.Visibility = Visibility.Visible;
                    }));
                    for (int cnt = 0; cnt < 100; cnt++)
                    {
                        this.Dispatcher.Invoke(new Action(() => {

                            pbProgress.Value++;
                        }));
                        Thread.Sleep(10);
                    }

                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        // Executed on the UI thread because it reads the controls and may show
                        // message boxes. An error ends the send, and the window still closes.
                        try
                        {
                            if (PrepareAndSendEmail(false))
                            {
                                done = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message);
                        }

                    }));
                    this.Dispatcher.Invoke(new Action(() => {
                        this.Activate();
                        this.Topmost = true;
                    }));
                    // Invoke has already returned, so done holds the send result here. After a
                    // failure the 500 steps are skipped and the window closes at once; either way
                    // ShowWindow then returns done.
                    if(done)
                    {
                        for (int cnt = 0; cnt < 500; cnt++)
                        {
                            this.Dispatcher.Invoke(new Action(() => {

                                pbProgress.Value++;
                            }));
                            Thread.Sleep(10);
                        }
                    }
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        spProgress.Visibility = Visibility.Collapsed;
                        this.Close();
                    }));

                });
                measurementsTask.Start();
            }
            else
                PrepareAndSendEmail(true);            
        }
        private void btnDisplay_Click(object sender, RoutedEventArgs e)
        {
            PrepareAndSendEmail(true);
        }
        /// <summary>
        /// Returns true only when Email.SendEmail reports no error; the display flag chooses
        /// between opening the message in Outlook and sending it.
        /// </summary>
        bool PrepareAndSendEmail(bool display)
        {
            List<string> selectedAddresses = new List<string>();
            foreach (CheckBox cb in lvAddressList.Items)
            {
                if (cb.IsChecked == true)
                {
                    string addressee = (string)cb.Content;

                    ContactPerson cp = default(ContactPerson);
                    // Addresses come from parsing each checked box's nameAndEmail text; text that
                    // does not convert is skipped.
                    if (ContactPerson.TryConvertToContactPerson(addressee, ref cp))
                        selectedAddresses.Add(cp.emailAddress);
                }
            }
            List<string> attachments = new List<string>();
            foreach (CheckBox cb in lvAttachments.Items)
            {
                if (cb.IsChecked == true)
                {
                    if (cb.DataContext is AttachmentType)
                    {
                        AttachmentType a = cb.DataContext as AttachmentType;
                        if (!String.IsNullOrEmpty(a.Filepath))
                            attachments.Add(a.Filepath);
                    }
                }
            }

            // Each file is compared with the per-file limit and the running total with the
            // whole-message limit, so several files that each pass can still be rejected together.
            // The message states a limit in MB by dividing bytes by 1,000,000; for example,
            // 5000000 bytes shows as 5.
            long totalSize = 0;
            foreach(string attachment in attachments)
            {
                long fileSize = new System.IO.FileInfo(attachment).Length;
                totalSize += fileSize;

                if (fileSize > Constants.MAX_ATTACHMENT_SIZE) 
                {
                    MessageBox.Show(dictionary.Translate("CannotSendEmail!") + " " + dictionary.Translate("MaxAttachmentSize") + " = " + (Constants.MAX_ATTACHMENT_SIZE / 1000000d).ToString() + "MB", dictionary.Translate("Error!"));
                    return false;
                }
            }
            if(totalSize> Constants.MAX_EMAIL_SIZE) {
                MessageBox.Show(dictionary.Translate("CannotSendEmail!") + " " + dictionary.Translate("MaxEmailSize") + " = " + (Constants.MAX_EMAIL_SIZE / 1000000d).ToString() + "MB", dictionary.Translate("Error!"));
                return false;
            }

            try
            {
                // Starts outlook.exe minimized through the shell only when no process named
                // OUTLOOK exists, and tracks it so the window can close it later. A failure is
                // only shown, and the send is still attempted.
                Process[] processCollection = Process.GetProcessesByName("OUTLOOK");
                if (processCollection.Count().Equals(0))
                {
                    outlookProcess = new Process();
                    outlookProcess.StartInfo.FileName = "outlook.exe";
                    outlookProcess.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
                    outlookProcess.StartInfo.CreateNoWindow = true;
                    outlookProcess.StartInfo.UseShellExecute = true;
                    outlookProcess.EnableRaisingEvents = true;
                    // The Exited event fires only because EnableRaisingEvents is set on the line
                    // above.
                    outlookProcess.Exited += new EventHandler(this.outlookProcess_Exited);
                    outlookProcess.Start();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
            // An empty string from SendEmail means success; any other text is the error message,
            // which is shown to the user.
            string retval = Email.SendEmail(selectedAddresses.ToArray(), tbSubject.Text, tbMessage.Text, attachments.ToArray(), display);
            if (String.IsNullOrEmpty(retval))
                return true;
            MessageBox.Show(retval);
            return false;

        }

        private void outlookProcess_Exited(object sender, EventArgs e)
        {
            // Clearing the field keeps Window_Closing from touching a process that has already
            // exited.
            outlookProcess = null;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // CloseMainWindow asks the Outlook instance this window started to close, and only
            // while that process is still tracked.
            if(outlookProcess!= null)
            {
                outlookProcess.CloseMainWindow();
            }
        }

        
    }
}
