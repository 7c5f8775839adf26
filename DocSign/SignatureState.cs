using System;
using System.IO.Packaging;
 
namespace DocSign
{
    //Provide a utility class to store common information about the
    //status of our signature system
    public class SignatureState
    {
        /// <summary>
        /// Holds the current signature location and the package being signed.
        /// </summary>
        public Uri SignatureUri { get; set; }
        public Package WorkingPackage { get; set; }
 
     }
}
