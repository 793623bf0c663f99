/*
 * Tests the customer list stored under the configuration folder, reading a contact back from its
 * displayed text, and email address checks. Each Customers instance loads the list when it is
 * built. Add, Remove and SaveCustomerList write the list back, so a new instance shows what was
 * saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using dmslib;
using Outlook;
using Xunit;

namespace Dms.Tests
{
    public class OutlookTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "outlook-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Only the customer test writes here, so the folder may not exist when the other tests
            // end.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        [Fact]
        public void CustomerListIsSavedInTheConfigFolderAndLoadedBack()
        {
            MainData mainData = new MainData { mainDirectoryPath = folder };
            Customers customers = new Customers(mainData);
            // With no file yet, the list starts empty.
            Assert.Empty(customers.GetCustomerList());

            Customer acme = new Customer { ID = "ACME", CompanyName = "ACME", Address = "Main St 1" };
            acme.Contacts.Add(new ContactPerson("Jane Roe", "jane@acme.example"));
            customers.Add(acme);
            customers.Add(new Customer { ID = "Other", CompanyName = "Other" });
            // Add saves at once, to Customers.cfg inside configFolder.
            Assert.True(File.Exists(Path.Combine(folder, mainData.configFolder, "Customers.cfg")));

            Customers loaded = new Customers(mainData);
            Assert.Equal(2, loaded.GetCustomerList().Count);
            // Customers load back in the order they were added.
            Customer read = loaded.GetCustomerList()[0];
            Assert.Equal("ACME", read.ToString());
            Assert.Equal("Main St 1", read.Address);
            Assert.Equal("jane@acme.example", Assert.Single(read.Contacts).emailAddress);

            // edited in place, as ChooseCustomer does, then saved; removed
            read.Contacts.Add(new ContactPerson("John Doe", "john@acme.example"));
            // A contact added to a loaded customer is kept only once SaveCustomerList runs.
            Assert.True(loaded.SaveCustomerList());
            // Remove writes the shorter list as well, as the third instance shows.
            loaded.Remove(loaded.GetCustomerList()[1]);

            List<Customer> again = new Customers(mainData).GetCustomerList();
            Assert.Equal("ACME", Assert.Single(again).ID);
            Assert.Equal(2, again[0].Contacts.Count);
        }

        [Fact]
        public void ContactIsReadBackFromItsShownText()
        {
            ContactPerson shown = new ContactPerson("Roe, Jane (Sales)", "jane@acme.example");
            ContactPerson cp = default(ContactPerson);
            // A name containing a comma and parentheses comes back intact, with the address taken
            // separately.
            Assert.True(ContactPerson.TryConvertToContactPerson(shown.nameAndEmail, ref cp));
            Assert.Equal("Roe, Jane (Sales)", cp.fullName);
            Assert.Equal("jane@acme.example", cp.emailAddress);

            cp = null;
            // Text with no address in parentheses, with empty parentheses, or null is refused, and
            // cp stays null.
            Assert.False(ContactPerson.TryConvertToContactPerson("Jane Roe", ref cp));
            Assert.False(ContactPerson.TryConvertToContactPerson("Jane Roe ()", ref cp));
            Assert.False(ContactPerson.TryConvertToContactPerson(null, ref cp));
            Assert.Null(cp);
        }

        [Fact]
        public void EmailAddressesAreChecked()
        {
            Assert.True(Email.IsValidEmailString("jane@acme.example"));
            // A domain with non-ASCII letters is accepted, but a doubled dot is not.
            Assert.True(Email.IsValidEmailString("jane@bücher.example"));
            Assert.False(Email.IsValidEmailString("jane@acme..example"));
            // a failed address does not reject the next one
            Assert.True(Email.IsValidEmailString("john@acme.example"));
            Assert.False(Email.IsValidEmailString(""));

            Assert.True(Contacts.CheckIfEmailIsValid("jane@acme.example"));
            Assert.False(Contacts.CheckIfEmailIsValid("jane at acme"));
            Assert.False(Contacts.CheckIfEmailIsValid(""));
        }
    }
}
