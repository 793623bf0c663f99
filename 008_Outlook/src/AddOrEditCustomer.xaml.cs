/*
 * Modal dialog for creating or editing a customer and its contact persons. AddNewCustomer and
 * EditCustomer prepare the window and block in ShowDialog. The remove, add and import buttons
 * change the contact list view. OK copies the text boxes and the list back into the customer
 * object, which for edits is the caller's own instance. When emailActive holds, contact changes
 * are mirrored into the contact store through the Contacts helpers.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Outlook
{
 public partial class AddOrEditCustomer : Window
 {
  private dmslib.Customers customers = null;
  private dmslib.Customer customer;
  private bool done = false;
  dmslib.MainData mainData = null;
  private dct.LngDictionary dictionary;
  private bool emailActive = true;
  

  public AddOrEditCustomer(dct.LngDictionary dictionary, dmslib.MainData mainData, bool emailActive)
  {
   this.mainData = mainData;
   this.dictionary = dictionary;
   this.emailActive = emailActive;
   InitializeComponent();
   this.Resources = dictionary.SetLanguage();
  }

  /// <summary>
  /// The Monitoring licence check overrides the emailActive value passed to the constructor, so
  /// mirroring and the import button follow the licence at load time.
  /// </summary>
  private void Window_Loaded(object sender, RoutedEventArgs e)
  {
   string lic = System.IO.Path.Combine(mainData.mainDirectoryPath, mainData.configFolder, mainData.licenseFilename);
   dmslib.Checker.Statuses status = new dmslib.Checker.Statuses();
   emailActive = dmslib.Checker.Access(mainData, lic, dmslib.Checker.Options.Monitoring, out status);
   if (!emailActive) btnImportFromOutlook.Visibility = System.Windows.Visibility.Collapsed;
  }

  public bool AddNewCustomer(dmslib.Customers customers, out dmslib.Customer customer)
  {
   this.customers = customers;
   this.customer = new dmslib.Customer();
   this.ShowDialog();
   customer = this.customer;
   return done;
  }

  /// <summary>
  /// The text boxes and list are filled before ShowDialog because ShowDialog blocks until the
  /// window closes. OK then writes the changes straight into the passed customer.
  /// </summary>
  public bool EditCustomer(dmslib.Customer customer)
  {
   this.customer = customer;
   tbCompanyName.Text = customer.CompanyName;
   tbAddress.Text = customer.Address;
   foreach (var item in customer.Contacts)
   {
    lvContacts.Items.Add(item);
   }
   this.ShowDialog();
   return done;
  }

  private void btnRemove_Click(object sender, RoutedEventArgs e)
  {
   if (lvContacts.SelectedIndex == -1) return;
   if (dmslib.MyMessageBox.ShowWindow(this, dictionary.Translate("AreYouSureYouWantToRemoveContact?"), dictionary.Translate("Warning!")))
   {
    dmslib.ContactPerson contactPerson = lvContacts.SelectedItem as dmslib.ContactPerson;
    lvContacts.Items.Remove(lvContacts.SelectedItem);
    btnRemove.IsEnabled = false;
    // The store entry is removed right away, by full name, rather than when OK is pressed.
    if(emailActive) Contacts.RemoveContact(mainData, contactPerson.fullName);
   }
  }

  private void btnAddNew_Click(object sender, RoutedEventArgs e)
  {
   AddNewContact form = new AddNewContact(dictionary, mainData, emailActive);
   form.Owner = this;
   Contacts.OutlookContact contact = null;
   if (form.ShowWindow(out contact)) lvContacts.Items.Add(ConvertContact(contact));

  }

  private void btnImportFromOutlook_Click(object sender, RoutedEventArgs e)
  {
   if (emailActive)
   {
    ImportFromOutlook form = new ImportFromOutlook(dictionary, mainData);
    form.Owner = this;
    Contacts.OutlookContact contact = null;
    if (form.ShowWindow(out contact)) lvContacts.Items.Add(ConvertContact(contact));
   }

  }

  /// <summary>
  /// These overloads convert between the dialog's contact type and the customer's ContactPerson;
  /// converting to OutlookContact leaves companyID empty.
  /// </summary>
  public static dmslib.ContactPerson ConvertContact(Contacts.OutlookContact contact)
  {
   return new dmslib.ContactPerson(contact.fullName, contact.emailAddress);
  }

  public static Contacts.OutlookContact ConvertContact(dmslib.ContactPerson contact)
  {
   return new Contacts.OutlookContact { companyID = "", fullName = contact.fullName, emailAddress = contact.emailAddress };
  }

  private void btnClose_Click(object sender, RoutedEventArgs e)
  {
   customer = null;
   this.Close();
  }

  private void btnOK_Click(object sender, RoutedEventArgs e)
  {
   if (CheckData())
   {
    // The company name doubles as the customer ID, and that ID becomes the companyID of each
    // contact sent to AddCustomerAndContact.
    customer.ID = tbCompanyName.Text;
    customer.CompanyName = tbCompanyName.Text;
    customer.Address = tbAddress.Text;
    // The contact list is rebuilt from the list view, so additions and removals made in the dialog
    // replace the old list.
    customer.Contacts = new List<dmslib.ContactPerson>();
    foreach (var item in lvContacts.Items)
    {
     dmslib.ContactPerson person = item as dmslib.ContactPerson;
     customer.Contacts.Add(person);
     if (emailActive)
     {
      Contacts.OutlookContact contact = new Contacts.OutlookContact { fullName = person.fullName, emailAddress = person.emailAddress, companyID = customer.ID };
      Contacts.AddCustomerAndContact(mainData, contact);
     }
    }
    done = true;
    this.Close();
   }
  }

  private bool CheckData()
  {
   if (string.IsNullOrWhiteSpace(tbCompanyName.Text))
   {
    // Only a blank company name blocks OK; the box is marked red and the dialog stays open.
    tbCompanyName.Background = Brushes.Red;
    return false;
   }
   return true;
  }

  private void lvContacts_SelectionChanged(object sender, SelectionChangedEventArgs e)
  {
   if (lvContacts.SelectedIndex == -1) return;
   btnRemove.IsEnabled = true;
  }
 }
}
