using System;
using System.Collections.Generic;
using LMS;
using NorroBex;

namespace CyraLor
{
    /// <summary>
    /// The desktop's licence, kept by LMS. Evaluation is a valid trial licence; signing needs a
    /// valid licence whose "Signatures" counter, when it has one, is not used up.
    /// </summary>
    public class CLicense
    {
        /// <summary>
        /// The licence property that counts signatures.
        /// </summary>
        public const string SignaturesProperty = "Signatures";

        private static CLicense m_instance;
        private readonly LMSLicense m_license = LMSLicense.GetInstance();

        public static CLicense Instance()
        {
            if (m_instance == null)
                m_instance = new CLicense();
            return m_instance;
        }

        public bool IsEvaluation()
        {
            return m_license.IsTrial(out bool isTrial) == LMSResult.Success && isTrial;
        }

        public bool CanSign()
        {
            if (m_license.Validate() != LMSResult.Success)
                return false;
            if (m_license.GetProperty(SignaturesProperty, out Property signatures) != LMSResult.Success
                || !double.TryParse(signatures.MaxValue, out double max))
                return true;
            double.TryParse(signatures.CurrentValue, out double used);
            return used < max;
        }

        /// <summary>
        /// Counts one signature.
        /// </summary>
        public void Update()
        {
            if (m_license.GetPropertiesNames(out Dictionary<string, LicenseParameters> names) == LMSResult.Success && names.ContainsKey(SignaturesProperty))
                m_license.AddToProperty(SignaturesProperty, 1);
        }

        /// <summary>
        /// The licence type is named by the licence (e.g. "AUTOMATION"); an expired licence is
        /// EXPIRED, and a name that is no type is EVALUATION.
        /// </summary>
        internal Signer.LicenseType GetLicenseType()
        {
            if (m_license.Validate() == LMSResult.Expired)
                return Signer.LicenseType.EXPIRED;
            Signer.LicenseType type;
            if (Enum.TryParse(m_license.GetLicenseTypeName(), true, out type))
                return type;
            return Signer.LicenseType.EVALUATION;
        }

        /// <summary>
        /// The licence request of this machine and user, to be sent for activation.
        /// </summary>
        public string GetSystemInfo()
        {
            Client client = new Client { Name = Environment.UserName, Company = Environment.MachineName };
            m_license.Generate(client, out string request);
            return request;
        }

        /// <summary>
        /// Activates the licence response; the other two arguments are not used.
        /// </summary>
        public void ApplyNewLicense(string license, string user, string company)
        {
            LMSResult result = m_license.Activate(license);
            if (result != LMSResult.Success)
                throw new InvalidOperationException("The licence was not applied: " + result);
        }
    }
}
