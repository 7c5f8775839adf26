namespace NorroBex
{
    /// <summary>
    /// Operation results 
    /// </summary>
    public enum Result : uint
    {
        /// <summary>
        /// Successful operation
        /// </summary>
        SUCCESS = 0,
        /// <summary>
        /// Automation license isn't activated, run "VellaDexActivator"
        /// </summary>
        LICENSE_NOT_ACTIVATED,
        /// <summary>
        /// Library isn't initialized
        /// </summary>
        NOT_INITIALIZED,
        /// <summary>
        /// Cliant isn't selected profile
        /// </summary>
        PROFILE_NOT_DEFINED,
        /// <summary>
        /// Currently not in use
        /// </summary>
        FAILED_TO_SET_PASSWORD,
        /// <summary>
        /// Techincal error
        /// </summary>
        FAILED_TO_SIGN,
        /// <summary>
        /// Selected device doesn't have required certificate
        /// </summary>
        CERTIFICATE_NOT_FOUND,
        /// <summary>
        /// License isn't support specific signature type
        /// </summary>
        INSUFFICIENT_LICENSE,
        /// <summary>
        /// Invalid input, local OS issue
        /// </summary>
        GENERAL_FAILURE,
        /// <summary>
        /// User canceled the operation
        /// </summary>
        ACTION_CANCELED,
        /// <summary>
        /// Currently not in use
        /// </summary>
        DOWNLOAD_FAILED,
        /// <summary>
        /// Detached signature position isn't valid
        /// </summary>
        SIGNATURE_POSITION_INVALID,
        /// <summary>
        /// Currently not in use
        /// </summary>
        FOLDER_RULE_DOES_NOT_EXIST,
        /// <summary>
        /// No device selected
        /// </summary>
        DEVICE_IS_NOT_CONNECTED,
        /// <summary>
        /// Values are implicit and count up from SUCCESS = 0, so IO_ERROR is 14. Add new codes only
        /// after it, since inserting or reordering a name renumbers every later code seen by
        /// callers.
        /// </summary>
        IO_ERROR
    }

    /// <summary>
    /// Native function results
    /// </summary>
    public enum ErrorNumbers
    {
        /// <summary>
        /// Values are implicit and positional, from Success = 0 through RuleIsAlreadyRunning = 21.
        /// Inserting or reordering a name shifts every later value.
        /// </summary>
        Success = 0, FileIsCorrupt, PasswordIncorrect, CertificateNotFound, LicenseExpired, SigningProcessError, FailedToSendMail,
        DeviceIsDisconnected, LimitedLicense, DigestAlgorithmIsNotSupported, CertificateIsNotSelected, PopupCanceled, InsufficientLicenseType,
        TsaIsEmptyOrNotEnabled, DocumentAlreadySigned, InvalidCMS, ProfileDoesNotExist, ImageNotOK, CannotWriteToOutputFile, PdfSigNotEnoughSpace,
        FailedToGenerateSig, RuleIsAlreadyRunning
    }
}
