using System.Security.Cryptography.Xml;
using System.Xml;

namespace DocSign
{
    /// <summary>
    /// A SignedXml that also finds referenced Ids inside the signature's own objects, such as the
    /// XAdES SignedProperties (#idSignedProperties) nested in its QualifyingProperties, or the Office
    /// object (#idOfficeObject), while they are not yet part of the document.
    /// </summary>
    public class ExtendedSignedXml : SignedXml
    {
        public ExtendedSignedXml(XmlDocument document) : base(document)
        {
        }

        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            XmlElement element = base.GetIdElement(document, idValue);
            if (element != null)
                return element;

            foreach (DataObject dataObject in Signature.ObjectList)
            {
                XmlElement objectElement = dataObject.GetXml();
                foreach (XmlNode node in objectElement.SelectNodes("descendant-or-self::*[@Id or @ID or @id]"))
                {
                    XmlElement candidate = (XmlElement)node;
                    if (candidate.GetAttribute("Id") == idValue || candidate.GetAttribute("ID") == idValue || candidate.GetAttribute("id") == idValue)
                        return candidate;
                }
            }
            return null;
        }
    }
}
