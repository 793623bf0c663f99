using System;
using System.Collections.Generic;
using System.IO;

namespace dmslib
{
    /// <summary>
    /// A customer's contact: name and e-mail address, shown as "name (address)"
    /// </summary>
    public class ContactPerson
    {
        public string fullName { get; set; }
        public string emailAddress { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string nameAndEmail => fullName + " (" + emailAddress + ")";

        public ContactPerson()
        {
        }

        public ContactPerson(string fullName, string emailAddress)
        {
            this.fullName = fullName;
            this.emailAddress = emailAddress;
        }

        /// <summary>
        /// Reads a contact back from its nameAndEmail text; false if the text holds no address in brackets
        /// </summary>
        public static bool TryConvertToContactPerson(string text, ref ContactPerson contactPerson)
        {
            if (text == null) return false;
            text = text.Trim();
            int open = text.LastIndexOf('(');
            if (open < 0 || !text.EndsWith(")")) return false;
            string email = text.Substring(open + 1, text.Length - open - 2).Trim();
            if (email.Length == 0) return false;
            contactPerson = new ContactPerson(text.Substring(0, open).Trim(), email);
            return true;
        }

        public override string ToString()
        {
            return nameAndEmail;
        }
    }

    /// <summary>
    /// A customer (company) with its contacts
    /// </summary>
    public class Customer
    {
        public string ID { get; set; } = "";
        public string CompanyName { get; set; } = "";
        public string Address { get; set; } = "";
        public List<ContactPerson> Contacts { get; set; } = new List<ContactPerson>();

        public override string ToString()
        {
            return CompanyName;
        }
    }

    /// <summary>
    /// The customer list, kept in the DMS config folder (Customers.cfg); adding or removing a customer saves it,
    /// a customer changed in place is saved by SaveCustomerList
    /// </summary>
    public class Customers
    {
        public const string CUSTOMERS_TAG = "Customers";

        private readonly string filepath;
        private List<Customer> customerList;

        public Customers(MainData mainData)
        {
            filepath = Path.Combine(mainData.mainDirectoryPath, mainData.configFolder, Serialization.GetFilename(mainData, CUSTOMERS_TAG));
            customerList = Serialization.DeserializeObject<List<Customer>>(filepath) ?? new List<Customer>();
        }

        public List<Customer> GetCustomerList()
        {
            return customerList;
        }

        public bool Add(Customer customer)
        {
            customerList.Add(customer);
            return SaveCustomerList();
        }

        public bool Remove(Customer customer)
        {
            customerList.Remove(customer);
            return SaveCustomerList();
        }

        public bool SaveCustomerList()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filepath)));
            }
            catch (Exception)
            {
                return false;
            }
            return Serialization.SerializeObject(filepath, customerList);
        }
    }
}
