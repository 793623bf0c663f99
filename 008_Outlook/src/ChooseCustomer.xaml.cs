/*
 * Modal customer picker that also manages the customer list. Window_Loaded fills the list view
 * from Customers.GetCustomerList and records the Monitoring licence status. CanUseOutlook later
 * reads that status to decide whether the add and edit dialogs mirror contacts into Outlook.
 * GetCustomer blocks in ShowDialog and returns the selected customer and whether one was chosen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

namespace Outlook
{
 public partial class ChooseCustomer : Window
 {
  private dmslib.Customers customers = null;
  private dmslib.MainData mainData = null;
  private bool done = false;
  private dmslib.Customer selectedCustomer = null;
  private dct.LngDictionary dictionary;
  private dmslib.Checker.Statuses licStatus = new dmslib.Checker.Statuses();

  public ChooseCustomer(dmslib.MainData mainData, dct.LngDictionary dictionary)
  {
   this.mainData = mainData;
   customers = new dmslib.Customers(mainData);
   this.dictionary = dictionary;
   InitializeComponent();
   this.Resources = dictionary.SetLanguage();
  }

  public bool GetCustomer(out dmslib.Customer customer)
  {
   this.ShowDialog();
   customer = selectedCustomer;
   return done;
  }

  private void Window_Loaded(object sender, RoutedEventArgs e)
  {
   RefreshCustomerList();
   string lic = System.IO.Path.Combine(mainData.mainDirectoryPath, mainData.configFolder, mainData.licenseFilename);
   dmslib.Checker.Access(mainData, lic, dmslib.Checker.Options.Monitoring, out licStatus);
  }

  private void RefreshCustomerList()
  {
   lvCustomerList.Items.Clear();
   foreach (var item in customers.GetCustomerList()) lvCustomerList.Items.Add(item);
  }

  private void btnRemove_Click(object sender, RoutedEventArgs e)
  {
   if (lvCustomerList.SelectedIndex == -1) return;
   if (dmslib.MyMessageBox.ShowWindow(this, dictionary.Translate("AreYouSureYouWantToRemoveContact?"), dictionary.Translate("Warning!")))
   {
    dmslib.Customer sel = lvCustomerList.SelectedItem as dmslib.Customer;
    // The customer's ID is removed through Contacts.RemoveCustomer before the local list drops the
    // customer and the view is rebuilt.
    Contacts.RemoveCustomer(mainData, sel.ID);
    customers.Remove(sel);
    RefreshCustomerList();
    btnEdit.IsEnabled = false;
    btnRemove.IsEnabled = false;
   }
  }

  /// <summary>
  /// Outlook counts as usable only when the Outlook.Application COM ProgID is registered on this
  /// machine and the licence status read at load time is valid.
  /// </summary>
  private bool CanUseOutlook()
  {
   Type officeType = Type.GetTypeFromProgID("Outlook.Application");
   if (officeType == null) return false;
   if (licStatus.valid == false) return false;
   return true;
  }

  private void btnEdit_Click(object sender, RoutedEventArgs e)
  {
   if (lvCustomerList.SelectedIndex == -1) return;
   // Indexing GetCustomerList by the view's SelectedIndex relies on RefreshCustomerList having
   // added the items in that list's order.
   dmslib.Customer customer = customers.GetCustomerList()[lvCustomerList.SelectedIndex];
   if (customer != null)
   {
    AddOrEditCustomer form = new AddOrEditCustomer(dictionary, mainData, CanUseOutlook());
    form.Owner = this;
    if (form.EditCustomer(customer))
    {
     RefreshCustomerList();
     // Saved only after an accepted edit, since EditCustomer changed the customer in place.
     customers.SaveCustomerList();
     btnEdit.IsEnabled = false;
     btnRemove.IsEnabled = false;

    }
   }
  }

  private void btnAddNew_Click(object sender, RoutedEventArgs e)
  {
   dmslib.Customer newCustomer;
   AddOrEditCustomer form = new AddOrEditCustomer(dictionary, mainData, CanUseOutlook());
   form.Owner = this;
   if (form.AddNewCustomer(customers, out newCustomer))
   {
    customers.Add(newCustomer);
    RefreshCustomerList();
   }

  }

  private void lvCustomerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
  {
   // Enables both buttons on any selection change; their click handlers themselves ignore a
   // SelectedIndex of -1.
   btnEdit.IsEnabled = true;
   btnRemove.IsEnabled = true;
  }

  private void lvCustomerList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
  {
   OK();
  }

  private void btnOK_Click(object sender, RoutedEventArgs e)
  {
   OK();
  }

  /// <summary>
  /// Shared by OK and double-click. Without a selection the window still closes, but done stays
  /// false, so GetCustomer returns false with a null customer.
  /// </summary>
  private void OK()
  {
   if (lvCustomerList.SelectedIndex == -1)
   {
   }
   else
   {
    selectedCustomer = lvCustomerList.SelectedItem as dmslib.Customer;
    done = true;
   }
   this.Close();
  }

  private void btnClose_Click(object sender, RoutedEventArgs e)
  {
   this.Close();
  }
 }
}
