/*
 * Reads and edits Outlook contacts through COM interop, centred on a "DMS" subfolder of the
 * default Contacts folder. That folder holds contact items plus distribution lists whose DLName is
 * a customer ID. GetContacts merges the DMS folder, the default Contacts folder and the Exchange
 * global address list into one name-sorted list, dropping repeated name and email pairs. The write
 * methods check names by resolving them through the Outlook session, then walk the DMS folder's
 * items by 1-based index. Failures are logged with MyLog.Write and reported as false or as a
 * partly filled list.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Collections.Generic;
using System.Net.Mail;
using System.Windows.Media.Animation;
using dmslib;

namespace Outlook
{
    /// <summary>
    /// Keeps no per-call state: the only static field is the folder name, and each method that
    /// works with Outlook directly opens its own Application object. The only ordering between
    /// calls comes from the Outlook data itself; for example, AddContactToCustomer returns false
    /// unless the contact is already in the DMS folder.
    /// </summary>
    public static class Contacts
    {
        /// <summary>
        /// Compared with each Contacts subfolder's AddressBookName to find the DMS address book. It
        /// is also the name passed to Folders.Add when a method has to create that folder.
        /// </summary>
        private static string DMSAddressBook = "DMS";

        /// <summary>
        /// Plain carrier for one entry. The readers fill only fullName and emailAddress; companyID
        /// is read only by the customer methods, which match it against a distribution list's
        /// DLName.
        /// </summary>
        public class OutlookContact
        {
            /// <summary>
            /// Customer key. When it is blank, AddContactToCustomer and AddCustomerAndContact skip
            /// all distribution-list work.
            /// </summary>
            public string companyID { get; set; }
            /// <summary>
            /// Compared with == (exact, case-sensitive) against ContactItem.FullName, passed to
            /// CreateRecipient for resolution, and used as the sort key in GetContacts.
            /// </summary>
            public string fullName { get; set; }
            /// <summary>
            /// Together with fullName, forms the duplicate key used by the three merge helpers.
            /// </summary>
            public string emailAddress { get; set; }
        }

        /// <summary>
        /// Fills one list in three passes: DMS, then the default folder, then Exchange. Each pass
        /// skips a name and email pair that is already present, so an entry found in several
        /// sources appears once, as the object from the earliest source. A source that throws
        /// inside its try still contributes what it read before the failure.
        /// </summary>
        public static List<OutlookContact> GetContacts(MainData mainData)
        {            
            List<OutlookContact> outContacts = new List<OutlookContact>();

            AddDMSContacts(mainData, outContacts);
            AddDefaultContacts(mainData, outContacts);
            AddExchangeContacts(mainData, outContacts);

            // sorteren
            outContacts.Sort(delegate (OutlookContact x, OutlookContact y)
            {
                // string.Compare is culture-sensitive and ranks null below any string, so contacts
                // without a name sort first. For example, "beta", "Alpha" and null end up as null,
                // "Alpha", "beta".
                return string.Compare(x.fullName, y.fullName);
            });

            return outContacts;
        }

        /// <summary>
        /// Only fullName is used; emailAddress and companyID play no part in the check.
        /// </summary>
        public static bool CheckIfContactExists(MainData mainData, OutlookContact newContact)
        {
            return CheckIfContactExists(mainData, newContact.fullName);
        }

        /// <summary>
        /// Returns true only when Outlook resolves the name to a recipient whose Name equals the
        /// input exactly and whose Address is non-blank. A partial match, such as "Sales" resolving
        /// to "Sales Team", gives false. Resolution searches whatever address books the session
        /// uses, not only the DMS folder. A COM failure is logged and treated as "not found".
        /// </summary>
        public static bool CheckIfContactExists(MainData mainData, string name)
        {
            try
            {
                // Create an instance of the Outlook Application
                Microsoft.Office.Interop.Outlook.Application objectOutlook = (Microsoft.Office.Interop.Outlook.Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("0006F03A-0000-0000-C000-000000000046")));

                Microsoft.Office.Interop.Outlook.NameSpace outlookNameSpace = objectOutlook.GetNamespace("MAPI");
                Microsoft.Office.Interop.Outlook.Recipient outlookRecipient = objectOutlook.Session.CreateRecipient(name);

                // The boolean that Resolve returns is ignored. The outcome is judged from the Name
                // and Address the recipient holds after the call.
                outlookRecipient.Resolve();
                if (name == outlookRecipient.Name && !string.IsNullOrWhiteSpace(outlookRecipient.Address))
                    return true;
                return false;
            }
            catch (Exception e)
            {
                // Only the exception message is logged; the stack trace is not kept.
                MyLog.Write(mainData, "Outlook.CheckIfContactExists: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes the distribution list whose DLName equals customerID from each DMS folder,
        /// removing only the first match in each. It first makes sure the DMS folder exists,
        /// creating it if needed. It returns true whether or not a list was found; it returns false
        /// only for a blank ID or an Outlook error.
        /// </summary>
        public static bool RemoveCustomer(MainData mainData, string customerID)
        {
            if (string.IsNullOrWhiteSpace(customerID))
                return false;

            try
            {
                // Create an instance of the Outlook Application
                Microsoft.Office.Interop.Outlook.Application objectOutlook = (Microsoft.Office.Interop.Outlook.Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("0006F03A-0000-0000-C000-000000000046")));

                Microsoft.Office.Interop.Outlook.NameSpace nameSpace = objectOutlook.GetNamespace("MAPI");
                Microsoft.Office.Interop.Outlook.MAPIFolder contactFolder1 = nameSpace.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderContacts);

                bool addressbookExists = false;
                // Outlook collections are 1-based, so indexes run from 1 to Count through "< Count
                // + 1". With three subfolders the loop visits 1, 2 and 3. It does not stop at the
                // first match; the flag simply stays true.
                for (int folderNumber = 1; folderNumber < contactFolder1.Folders.Count + 1; folderNumber++)
                {
                    if (contactFolder1.Folders[folderNumber].AddressBookName == DMSAddressBook)
                        addressbookExists = true;
                }

                if (!addressbookExists)
                {
                    // Creates the subfolder under the default Contacts folder. Setting
                    // ShowAsOutlookAB lists it among Outlook's address books.
                    Microsoft.Office.Interop.Outlook.Folder newFolder = contactFolder1.Folders.Add(DMSAddressBook) as Microsoft.Office.Interop.Outlook.Folder;
                    newFolder.ShowAsOutlookAB = true;
                }

                // This scan runs after any creation, so a folder just added is included. If
                // several subfolders carry the DMS address book name, each is processed.
                for (int folderNumber = 1; folderNumber < contactFolder1.Folders.Count + 1; folderNumber++)
                {
                    if (contactFolder1.Folders[folderNumber].AddressBookName == DMSAddressBook)
                    {
                        Microsoft.Office.Interop.Outlook.Folder contactFolder = contactFolder1.Folders[folderNumber] as Microsoft.Office.Interop.Outlook.Folder;
                        if (!string.IsNullOrWhiteSpace(customerID))
                        {
                            Microsoft.Office.Interop.Outlook.DistListItem contact = null;
                            // The break straight after Remove(i) matters. Removing an item shifts
                            // later items down one index, so continuing would skip the next item
                            // while Count shrinks. Only the first matching list in each folder is
                            // deleted.
                            for (int i = 1; i < contactFolder.Items.Count + 1; i++)
                            {
                                // A folder can hold contacts and lists side by side; this type
                                // test skips anything that is not a distribution list.
                                if (contactFolder.Items[i] is Microsoft.Office.Interop.Outlook.DistListItem)
                                {
                                    Microsoft.Office.Interop.Outlook.DistListItem DL = contactFolder.Items[i] as Microsoft.Office.Interop.Outlook.DistListItem;
                                    if (DL.DLName == customerID)
                                    {
                                        contact = (Microsoft.Office.Interop.Outlook.DistListItem)contactFolder.Items[i];
                                        contactFolder.Items.Remove(i);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                MyLog.Write(mainData, "Outlook.RemoveCustomer: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes the contact whose FullName equals contactToRemove from the DMS folder. The name
        /// must first resolve exactly through CheckIfContactExists, otherwise the result is false.
        /// The method returns true without deleting when the DMS folder is missing, or when another
        /// Contacts subfolder holds a contact of that name. Otherwise it removes the first match in
        /// each DMS folder. Unlike the add methods, it never creates the folder.
        /// </summary>
        public static bool RemoveContact(MainData mainData, string contactToRemove)
        {
            if (string.IsNullOrWhiteSpace(contactToRemove))
                return false;

            Microsoft.Office.Interop.Outlook.ContactItem contactItem = null;

            OutlookContact contact = new OutlookContact
            {
                fullName = contactToRemove
            };

            if (!CheckIfContactExists(mainData, contact))
                return false;

            try
            {
                // Create an instance of the Outlook Application
                Microsoft.Office.Interop.Outlook.Application objectOutlook = (Microsoft.Office.Interop.Outlook.Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("0006F03A-0000-0000-C000-000000000046")));

                Microsoft.Office.Interop.Outlook.NameSpace nameSpace = objectOutlook.GetNamespace("MAPI");
                Microsoft.Office.Interop.Outlook.MAPIFolder contactFolder1 = nameSpace.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderContacts);

                bool addressbookExists = false;
                for (int folderNumber = 1; folderNumber < contactFolder1.Folders.Count + 1; folderNumber++)
                {
                    if (contactFolder1.Folders[folderNumber].AddressBookName == DMSAddressBook)
                        addressbookExists = true;
                }

                // A missing DMS folder means there is nothing of this module's to delete, and that
                // is reported as success.
                if (!addressbookExists)
                {
                    return true;
                }

                // Subfolders other than DMS are checked first, and a same-named contact in any of
                // them ends the call with true before the delete loop runs, leaving the DMS copy
                // in place. Only subfolders are searched here, not items directly in the default
                // Contacts folder.
                for (int folderNumber = 1; folderNumber < contactFolder1.Folders.Count + 1; folderNumber++)
                {
                    if (contactFolder1.Folders[folderNumber].AddressBookName != DMSAddressBook)
                    {
                        Microsoft.Office.Interop.Outlook.Folder contactFolder = contactFolder1.Folders[folderNumber] as Microsoft.Office.Interop.Outlook.Folder;
                        for (int i = 1; i < contactFolder.Items.Count + 1; i++)
                        {
                            if (contactFolder.Items[i] is Microsoft.Office.Interop.Outlook.ContactItem)
                            {
                                Microsoft.Office.Interop.Outlook.ContactItem oContact = (Microsoft.Office.Interop.Outlook.ContactItem)contactFolder.Items[i];
                                if (oContact.FullName == contactToRemove)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }

                for (int folderNumber = 1; folderNumber < contactFolder1.Folders.Count + 1; folderNumber++)
                {
                    if (contactFolder1.Folders[folderNumber].AddressBookName == DMSAddressBook)
                    {
                        Microsoft.Office.Interop.Outlook.Folder contactFolder = contactFolder1.Folders[folderNumber] as Microsoft.Office.Interop.Outlook.Folder;
                        for (int i = 1; i < contactFolder.Items.Count + 1; i++)
                        {
                            if (contactFolder.Items[i] is Microsoft.Office.Interop.Outlook.ContactItem)
                            {
                                Microsoft.Office.Interop.Outlook.ContactItem oContact = (Microsoft.Office.Interop.Outlook.ContactItem)contactFolder.Items[i];
                                if (oContact.FullName == contactToRemove)
                                {
                                    contactItem = oContact;
                                    // For the same index-shift reason as in RemoveCustomer, the
                                    // break limits deletion to one item per DMS folder.
                                    contactFolder.Items.Remove(i);
                                    break;
                                }
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                MyLog.Write(mainData, "Outlook.RemoveContact: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Puts a contact into the DMS folder, creating the folder if needed. It needs a non-blank
        /// name and email, and returns false when the name already resolves exactly in Outlook, so
        /// only names that do not yet resolve get through. In each DMS folder, a ContactItem with
        /// the same FullName has its Email1Address overwritten and saved; otherwise a new contact
        /// item is created. The result is true even if no folder matched.
        /// </summary>
        public static bool AddContact(MainData mainData, OutlookContact newContact)
        {
            if (string.IsNullOrWhiteSpace(newContact.fullName))
                return false;

            if (string.IsNullOrWhiteSpace(newContact.emailAddress))
                return false;

            if (CheckIfContactExists(mainData, newContact))
                return false;

            Microsoft.Office.Interop.Outlook.ContactItem contactItem = null;

            try
            {
                // Create an instance of the Outlook Application
                Microsoft.Office.Interop.Outlook.Application objectOutlook = (Microsoft.Office.Interop.Outlook.Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("0006F03A-0000-0000-C000-000000000046")));

                Microsoft.Office.Interop.Outlook.NameSpace nameSpace = objectOutlook.GetNamespace("MAPI");
                Microsoft.Office.Interop.Outlook.MAPIFolder contactFolder1 = nameSpace.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderContacts);

                bool addressbookExists = false;
                for (int folderNumber = 1; folderNumber < contactFolder1.Folders.Count + 1; folderNumber++)
                {
                    if (contactFolder1.Folders[folderNumber].AddressBookName == DMSAddressBook)
                        addressbookExists = true;
                }

                if (!addressbookExists)
                {
                    Microsoft.Office.Interop.Outlook.Folder newFolder = contactFolder1.Folders.Add(DMSAddressBook) as Microsoft.Office.Interop.Outlook.Folder;
                    newFolder.ShowAsOutlookAB = true;
                }

                for (int folderNumber = 1; folderNumber < contactFolder1.Folders.Count + 1; folderNumber++)
                {
                    if (contactFolder1.Folders[folderNumber].AddressBookName == DMSAddressBook)
                    {
                        Microsoft.Office.Interop.Outlook.Folder contactFolder = contactFolder1.Folders[folderNumber] as Microsoft.Office.Interop.Outlook.Folder;
                        // One Items reference serves both the scan and the Add below, so the new
                        // item goes into the same collection that was just searched.
                        Microsoft.Office.Interop.Outlook.Items contactItems = contactFolder.Items;

                        bool contactExists = false;                        
                        for (int i = 1; i < contactItems.Count + 1; i++)
                        {
                            if (contactItems[i] is Microsoft.Office.Interop.Outlook.ContactItem)
                            {
                                Microsoft.Office.Interop.Outlook.ContactItem oContact = (Microsoft.Office.Interop.Outlook.ContactItem)contactItems[i];
                                // This update branch handles a DMS entry with this exact FullName
                                // that the resolve check above did not match. Its address is
                                // replaced and saved rather than a second item being created.
                                if (oContact.FullName == newContact.fullName)
                                {
                                    oContact.Email1Address = newContact.emailAddress;
                                    oContact.Save();
                                    contactExists = true;
                                    contactItem = oContact;
                                    break;
                                }
                            }
                        }

                        if (!contactExists)
                        {
                            // "IPM.Contact" is the standard message class for a contact item.
                            // FullName and Email1Address are set before Save, which persists the
                            // item.
                            Microsoft.Office.Interop.Outlook.ContactItem oContact = contactItems.Add("IPM.Contact") as Microsoft.Office.Interop.Outlook.ContactItem;
                            oContact.FullName = newContact.fullName;
                            if (!string.IsNullOrWhiteSpace(newContact.emailAddress))
                                oContact.Email1Address = newContact.emailAddress;
                            oContact.Save();
                            contactItem = oContact;
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                MyLog.Write(mainData, "Outlook.AddContact: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Looser than CheckIfContactExists: returns true as soon as Outlook resolves fullName to
        /// any recipient with a non-blank Address, whatever that recipient's display name. So
        /// "Sales" resolving to "Sales Team" counts here. Blank input and COM errors give false.
        /// </summary>
        public static bool CheckIfCanCreateRecipient(MainData mainData, string fullName)
        {
            if (string.IsNullOrWhiteSpace(fullName))
                return false;

            try
            {
                // Create an instance of the Outlook Application
                Microsoft.Office.Interop.Outlook.Application objectOutlook = (Microsoft.Office.Interop.Outlook.Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("0006F03A-0000-0000-C000-000000000046")));

                Microsoft.Office.Interop.Outlook.Recipient outlookRecipient = objectOutlook.Session.CreateRecipient(fullName);
                outlookRecipient.Resolve();
                if (string.IsNullOrWhiteSpace(outlookRecipient.Address))
                {
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                MyLog.Write(mainData, "Outlook.CheckIfCanCreateRecipient: " + e.Message);
                return false;
            }

        }
        /// <summary>
        /// Links an existing DMS contact to a customer list. It needs a name and email, an exact
        /// resolve, and a ContactItem with that FullName in the DMS folder, whose address is
        /// refreshed. A missing contact gives false. With a companyID, a list with that DLName must
        /// already exist, otherwise false; the resolved recipient is added unless a member with the
        /// same Name is present. With a blank companyID, only the address update happens.
        /// </summary>
        public static bool AddContactToCustomer(MainData mainData, OutlookContact newContact)
        {
            if (string.IsNullOrWhiteSpace(newContact.fullName))
                return false;

            if (string.IsNullOrWhiteSpace(newContact.emailAddress))
                return false;

            // The reverse of AddContact's check: here the name must already resolve, or nothing is
            // changed.
            if (!CheckIfContactExists(mainData, newContact))
                return false;

            Microsoft.Office.Interop.Outlook.ContactItem contactItem = null;

            try
            {
                // Create an instance of the Outlook Application
                Microsoft.Office.Interop.Outlook.Application objectOutlook = (Microsoft.Office.Interop.Outlook.Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("0006F03A-0000-0000-C000-000000000046")));

                Microsoft.Office.Interop.Outlook.NameSpace nameSpace = objectOutlook.GetNamespace("MAPI");
                Microsoft.Office.Interop.Outlook.MAPIFolder contactFolder1 = nameSpace.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderContacts);

                bool addressbookExists = false;
                for (int folderNumber = 1; folderNumber < contactFolder1.Folders.Count + 1; folderNumber++)
                {
                    if (contactFolder1.Folders[folderNumber].AddressBookName == DMSAddressBook)
                        addressbookExists = true;
                }

                if (!addressbookExists)
                {
                    Microsoft.Office.Interop.Outlook.Folder newFolder = contactFolder1.Folders.Add(DMSAddressBook) as Microsoft.Office.Interop.Outlook.Folder;
                    newFolder.ShowAsOutlookAB = true;
                }

                for (int folderNumber = 1; folderNumber < contactFolder1.Folders.Count + 1; folderNumber++)
                {
                    if (contactFolder1.Folders[folderNumber].AddressBookName == DMSAddressBook)
                    {
                        Microsoft.Office.Interop.Outlook.Folder contactFolder = contactFolder1.Folders[folderNumber] as Microsoft.Office.Interop.Outlook.Folder;
                        Microsoft.Office.Interop.Outlook.Items contactItems = contactFolder.Items;

                        bool contactExists = false;
                        for (int i = 1; i < contactItems.Count + 1; i++)
                        {
                            if (contactItems[i] is Microsoft.Office.Interop.Outlook.ContactItem)
                            {
                                Microsoft.Office.Interop.Outlook.ContactItem oContact = (Microsoft.Office.Interop.Outlook.ContactItem)contactItems[i];
                                if (oContact.FullName == newContact.fullName)
                                {
                                    oContact.Email1Address = newContact.emailAddress;
                                    oContact.Save();
                                    contactExists = true;
                                    contactItem = oContact;
                                    break;
                                }
                            }
                        }

                        // This returns from inside the folder loop. If several DMS folders exist,
                        // one that lacks the contact ends the whole call with false, even though
                        // saves already made in earlier folders stay in place.
                        if (!contactExists)
                        {
                            return false;
                        }

                        if (!string.IsNullOrWhiteSpace(newContact.companyID))
                        {
                            bool customerExists = false;
                            Microsoft.Office.Interop.Outlook.DistListItem DL = null;
                            // There is no break, so when several lists share the DLName, the last
                            // one scanned is used.
                            for (int i = 1; i < contactItems.Count + 1; i++)
                            {
                                if (contactItems[i] is Microsoft.Office.Interop.Outlook.DistListItem)
                                {
                                    Microsoft.Office.Interop.Outlook.DistListItem listItem = contactItems[i] as Microsoft.Office.Interop.Outlook.DistListItem;
                                    if (listItem.DLName == newContact.companyID)
                                    {
                                        DL = (Microsoft.Office.Interop.Outlook.DistListItem)contactItems[i];
                                        customerExists = true;
                                    }
                                }
                            }


                            if (!customerExists)
                            {
                                return false;
                            }

                            if (DL != null)
                            {
                                // The recipient is built from fullName and resolved, so r.Name
                                // holds the display name that existing member names are compared
                                // against.
                                Microsoft.Office.Interop.Outlook.Recipient r = objectOutlook.Session.CreateRecipient(newContact.fullName);
                                r.Resolve();

                                bool alreadyAdded = false;
                                // Membership is judged by display name only; a member with the
                                // same name but a different address counts as already added. For
                                // example, members "Sales Team" and "Support" with r.Name
                                // "Support" set the flag, and no save happens.
                                for (int i = 1; i < DL.MemberCount + 1; i++)
                                {
                                    if (DL.GetMember(i).Name == r.Name)
                                        alreadyAdded = true;
                                }
                                if (!alreadyAdded)
                                {
                                    // Save persists the new membership, and it is skipped when
                                    // nothing changed.
                                    DL.AddMember(r);
                                    DL.Save();
                                }
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                MyLog.Write(mainData, "Outlook.AddContactToCustomer: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Same flow as AddContactToCustomer, except it creates whatever is missing instead of
        /// failing: the contact item, and a distribution list with DLName set to companyID. It also
        /// does not require the name to resolve beforehand. The member is added from the resolved
        /// recipient, again matched by display name.
        /// </summary>
        public static bool AddCustomerAndContact(MainData mainData, OutlookContact newContact)
        {
            if (string.IsNullOrWhiteSpace(newContact.fullName))
                return false;

            if (string.IsNullOrWhiteSpace(newContact.emailAddress))
                return false;

            Microsoft.Office.Interop.Outlook.ContactItem contactItem = null;

            try
            {
                // Create an instance of the Outlook Application
                Microsoft.Office.Interop.Outlook.Application objectOutlook = (Microsoft.Office.Interop.Outlook.Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("0006F03A-0000-0000-C000-000000000046")));

                Microsoft.Office.Interop.Outlook.NameSpace nameSpace = objectOutlook.GetNamespace("MAPI");
                Microsoft.Office.Interop.Outlook.MAPIFolder contactFolder1 = nameSpace.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderContacts);

                bool addressbookExists = false;
                for (int folderNumber = 1; folderNumber < contactFolder1.Folders.Count + 1; folderNumber++)
                {
                    if (contactFolder1.Folders[folderNumber].AddressBookName == DMSAddressBook)
                        addressbookExists = true;
                }

                if (!addressbookExists)
                {
                    Microsoft.Office.Interop.Outlook.Folder newFolder = contactFolder1.Folders.Add(DMSAddressBook) as Microsoft.Office.Interop.Outlook.Folder;
                    newFolder.ShowAsOutlookAB = true;
                }

                for (int folderNumber = 1; folderNumber < contactFolder1.Folders.Count + 1; folderNumber++)
                {
                    if (contactFolder1.Folders[folderNumber].AddressBookName == DMSAddressBook)
                    {
                        Microsoft.Office.Interop.Outlook.Folder contactFolder = contactFolder1.Folders[folderNumber] as Microsoft.Office.Interop.Outlook.Folder;
                        Microsoft.Office.Interop.Outlook.Items contactItems = contactFolder.Items;

                        bool contactExists = false;
                        for (int i = 1; i < contactItems.Count + 1; i++)
                        {
                            if (contactItems[i] is Microsoft.Office.Interop.Outlook.ContactItem)
                            {
                                Microsoft.Office.Interop.Outlook.ContactItem oContact = (Microsoft.Office.Interop.Outlook.ContactItem)contactItems[i];
                                if (oContact.FullName == newContact.fullName)
                                {
                                    oContact.Email1Address = newContact.emailAddress;
                                    oContact.Save();
                                    contactExists = true;
                                    contactItem = oContact;
                                    break;
                                }
                            }
                        }

                        if (!contactExists)
                        {
                            Microsoft.Office.Interop.Outlook.ContactItem oContact = contactItems.Add("IPM.Contact") as Microsoft.Office.Interop.Outlook.ContactItem;
                            oContact.FullName = newContact.fullName;
                            if (!string.IsNullOrWhiteSpace(newContact.emailAddress))
                                oContact.Email1Address = newContact.emailAddress;
                            oContact.Save();
                            contactItem = oContact;
                        }

                        // The list search runs after the contact is saved, over the same Items
                        // collection. A freshly added contact there fails the DistListItem test
                        // and is skipped.
                        if (!string.IsNullOrWhiteSpace(newContact.companyID))
                        {
                            bool customerExists = false;
                            Microsoft.Office.Interop.Outlook.DistListItem DL = null;

                            for (int i = 1; i < contactItems.Count + 1; i++)
                            {
                                if (contactItems[i] is Microsoft.Office.Interop.Outlook.DistListItem)
                                {
                                    Microsoft.Office.Interop.Outlook.DistListItem listItem = contactItems[i] as Microsoft.Office.Interop.Outlook.DistListItem;
                                    if (listItem.DLName == newContact.companyID)
                                    {
                                        DL = (Microsoft.Office.Interop.Outlook.DistListItem)contactItems[i];
                                        customerExists = true;
                                    }
                                }
                            }

                            if (!customerExists)
                            {
                                // "IPM.DistList" is the standard message class for a distribution
                                // list. The new list is saved once with its name, then saved again
                                // below after AddMember.
                                DL = contactItems.Add("IPM.DistList") as Microsoft.Office.Interop.Outlook.DistListItem;
                                DL.DLName = newContact.companyID;
                                DL.Save();
                            }

                            if (DL != null)
                            {

                                Microsoft.Office.Interop.Outlook.Recipient r = objectOutlook.Session.CreateRecipient(newContact.fullName);
                                r.Resolve();

                                bool alreadyAdded = false;
                                for (int i = 1; i < DL.MemberCount + 1; i++)
                                {
                                    if (DL.GetMember(i).Name == r.Name)
                                        alreadyAdded = true;
                                }

                                if (!alreadyAdded)
                                {
                                    DL.AddMember(r);
                                    DL.Save();
                                }
                            }
                        }
                    }
                }
                return true;

            }
            catch (Exception e)
            {
                MyLog.Write(mainData, "Outlook.AddCustomerAndContact: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Merges the DMS folder's entries into contactList, skipping any name and email pair
        /// already present.
        /// </summary>
        private static void AddDMSContacts(MainData mainData, List<OutlookContact> contactList)
        {
            List<OutlookContact> dmsContacts = GetDMSContacts(mainData);

            foreach (OutlookContact contact in dmsContacts)
            {
                if (!contactList.Exists(x => x.fullName == contact.fullName && x.emailAddress == contact.emailAddress))
                    contactList.Add(contact);
            }
        }

        /// <summary>
        /// Reads every ContactItem in each DMS subfolder as a name and email pair, with duplicates
        /// dropped inside the result. The Application and namespace are created before the try, so
        /// a failure there is not logged here and propagates out of GetContacts. Failures inside
        /// the try are logged, and the contacts read so far are returned.
        /// </summary>
        private static List<OutlookContact> GetDMSContacts(MainData mainData)
        {
            var addContacts = new List<OutlookContact>();

            // Create an instance of the Outlook Application
            Microsoft.Office.Interop.Outlook.Application objectOutlook = (Microsoft.Office.Interop.Outlook.Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("0006F03A-0000-0000-C000-000000000046")));

            Microsoft.Office.Interop.Outlook.NameSpace nameSpace = objectOutlook.GetNamespace("MAPI");
            try
            {
                Microsoft.Office.Interop.Outlook.MAPIFolder contactFolder1 = nameSpace.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderContacts);
                for (int folderNumber = 1; folderNumber < contactFolder1.Folders.Count + 1; folderNumber++)
                {
                    if (contactFolder1.Folders[folderNumber].AddressBookName == DMSAddressBook)
                    {
                        Microsoft.Office.Interop.Outlook.MAPIFolder contactFolder = contactFolder1.Folders[folderNumber];
                        for (int i = 1; i < contactFolder.Items.Count + 1; i++)
                        {
                            if (contactFolder.Items[i] is Microsoft.Office.Interop.Outlook.ContactItem)
                            {
                                // The item is fetched again through
                                // contactFolder1.Folders[folderNumber], which is the same folder
                                // that contactFolder refers to.
                                Microsoft.Office.Interop.Outlook.ContactItem contact = (Microsoft.Office.Interop.Outlook.ContactItem)contactFolder1.Folders[folderNumber].Items[i];
                                if (!addContacts.Exists(x => x.fullName == contact.FullName && x.emailAddress == contact.Email1Address))
                                    addContacts.Add(new OutlookContact { fullName = contact.FullName, emailAddress = contact.Email1Address });
                            }
                            else if (contactFolder.Items[i] is Microsoft.Office.Interop.Outlook.DistListItem)
                            {
                                Microsoft.Office.Interop.Outlook.DistListItem oDL = contactFolder.Items[i] as Microsoft.Office.Interop.Outlook.DistListItem;
                                for (int m = 1; m < oDL.MemberCount + 1; m++)
                                {
                                    Microsoft.Office.Interop.Outlook.Recipient contact = oDL.GetMember(m);
                                }
                            }
                        }
                    }
                }
                return addContacts;
            }
            catch (Exception e)
            {
                MyLog.Write(mainData, "Outlook.GetDMSContacts: " + e.Message);
                return addContacts;
            }
        }

        /// <summary>
        /// Because contactList grows during the loop, duplicates within the default folder itself
        /// are dropped too. For example, two "Support" items with the same address yield one entry,
        /// and a contact already taken from the DMS folder is not added again.
        /// </summary>
        private static void AddDefaultContacts(MainData mainData, List<OutlookContact> contactList)
        {
            List<OutlookContact> defaultContacts = GetDefaultContacts(mainData);

            foreach (OutlookContact contact in defaultContacts)
            {
                if (!contactList.Exists(x => x.fullName == contact.fullName && x.emailAddress == contact.emailAddress))
                    contactList.Add(contact);
            }
        }

        /// <summary>
        /// Reads only items directly in the default Contacts folder; subfolders, including DMS, are
        /// not visited here. There is no duplicate filtering in this method; AddDefaultContacts
        /// does that. As in GetDMSContacts, a failure creating the Application object is outside
        /// the try.
        /// </summary>
        private static List<OutlookContact> GetDefaultContacts(MainData mainData)
        {
            var addContacts = new List<OutlookContact>();

            // Create an instance of the Outlook Application
            Microsoft.Office.Interop.Outlook.Application objectOutlook = (Microsoft.Office.Interop.Outlook.Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("0006F03A-0000-0000-C000-000000000046")));

            Microsoft.Office.Interop.Outlook.NameSpace nameSpace = objectOutlook.GetNamespace("MAPI");
            try
            {
                Microsoft.Office.Interop.Outlook.MAPIFolder contactFolder = nameSpace.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderContacts);

                if (contactFolder.Items.Count > 0)
                {
                    for (int i = 1; i < contactFolder.Items.Count + 1; i++)
                    {
                        if (contactFolder.Items[i] is Microsoft.Office.Interop.Outlook.ContactItem)
                        {
                            Microsoft.Office.Interop.Outlook.ContactItem contact = (Microsoft.Office.Interop.Outlook.ContactItem)contactFolder.Items[i];
                            addContacts.Add(new OutlookContact { fullName = contact.FullName, emailAddress = contact.Email1Address });
                        }
                    }
                }

                return addContacts;
            }
            catch (Exception e)
            {
                MyLog.Write(mainData, "Outlook.GetDefaultContacts: " + e.Message);
                return addContacts;
            }
        }

        /// <summary>
        /// Runs last, so a global address list entry whose name and primary SMTP address equal an
        /// already listed contact is dropped. The same name with a different address is kept as a
        /// separate entry.
        /// </summary>
        private static void AddExchangeContacts(MainData mainData, List<OutlookContact> contactList)
        {
            List<OutlookContact> exchangeContacts = GetExchangeContacts(mainData);

            foreach (OutlookContact contact in exchangeContacts)
            {
                if (!contactList.Exists(x => x.fullName == contact.fullName && x.emailAddress == contact.emailAddress))
                    contactList.Add(contact);
            }
        }

        /// <summary>
        /// Walks the session's global address list. Entries whose user type equals 0, and remote
        /// users, become contacts from their ExchangeUser name and primary SMTP address; Exchange
        /// distribution lists are added from their own name and address; other types are skipped.
        /// Any exception during the walk, for example from GetGlobalAddressList, is logged and the
        /// entries collected so far are returned.
        /// </summary>
        private static List<OutlookContact> GetExchangeContacts(MainData mainData)
        {
            var addContacts = new List<OutlookContact>();

            // Create an instance of the Outlook Application
            Microsoft.Office.Interop.Outlook.Application objectOutlook = (Microsoft.Office.Interop.Outlook.Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("0006F03A-0000-0000-C000-000000000046")));

            Microsoft.Office.Interop.Outlook.NameSpace nameSpace = objectOutlook.GetNamespace("MAPI");
            try
            {
                Microsoft.Office.Interop.Outlook.AddressList globalAddressList = nameSpace.GetGlobalAddressList();

                // AddressEntries is 1-based like the other collections, and Count is read again
                // through COM on each round.
                for (int i = 1; i < globalAddressList.AddressEntries.Count + 1; i++)
                {
                    Microsoft.Office.Interop.Outlook.AddressEntry addressEntry = globalAddressList.AddressEntries[i];
                    if ((int)addressEntry.AddressEntryUserType == 0 || addressEntry.AddressEntryUserType == Microsoft.Office.Interop.Outlook.OlAddressEntryUserType.olExchangeRemoteUserAddressEntry)
                    {
                        Microsoft.Office.Interop.Outlook.ExchangeUser exchUser = addressEntry.GetExchangeUser();
                        addContacts.Add(new OutlookContact { fullName = exchUser.Name, emailAddress = exchUser.PrimarySmtpAddress });
                    }
                    if (addressEntry.AddressEntryUserType == Microsoft.Office.Interop.Outlook.OlAddressEntryUserType.olExchangeDistributionListAddressEntry)
                    {
                        Microsoft.Office.Interop.Outlook.ExchangeDistributionList exchUser = addressEntry.GetExchangeDistributionList();
                        // Lists enter the result exactly like users, with no marker telling them
                        // apart.
                        addContacts.Add(new OutlookContact { fullName = exchUser.Name, emailAddress = exchUser.PrimarySmtpAddress });
                    }
                }
                return addContacts;
            }
            catch (Exception e)
            {
                MyLog.Write(mainData, "Outlook.GetExchangeContacts: " + e.Message);
                return addContacts;
            }
        }

        /// <summary>
        /// Uses the MailAddress parser as the validator: a successful construction means valid, and
        /// any exception (null, empty or malformed input) means false. MailAddress also accepts a
        /// display name followed by an address in angle brackets, so that form passes as well. No
        /// Outlook call is involved.
        /// </summary>
        public static bool CheckIfEmailIsValid(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
