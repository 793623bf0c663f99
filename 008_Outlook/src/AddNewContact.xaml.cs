/*
 * Modal dialog that collects a name and email address for a new contact. OK runs CheckData and
 * builds an OutlookContact with an empty companyID. When emailActive is set, it also stores the
 * contact through Contacts.AddContact. With emailActive off, the duplicate and format checks and
 * the store are skipped, and only the object is handed back. ShowWindow returns done and that
 * contact after the dialog closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Outlook
{
 public partial class AddNewContact : Window
 {
  /// <summary>
  /// Set only by a successful OK; ShowWindow returns it, so cancelling or closing the window yields
  /// false.
  /// </summary>
  private bool done = false;
  private Contacts.OutlookContact contact;
  dmslib.MainData mainData = null;
  private dct.LngDictionary dictionary;
  private bool emailActive = true;


  public AddNewContact(dct.LngDictionary dictionary, dmslib.MainData mainData, bool emailActive)
  {
   this.mainData = mainData;
   this.dictionary = dictionary;
   this.emailActive = emailActive;
   InitializeComponent();
   this.Resources = dictionary.SetLanguage();
  }

  public bool ShowWindow(out Contacts.OutlookContact contact)
  {
   this.ShowDialog();
   contact = this.contact;
   return done;
  }

  private void tbName_TextChanged(object sender, TextChangedEventArgs e)
  {
  }


  private void tbNewAddress_TextChanged(object sender, TextChangedEventArgs e)
  {
  }

  /// <summary>
  /// Checks in order: name present, name not already a contact, email present, email format valid.
  /// The first failure stops the check and, if showMessage is set, shows a translated message. For
  /// the two lookup checks it also paints that box red, and a later passing check resets it to
  /// black.
  /// </summary>
  private bool CheckData(bool showMessage)
  {
   if (string.IsNullOrWhiteSpace(tbName.Text))
   {
    if(showMessage)MessageBox.Show(lblName.Content.ToString() + " - " + dictionary.Translate("cannotBeEmpty") + "!", dictionary.Translate("Error!"));
    return false;
   }
   if (emailActive)
   {
    if (Contacts.CheckIfContactExists(mainData, tbName.Text))
    {
     if (showMessage) MessageBox.Show("'" + tbName.Text + "' " + dictionary.Translate("contactAlreadyExistsInOutlookContactList!"), dictionary.Translate("Error!"));
     tbName.Foreground = Brushes.Red;
     return false;
    }
    tbName.Foreground = Brushes.Black;
   }

   if (string.IsNullOrWhiteSpace(tbNewAddress.Text))
   {
    if (showMessage) MessageBox.Show(lblEmail.Content.ToString() + " - " + dictionary.Translate("cannotBeEmpty") + "!", dictionary.Translate("Error!"));
    return false;
   }
   if (emailActive)
   {
    if (Contacts.CheckIfEmailIsValid(tbNewAddress.Text)==false)
    {
     if (showMessage) MessageBox.Show(dictionary.Translate("InvalidEmailAddress!"), dictionary.Translate("Error!"));
     tbNewAddress.Foreground = Brushes.Red;
     return false;
    }
    tbNewAddress.Foreground = Brushes.Black;
   }
   return true;

  }

  private void btnOK_Click(object sender, RoutedEventArgs e)
  {
   if (CheckData(true))
   {
    contact = new Contacts.OutlookContact { fullName = tbName.Text, companyID = "", emailAddress = tbNewAddress.Text };
    if (emailActive)
    {
     Contacts.AddContact(mainData, contact);
     done = true;

     this.Close();
    }
    else
    {
     done = true;
     this.Close();
    }
   }
  }

  private void btnCancel_Click(object sender, RoutedEventArgs e)
  {
   // Clearing the contact makes ShowWindow hand back null alongside false.
   contact = null;
   this.Close();
  }
 }
}
