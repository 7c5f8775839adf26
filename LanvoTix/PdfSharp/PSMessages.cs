namespace PdfSharp
{
    /// <summary>
    /// Defines the orientation of a page, table, or other entity.
    /// </summary>
    public enum PageOrientation
    {   /// <summary>
        /// The orientation is in portrait. The height of the element is greater than or equal to the width.
        /// </summary>
        Portrait,
        /// <summary>
        /// The orientation is in landscape. The width of the element is greater than the height.
        /// </summary>
        Landscape
    }

    /// <summary>
    /// These members have no explicit values, so reordering them changes their numbers.
    /// </summary>
    internal enum PSMsgID
    {
        SampleMessage1,
        SampleMessage2,
        NameMustStartWithSlash,
        UserOrOwnerPasswordRequired,
        UnexpectedToken,
        UnknownEncryption
    }
}

namespace PdfSharp.Drawing
{
    /// <summary>
    /// These members have no explicit values, so their numbers follow declaration order starting at
    /// 0.
    /// </summary>
    internal enum GWV
    {
        GetCellAscent,
        GetCellDescent,
        GetEmHeight,
        GetLineSpacing
    }
}
