/*
 * An XmlWriter wrapper that forwards every call to an inner writer while dropping characters XML
 * does not allow from text, character arrays, CDATA and comments. A character entity for a
 * disallowed character is skipped outright. Names, raw data, processing instructions, whitespace
 * and base64 pass through unchanged. The inner writer is its only state, and WriteState,
 * LookupPrefix, Flush and Close all report from or act on that writer.
 */
using System.Text;
using System.Xml;

namespace Licensing;

internal sealed class SanitizingXmlWriter : XmlWriter
{
    private readonly XmlWriter inner;

    public SanitizingXmlWriter(XmlWriter inner)
    {
        this.inner = inner;
    }

    /// <summary>Drops characters that are not allowed in XML, keeping valid surrogate pairs.</summary>
    internal static string SanitizeXmlText(string text)
    {
        // Null and empty input are returned as given, so a null string still reaches the inner
        // writer as null.
        if (string.IsNullOrEmpty(text)) return text;
        var builder = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                builder.Append(c).Append(text[++i]);
            else if (XmlConvert.IsXmlChar(c))
                builder.Append(c);
        }
        return builder.ToString();
    }

    public override void WriteString(string text) => inner.WriteString(SanitizeXmlText(text));

    /// <summary>
    /// The array slice becomes a string and goes through WriteString, so it is filtered the same
    /// way.
    /// </summary>
    public override void WriteChars(char[] buffer, int index, int count) => WriteString(new string(buffer, index, count));

    public override void WriteCData(string text) => inner.WriteCData(SanitizeXmlText(text));

    /// <summary>
    /// A disallowed character produces no output at all here, matching how SanitizeXmlText drops it
    /// from text.
    /// </summary>
    public override void WriteCharEntity(char ch)
    {
        if (XmlConvert.IsXmlChar(ch)) inner.WriteCharEntity(ch);
    }

    public override void WriteRaw(string data) => inner.WriteRaw(data);

    public override void WriteRaw(char[] buffer, int index, int count) => inner.WriteRaw(buffer, index, count);

    public override void WriteStartDocument() => inner.WriteStartDocument();

    public override void WriteStartDocument(bool standalone) => inner.WriteStartDocument(standalone);

    public override void WriteEndDocument() => inner.WriteEndDocument();

    public override void WriteDocType(string name, string pubid, string sysid, string subset) => inner.WriteDocType(name, pubid, sysid, subset);

    public override void WriteStartElement(string prefix, string localName, string ns) => inner.WriteStartElement(prefix, localName, ns);

    public override void WriteEndElement() => inner.WriteEndElement();

    public override void WriteFullEndElement() => inner.WriteFullEndElement();

    public override void WriteStartAttribute(string prefix, string localName, string ns) => inner.WriteStartAttribute(prefix, localName, ns);

    public override void WriteEndAttribute() => inner.WriteEndAttribute();

    /// <summary>
    /// Comment text is filtered too, so invalid characters cannot reach the output through a
    /// comment.
    /// </summary>
    public override void WriteComment(string text) => inner.WriteComment(SanitizeXmlText(text));

    public override void WriteProcessingInstruction(string name, string text) => inner.WriteProcessingInstruction(name, text);

    public override void WriteEntityRef(string name) => inner.WriteEntityRef(name);

    public override void WriteWhitespace(string ws) => inner.WriteWhitespace(ws);

    public override void WriteSurrogateCharEntity(char lowChar, char highChar) => inner.WriteSurrogateCharEntity(lowChar, highChar);

    public override void WriteBase64(byte[] buffer, int index, int count) => inner.WriteBase64(buffer, index, count);

    public override WriteState WriteState => inner.WriteState;

    public override string LookupPrefix(string ns) => inner.LookupPrefix(ns);

    public override void Flush() => inner.Flush();

    public override void Close() => inner.Close();
}
