/*
 * Defines the signature levels, numbered from plain XMLDsig (0) to XAdES_A (6), and an enumeration
 * of XPS restriction options.
 */
namespace DocSign
{
    public enum SIGLEVEL : uint
    {
        XMLDsig = 0,
        XADES_EPES = 1,
        XADES_T = 2,           
        XADES_C = 3,
        XAdES_X = 4,
        XAdES_X_L = 5,
        XAdES_A = 6
    }

    public enum XpsRestrictions { None, CoreMetadata, Annotations, SignatureOrigin }
}
