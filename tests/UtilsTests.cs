/*
 * Tests each Utils helper against the local machine rather than a database. The certificate test
 * adds a certificate to the current user's personal store and removes it again in a finally block.
 * Domain and SID lookups are expected to fall back or give null when no directory answers. Role
 * names are checked for qualification, and a trace listener captures the entry and exit lines of a
 * call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;

using MinoTia.Security.Authentication;
using Xunit;

// The IWTrace switch reads the config file once, and reads nothing while another thread is loading it:
// the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MinoTia.Security.Tests
{
    public class UtilsTests
    {
        // a self-signed certificate for CN=sts.test
        private const string Certificate =
            "MIIBfTCCASOgAwIBAgIUXBPNtyij5/kaUhz1KFcOKc8BnaswCgYIKoZIzj0EAwIwEzERMA8GA1UEAwwIc3RzLnRlc3QwIBcNMjYxMjExMDQ1MDI3WhgPMjEyNjExMTcwNDUwMjdaMBMxETAPBgNVBAMMCHN0cy50ZXN0MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEQFQkOys2iWD7ELXfSz8+NBtEm2koN0sMMKMM2egNq1wuOy3yaJSQWmabyQfM9IqivXS/DuYtlrKfk8cSdqFhaqNTMFEwHQYDVR0OBBYEFG6FuY3c8QsHlXjaYOmNA4UhheizMB8GA1UdIwQYMBaAFG6FuY3c8QsHlXjaYOmNA4UhheizMA8GA1UdEwEB/wQFMAMBAf8wCgYIKoZIzj0EAwIDSAAwRQIhAI3anR6zbL70LuJGZPhfWhDEPeCyRu4JTdZ7vNYyJA8HAiANxf33mjB1ZEM58xhPbSoHcSWfcvFWm2cXA135DZxQjA==";

        [Fact]
        public void GetCertificateFindsACertificateInTheStoreAndThrowsForOneNotThere()
        {
            X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(Certificate));
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // Adding to the store needs the ReadWrite open above, and the finally block removes
            // the certificate so it does not stay in the user's store after the test.
            store.Add(cert);
            try
            {
                X509Certificate2 found = Utils.GetCertificate(StoreName.My, StoreLocation.CurrentUser, X509FindType.FindByThumbprint, cert.Thumbprint);
                Assert.Equal(cert.Thumbprint, found.Thumbprint);

                // A thumbprint of forty zeros matches no stored certificate, and the lookup is
                // expected to throw ArgumentOutOfRangeException rather than return null.
                Assert.Throws<ArgumentOutOfRangeException>(() => Utils.GetCertificate(StoreName.My, StoreLocation.CurrentUser, X509FindType.FindByThumbprint, new string('0', 40)));
            }
            finally
            {
                store.Remove(cert);
                store.Close();
            }
        }

        [Fact]
        public void GetDomainsFallsBackToTheUserDomainWhenNoForestAnswers()
        {
            // List equality is checked element by element, so GetDomains must return exactly one
            // entry, the user's domain name in lower case.
            Assert.Equal(new List<string> { Environment.UserDomainName.ToLower() }, Utils.GetDomains());
        }

        [Fact]
        public void GetRoleFullNameQualifiesOnlyBareNames()
        {
            List<string> domains = new List<string> { "corp.example.com" };

            // A name that already has a backslash prefix is returned as given, whether or not that
            // prefix matches a listed domain, while a bare name is prefixed with
            // Utils.LocalMachine and a backslash.
            Assert.Equal(@"CORP\admins", Utils.GetRoleFullName(@"CORP\admins", domains));
            Assert.Equal(Utils.LocalMachine + @"\admins", Utils.GetRoleFullName("admins", domains));
            Assert.Equal(@"other\admins", Utils.GetRoleFullName(@"other\admins", domains));
        }

        [Fact]
        public void GetUserNameBySidAnswersNullWhereNoDirectoryAnswers()
        {
            // The expectation is null, not an exception, when the SID resolves to no account.
            Assert.Null(Utils.GetUserNameBySid("S-1-5-32-544"));
        }

        [Fact]
        public void UtilsCallsAreTracedOnEntryAndExit()
        {
            StringWriter output = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(output);
            Trace.Listeners.Add(listener);
            try
            {
                // An empty domain list is enough here, since only the traced lines are checked and
                // the result is discarded.
                Utils.GetRoleFullName("admins", new List<string>());
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            // Flush pushes any buffered text into output before the assertions read it.
            listener.Flush();

            // IWTrace writes lines in the form "Entry: <declaring type's full name>.<method
            // name>", and the exit line adds the elapsed milliseconds after the same prefix.
            Assert.Contains("Entry: MinoTia.Security.Authentication.Utils.GetRoleFullName", output.ToString());
            Assert.Contains("Exit: MinoTia.Security.Authentication.Utils.GetRoleFullName", output.ToString());
        }
    }
}
