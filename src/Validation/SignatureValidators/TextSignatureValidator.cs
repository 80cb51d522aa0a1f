/*
 * Validates text headers, where a zero byte rejects the file. Plain text passes after that check.
 * XML mode decodes the header as UTF-8 and requires an XmlReader to reach an element.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace GALREVAN.FileManagementService.Business.Validation.SignatureValidators;

public sealed class TextSignatureValidator : IFileSignatureValidator
{
    private readonly bool _isXml;

    public TextSignatureValidator(bool isXml)
    {
        _isXml = isXml;
    }

    public bool IsValid(byte[] h)
    {
        // reject binary
        if (h.Any(b => b == 0))
            return false;

        if (!_isXml)
            return true;

        // Parse errors, including a header cut off inside the first start tag, land in the catch
        // and reject the file.
        try
        {
            using var stringReader = new StringReader(
                Encoding.UTF8.GetString(h));

            using var reader = XmlReader.Create(stringReader);

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                    return true;
            }
        }
        catch
        {
            return false;
        }

        // Reached when the header holds no element, for example only a declaration or a comment.
        return false;
    }
}
