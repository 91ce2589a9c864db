/*
 * Lists each utility's id, names and time zone, then builds an Email from up to three arguments
 * (recipient, subject and body) and queues it unless VerifyEmail reports a problem.
 */
using System;
using System.Collections.Generic;

namespace SelvoLix.Example
{
    /// <summary>
    /// Prints the utilities, then queues the e-mail that the arguments give: recipient, subject
    /// and body.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            foreach (var utility in Utility.getAllUtilityList())
                Console.WriteLine("{0}  {1}  {2}  {3}", utility.UtilityID, utility.Name, utility.FormalName, utility.TimeZone);

            // A missing or empty first argument gives an empty recipient list rather than an empty
            // address. A missing subject or body becomes an empty string.
            var email = new Email
            {
                RecipientList = args.Length > 0 && args[0].Length > 0 ? new List<string> { args[0] } : new List<string>(),
                Subject = args.Length > 1 ? args[1] : string.Empty,
                Body = args.Length > 2 ? args[2] : string.Empty
            };
            var problem = email.VerifyEmail();
            if (problem.Length > 0)
            {
                Console.WriteLine(problem);
                return 1;
            }
            Console.WriteLine("Queued: " + email.SendEmail());
            return 0;
        }
    }
}
