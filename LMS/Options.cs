using System;

namespace LMS
{
    /// <summary>
    /// Machine is zero, so it means no flag is set, and HasFlag(Machine) is true for every value.
    /// </summary>
    [Flags]
    public enum LicenseType
    {
        Machine = 0x00,
        User = 0x01,
        internet = 0x02
    }

    public enum SaveType
    {
        IsolatedStorage = 0x00,
        Registry = 0x01,
        LocalStorage = 0x02
    }

    /// <summary>
    /// These members have no explicit values, so their numbers follow declaration order starting at
    /// 0.
    /// </summary>
    public enum LMSResult
    {
        Success,
        General_Error,
        Expired,
        Invalid_License,
        License_Not_Found
    }

    /// <summary>
    /// What a queued usage update does: replace the counter's value, or add to it.
    /// </summary>
    public enum Action
    {
        Update,
        Add
    }

    /// <summary>
    /// The passphrase that the stores encrypt saved licences with.
    /// </summary>
    internal static class LM
    {
        internal const string SecretKey = "Torrelia LMS local licence";
    }
}
