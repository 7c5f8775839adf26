/*
 * Defines the request, client, license and usage records used by the licensing code.
 * LMSResponsePayload holds the license terms. UsageInformation extends it with per-property usage
 * state, a signature, an update time and a deactivation flag, all serialized through DataContract
 * attributes. FileDetails records where a loaded license came from and is left out of
 * serialization.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LMS
{
    public class LMSRequest : Client
    {
        public string ProdoctID { get; set; }

        public DateTime CreationTime { get; set; }
        public string[] Hash { get; set; }
    }

    public class Client
    {
        public string Company { get; set; }
        public string Name { get; set; }
        public string Id { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public LicenseType LicenseType { get; set; }
    }

    [DataContract]
    public class UsageInformation : LMSResponsePayload
    {
        [DataMember]
        public DateTime UpdateTime { get; set; }
        [DataMember]
        public string Signature { get; set; }
        /// <summary>
        /// This property has no DataMember, so it is never written to or read from the JSON. Read
        /// sets it only for fully accepted licenses, and Save clears it.
        /// </summary>
        public FileDetails File { get; set; }
        [DataMember]
        public Dictionary<string, PropertyUses> LicensePropertyUses { get; set; }
        [DataMember]
        public bool IsDeactivated { get; set; }
    }

    [DataContract]
    public class PropertyUses
    {
        [DataMember]
        public string CurrentValue { get; set; }
        [DataMember]
        public DateTime StartTime { get; set; }
        /// <summary>
        /// Parsed from the property's ResetsEvery by Json.String2Time. It is TimeSpan.MaxValue when
        /// that string cannot be parsed.
        /// </summary>
        [DataMember]
        public TimeSpan ResetEvery { get; set; }
    }
    public class FileDetails
    {
        public string FilePath { get; set; }
        public SaveType SaveType { get; set; }
    }

    public class UpdateParameter
    {
        public String PropertyName;
        public object NewValue;
        public Action Action;
        public DateTime Time;
    }

    [DataContract]
    public class LMSResponsePayload
    {
        public LMSResponsePayload()
        {

        }
        /// <summary>
        /// Copies only the base payload members out of a UsageInformation, dropping usage state,
        /// signature, update time and the deactivation flag. The dictionary and arrays are shared
        /// with the source rather than copied.
        /// </summary>
        public LMSResponsePayload(UsageInformation LMSResponse)
        {
            this.CreationTime = LMSResponse.CreationTime;
            this.LicenseProperty = LMSResponse.LicenseProperty;
            this.ExpirationTime = LMSResponse.ExpirationTime;
            this.DeactivationKey = LMSResponse.DeactivationKey;
            this.Hash = LMSResponse.Hash;
            this.Type = LMSResponse.Type;
            this.IsTrial = LMSResponse.IsTrial;
            this.VerifiedAgainst = LMSResponse.VerifiedAgainst;
            this.LicenseStrength = LMSResponse.LicenseStrength;
            this.LicenseTypeName = LMSResponse.LicenseTypeName;

            this.CustumerId = LMSResponse.CustumerId;
        }
        [DataMember]
        public DateTime CreationTime { get; set; }
        [DataMember]
        public Dictionary<string, LicenseParameters> LicenseProperty { get; set; }
        [DataMember]
        public DateTime ExpirationTime { get; set; }
        [DataMember]
        public string CustumerId { get; set; }
        [DataMember]
        public string DeactivationKey { get; set; }
        /// <summary>
        /// Expected identifier strings, compared by index with the providers in UniqueID's map.
        /// Each one is checked only when the matching VerifiedAgainst entry is true.
        /// </summary>
        [DataMember]
        public string[] Hash { get; set; }
        [DataMember]
        public int Type { get; set; }
        [DataMember]
        public bool IsTrial { get; set; }

        [DataMember]
        public bool[] VerifiedAgainst { get; set; }
        /// <summary>
        /// The minimum count of accepted identifier slots that UniqueID.VerifiedMachineUniqueID
        /// requires.
        /// </summary>
        [DataMember]
        public int LicenseStrength { get; set; }
        [DataMember]
        public string LicenseTypeName { get; set; }
    }

    [DataContract]
    public class LicenseParameters
    {
        [DataMember]
        public string Value { get; set; }

        /// <summary>
        /// A count followed by a unit letter, d, w, m or y, as parsed by Json.String2Time.
        /// </summary>
        [DataMember]
        public string ResetsEvery { get; set; }
    }

    public class Property
    {
        public string MaxValue { get; set; }
        public string CurrentValue { get; set; }
        public DateTime TimeLeft { get; set; }
    }
}
