using System.Text;
using System.Xml;

/// <summary>
/// Encodes text for XML element content: the markup characters become entities, and characters
/// that XML does not allow, such as most control characters, are left out.
/// </summary>
public static class XmlTextEncoder
{
    public static string Encode(string text)
    {
        StringBuilder encoded = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            switch (c)
            {
                case '&': encoded.Append("&amp;"); break;
                case '<': encoded.Append("&lt;"); break;
                case '>': encoded.Append("&gt;"); break;
                case '"': encoded.Append("&quot;"); break;
                case '\'': encoded.Append("&apos;"); break;
                default:
                    if (XmlConvert.IsXmlChar(c) || char.IsSurrogate(c))
                        encoded.Append(c);
                    break;
            }
        }
        return encoded.ToString();
    }
}
