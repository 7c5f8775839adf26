/*
 * Takes a licence through its life cycle on the LMSLicense singleton. It builds and submits a
 * request for a sample client, creates a local licence with one property that expires in 30 days,
 * validates it, then deactivates it and validates again. Each result is printed.
 */
using System;
using System.Collections.Generic;
using LMS;

namespace LMSExample
{
    /// <summary>Makes a licence request and mails it, creates a local licence and deactivates it.</summary>
    public static class Program
    {
        public static void Main()
        {
            LMSLicense lms = LMSLicense.GetInstance();
            var client = new Client { Name = "Example User", Company = "Example Ltd", Email = "user@example.com", Id = "1", Phone = "000" };

            LMSResult result = lms.Generate(client, out string request);
            Console.WriteLine("Generate: " + result + ", request of " + request.Length + " characters");
            Console.WriteLine("SubmitLicenseRequest: " + lms.SubmitLicenseRequest(client));

            var properties = new Dictionary<string, LicenseParameters>
            {
                { "Signatures", new LicenseParameters { Value = "100", ResetsEvery = "1m" } }
            };
            // The expiry is 30 days after the current UTC time, and the properties dictionary is
            // passed as built above.
            result = lms.CreateLicense(true, "Trial", DateTime.UtcNow.AddDays(30), properties);
            Console.WriteLine("CreateLicense: " + result + ", Validate: " + lms.Validate() + ", type: " + lms.GetLicenseTypeName());

            result = lms.Deactivate(out string key);
            // The second Validate shows the licence state after Deactivate has run.
            Console.WriteLine("Deactivate: " + result + ", key of " + key.Length + " characters, Validate: " + lms.Validate());
        }
    }
}
