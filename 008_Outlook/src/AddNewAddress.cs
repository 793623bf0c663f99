/*
 * Lets the user pick email addresses for a caller through a modal dialog. Window_Loaded fetches
 * contacts from Contacts.GetContacts and shows one check box per contact, in the same order. OK
 * collects the typed address and the checked contacts' addresses into a list. ShowWindow returns
 * that list once the dialog closes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Outlook
{
 public partial class AddNewAddress : Window
 {
  /// <summary>
  /// Filled only by OK, so closing the window any other way makes ShowWindow return an empty list
  /// rather than null.
  /// </summary>
  private List<string> outContacts = new List<string>();
  private List<Contacts.OutlookContact> outlookContacts;
  dmslib.MainData mainData = null;

  public AddNewAddress(dct.LngDictionary dictionary, dmslib.MainData mainData)
  {
   this.mainData = mainData;
   InitializeComponent();
   this.Resources = dictionary.SetLanguage();
  }

  private void Window_Loaded(object sender, RoutedEventArgs e)
  {
   outlookContacts = Contacts.GetContacts(mainData);

   foreach (Contacts.OutlookContact contact in outlookContacts)
   {
    CheckBox newItem = new CheckBox();
    newItem.VerticalAlignment = System.Windows.VerticalAlignment.Center;
    newItem.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
    newItem.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
    newItem.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
    newItem.Content = contact.fullName + " (" + contact.emailAddress + ")";
    newItem.Margin = new Thickness(10, 2, 2, 0);
    newItem.FontSize = 12;

    lvAddressList.Items.Add(newItem);
   }
  }

  public List<string> ShowWindow()
  {
   this.ShowDialog();
   return outContacts;
  }

  private void btnOK_Click(object sender, RoutedEventArgs e)
  {
   // The typed address goes in first and is checked only for being blank, not for email format.
   if (!string.IsNullOrWhiteSpace(tbNewAddress.Text)) outContacts.Add(tbNewAddress.Text);

   // Check box i maps to outlookContacts[i] because Window_Loaded added them in the same order.
   for (int i = 0; i < lvAddressList.Items.Count; i++)
   {
    CheckBox item = lvAddressList.Items[i] as CheckBox;
    if (item.IsChecked.GetValueOrDefault())
    {
     outContacts.Add(outlookContacts[i].emailAddress);
    }
   }

   this.Close();
  }
 }
}
