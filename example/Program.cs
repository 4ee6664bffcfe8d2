/*
 * Dispatches on the first argument to one of five Utils calls and prints each result to the
 * console, exiting with 0, or prints usage and exits with 1 when the job is missing or unknown.
 * The role and sid jobs loop over every remaining argument, while the cert job reads only the
 * first one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

using MinoTia.Security.Authentication;

namespace Example
{
    /// <summary>
    /// Calls Utils as the token service does: the first argument names the job, the rest is its input.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // With no arguments the job is the empty string, which no case matches, so the default
            // usage branch runs and Main returns 1.
            string job = args.Length > 0 ? args[0] : string.Empty;
            // Skip(1) on an empty or one-element array gives an empty array, so the role and sid
            // jobs then print nothing.
            string[] input = args.Skip(1).ToArray();

            switch (job)
            {
                case "domains":
                    foreach (string domain in Utils.GetDomains())
                        Console.WriteLine(domain);
                    return 0;

                case "role":
                    // The domain list is fetched once and reused for every role name, not looked
                    // up again per name.
                    List<string> domains = Utils.GetDomains();
                    foreach (string name in input)
                        Console.WriteLine(Utils.GetRoleFullName(name, domains));
                    return 0;

                case "cert":
                    // The cert job needs a subject argument, because input[0] on an empty input
                    // array throws IndexOutOfRangeException.
                    X509Certificate2 cert = Utils.GetCertificate(StoreName.My, StoreLocation.CurrentUser, X509FindType.FindBySubjectName, input[0]);
                    Console.WriteLine("{0} {1}", cert.Subject, cert.Thumbprint);
                    return 0;

                case "superusers":
                    Utils.StartInsertSuperUsers(TimeSpan.FromSeconds(5));
                    Console.WriteLine("Inserting super users in the background; press Enter to stop.");
                    // ReadLine blocks Main so the work started in the background has time to run;
                    // once Enter is pressed, Main returns 0.
                    Console.ReadLine();
                    return 0;

                case "sid":
                    foreach (string sid in input)
                        Console.WriteLine("{0} {1}", sid, Utils.GetUserNameBySid(sid) ?? "(not found)");
                    return 0;

                default:
                    Console.WriteLine("usage: Example.exe domains | role NAME... | cert SUBJECT | superusers | sid SID...");
                    return 1;
            }
        }
    }
}
