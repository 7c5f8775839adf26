using System;

namespace LanvoTix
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
}
