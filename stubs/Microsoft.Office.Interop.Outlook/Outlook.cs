// Stand-in for the Microsoft Office Outlook interop assembly (Microsoft.Office.Interop.Outlook).
// Outlook is a host program and is not on this machine: this is a plain stand-in, not a rebuild of Outlook.
// It declares only the members that 008_Outlook calls. Starting Outlook (new Application()) fails as it does
// on a machine without Outlook (class not registered); 008 finds Outlook by ProgID and CLSID, which are
// absent here, so it answers that Outlook is not installed. The other members only let the code compile.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlDefaultFolders { olFolderSentMail = 5, olFolderContacts = 10, olFolderDrafts = 16 }
    public enum OlItemType { olMailItem = 0, olContactItem = 2, olDistributionListItem = 7 }
    public enum OlAddressEntryUserType { olExchangeUserAddressEntry = 0, olExchangeDistributionListAddressEntry = 1, olExchangeRemoteUserAddressEntry = 5 }

    public class Application
    {
        /// <summary>
        /// Every construction throws here, so no Application object is ever built and Session or
        /// GetNamespace are never reached through one; the real Outlook class starts Outlook or
        /// attaches to the one that is running.
        /// </summary>
        public Application()
        {
            // REGDB_E_CLASSNOTREG: what COM answers where Outlook is not installed
            throw new COMException("Microsoft Outlook is not installed on this machine.", unchecked((int)0x80040154));
        }
        public NameSpace Session { get; set; }
        /// <summary>
        /// The Type argument is ignored and the Session property is returned as it was set, which
        /// is null unless a caller assigned it.
        /// </summary>
        public NameSpace GetNamespace(string Type) => Session;
    }

    public class Account { public string SmtpAddress { get; set; } }
    /// <summary>
    /// Enumerates an always-empty list in this stub, where Outlook lists the accounts of the
    /// profile.
    /// </summary>
    public class Accounts : IEnumerable
    {
        private readonly List<Account> items = new List<Account>();
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class NameSpace
    {
        public Accounts Accounts { get; } = new Accounts();
        /// <summary>
        /// Gives null for every folder type in this stub, where Outlook returns the default folder
        /// of that type.
        /// </summary>
        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType) => null;
        public void Logon(object Profile = null, object Password = null, object ShowDialog = null, object NewSession = null) { }
        public Recipient CreateRecipient(string RecipientName) => null;
        public AddressList GetGlobalAddressList() => null;
        public void SendAndReceive(bool showProgressDialog) { }
    }

    public class Items
    {
        public int Count { get; set; }
        public object this[object Index] => null;
        public object Add(object Type = null) => null;
        public void Remove(int Index) { }
    }
    public class Folders
    {
        public int Count { get; set; }
        public MAPIFolder this[object Index] => null;
        public MAPIFolder Add(string Name, object Type = null) => null;
    }
    public class MAPIFolder
    {
        public Items Items { get; } = new Items();
        public NameSpace Session { get; set; }
        public Folders Folders { get; } = new Folders();
        public string AddressBookName { get; set; }
    }
    public class Folder : MAPIFolder { public bool ShowAsOutlookAB { get; set; } }

    public class Recipient
    {
        public string Name { get; set; }
        public string Address { get; set; }
        /// <summary>
        /// Always false in this stub, where Outlook returns true once the name matches an address
        /// book entry.
        /// </summary>
        public bool Resolve() => false;
    }
    public class Recipients
    {
        public int Count { get; set; }
        public Recipient Add(string Name) => null;
        public bool ResolveAll() => false;
    }
    public class Attachment { }
    public class Attachments { public Attachment Add(object Source, object Type = null, object Position = null, object DisplayName = null) => null; }

    public class MailItem
    {
        public Recipients Recipients { get; } = new Recipients();
        public Attachments Attachments { get; } = new Attachments();
        public string Subject { get; set; }
        public string HTMLBody { get; set; }
        public void Display(object Modal = null) { }
        public void Send() { }
    }
    public class ContactItem
    {
        public string FullName { get; set; }
        public string Email1Address { get; set; }
        public void Save() { }
    }
    public class DistListItem
    {
        public string DLName { get; set; }
        public int MemberCount { get; set; }
        public Recipient GetMember(int Index) => null;
        public void AddMember(Recipient Recipient) { }
        public void Save() { }
    }

    public class AddressEntries
    {
        public int Count { get; set; }
        public AddressEntry this[object Index] => null;
    }
    public class AddressList { public AddressEntries AddressEntries { get; } = new AddressEntries(); }
    public class AddressEntry
    {
        public OlAddressEntryUserType AddressEntryUserType { get; set; }
        public ExchangeUser GetExchangeUser() => null;
        public ExchangeDistributionList GetExchangeDistributionList() => null;
    }
    public class ExchangeUser { public string Name { get; set; } public string PrimarySmtpAddress { get; set; } }
    public class ExchangeDistributionList { public string Name { get; set; } public string PrimarySmtpAddress { get; set; } }
}
