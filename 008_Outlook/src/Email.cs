/*
 * Builds an e-mail in the desktop Outlook client through COM interop, then either opens it for the
 * user to edit or sends it. The single-recipient overloads wrap their arguments in arrays and
 * forward to the array overload. That overload drops recipients that fail IsValidEmailString and
 * attachments whose files do not exist, and it reports Display or Send failures as returned text
 * rather than exceptions. Validation passes its result back through a static flag that
 * DomainMapper sets during the regex replacement, so calls share that state.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace Outlook
{
    public static class Email
    {

        /// <summary>
        /// Raised by DomainMapper when the domain cannot be converted; it is static and shared by
        /// every call, so each validation must clear it first.
        /// </summary>
        static bool invalid = false;

        public static bool IsValidEmailString(string strIn)
        {
            // Cleared before the replacement runs, otherwise a failure from an earlier address
            // would reject this one.
            invalid = false;
            if (String.IsNullOrEmpty(strIn))
                return false;

            try
            {
                // Use IdnMapping class to convert Unicode domain names. 
                strIn = Regex.Replace(strIn, @"(@)(.+)$", DomainMapper,
                    RegexOptions.None, TimeSpan.FromMilliseconds(200));
            }
            catch (RegexMatchTimeoutException ex2)
            {
                return false;
            }

            // Regex.Replace has no way to report failure from the evaluator, so DomainMapper's
            // result arrives only through this flag.
            if (invalid)
                return false;

            try
            {
                return true;
            }
            catch (RegexMatchTimeoutException ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Match evaluator that rebuilds the "@" plus the ASCII (Punycode) form of the domain; on
        /// failure it keeps the original domain text and sets the flag instead of throwing.
        /// </summary>
        private static string DomainMapper(Match match)
        {
            // IdnMapping class with default property values. 
            IdnMapping idn = new IdnMapping();

            string domainName = match.Groups[2].Value;
            try
            {
                // GetAscii throws ArgumentException for domains it cannot encode, for example one
                // with an empty label such as "x..y".
                domainName = idn.GetAscii(domainName);
            }
            catch (ArgumentException ex)
            {
                invalid = true;
            }
            return match.Groups[1].Value + domainName;
        }
        public static string SendEmail(string to, string subject, string body, string attachment, bool display = true, bool useSignature = true)
        {
            return SendEmail(new string[] { to }, subject, body, new string[] { attachment }, display, useSignature);
        }
        public static string SendEmail(string to, string subject, string body, bool display = true, bool useSignature = true)
        {
            // A null attachment array is passed on, and the array overload skips the attachment
            // step when it is null.
            return SendEmail(new string[] { to }, subject, body, (string[])null, display, useSignature);
        }

        public static Microsoft.Office.Interop.Outlook.Account GetAccountForEmailAddress(Microsoft.Office.Interop.Outlook.Application application, string smtpAddress)
        {

            // Loop over the Accounts collection of the current Outlook session.
            Microsoft.Office.Interop.Outlook.Accounts accounts = application.Session.Accounts;
            foreach (Microsoft.Office.Interop.Outlook.Account account in accounts)
            {
                if (string.Equals(account.SmtpAddress, smtpAddress, StringComparison.OrdinalIgnoreCase))
                    return account;
            }
            throw new System.Exception(string.Format("No Account with SmtpAddress: {0} exists!", smtpAddress));
        }

        /// <summary>
        /// Returns "" on success or the exception message from Display or Send; exceptions from
        /// creating the application, logging on, adding recipients or adding attachments are not
        /// caught here and reach the caller.
        /// </summary>
        public static string SendEmail(string[] to, string subject, string body, string[] attachments, bool display = true, bool useSignature = true)
        {
            Microsoft.Office.Interop.Outlook.Application oApp = new Microsoft.Office.Interop.Outlook.Application();
            Microsoft.Office.Interop.Outlook.NameSpace nS = oApp.GetNamespace("MAPI");
            Microsoft.Office.Interop.Outlook.MAPIFolder drafts = nS.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderDrafts);
            Microsoft.Office.Interop.Outlook.MailItem msg =
                drafts.Items.Add(Microsoft.Office.Interop.Outlook.OlItemType.olMailItem) as Microsoft.Office.Interop.Outlook.MailItem;

            Microsoft.Office.Interop.Outlook.Recipients recipientsc = msg.Recipients;

            object optional = System.Reflection.Missing.Value;


            // Passing Missing.Value for all four parameters lets Logon use the default profile
            // without prompting for one.
            nS.Logon(optional, optional, optional, optional);

            msg.Subject = subject;

            // Empty strings and addresses whose domain fails conversion are skipped silently, so
            // the message can end up with no recipients at all.
            foreach (string t in to)
            {
                if (t != String.Empty)
                {
                    if (IsValidEmailString(t))
                    {
                        recipientsc.Add(t);
                    }
                }
            }

            // ResolveAll matches the added names against the address books; its result is not
            // checked, so recipients that do not resolve stay on the message.
            recipientsc.ResolveAll();

            if (attachments != null)
            {
                foreach (string a in attachments)
                {
                    if (File.Exists(a))
                        msg.Attachments.Add(a);
                }
            }
            string htmlBody = msg.HTMLBody;
            // A new mail's body holds the default signature: the text goes in front of it.
            if (useSignature && !String.IsNullOrEmpty(htmlBody))
            {
                int bodyTag = htmlBody.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
                int insertAt = bodyTag < 0 ? 0 : htmlBody.IndexOf('>', bodyTag) + 1;
                msg.HTMLBody = htmlBody.Insert(insertAt, body);
            }
            else
                msg.HTMLBody = body;
            // The single "|" evaluates both sides, and either side being true shows the message: a
            // message with no usable recipients is always shown for the user to complete rather
            // than sent.
            if (msg.Recipients.Count == 0 | display)
                try
                {
                    msg.Display(optional);
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
            else
                try
                {
                    msg.Send();
                    // Starts a send/receive without a progress dialog so the message leaves the
                    // Outbox without waiting for the next scheduled send.
                    drafts.Session.SendAndReceive(false);
                }
                catch (Exception e)
                {
                    return e.Message;
                }
            return "";
        }
    }
}
