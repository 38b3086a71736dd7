/*
 * Serializes a value of T to an XML string with an XmlSerializer built once per instance,
 * optionally leaving out the declaration, indentation and the default namespace attributes.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Oblatix.ManicTime.Shared.Xml;

public class MemoryXmlSerializer<T>
{
	private readonly XmlSerializer _serializer = new(typeof(T));

	public string Serialize(T value, bool omitXmlDeclaration, bool indent, bool omitNamespaces)
	{
		using var writer = new Utf8StringWriter();
		using (var xmlWriter = XmlWriter.Create(writer, new XmlWriterSettings { OmitXmlDeclaration = omitXmlDeclaration, Indent = indent }))
		{
			var namespaces = new XmlSerializerNamespaces();
			if (omitNamespaces)
			{
				// Mapping the empty prefix to the empty namespace keeps XmlSerializer from writing
				// the default xmlns:xsi and xmlns:xsd attributes.
				namespaces.Add("", "");
			}
			_serializer.Serialize(xmlWriter, value, omitNamespaces ? namespaces : null);
		}
		return writer.ToString();
	}

	private sealed class Utf8StringWriter : StringWriter
	{
		/// <summary>
		/// Makes the XML declaration state utf-8 rather than utf-16, though the result is still a
		/// .NET string; false means no byte order mark.
		/// </summary>
		public override Encoding Encoding => new UTF8Encoding(false);
	}
}
