/*
 * Writes a message body as one documents element holding each ValidationDocument serialized in
 * turn, with one serializer reused for all items. Passing false to the base marks the body as
 * unbuffered, so the sequence is enumerated when the body is written.
 */
using CFDStamp.Implement.Validation;
using System.Collections.Generic;
using System.ServiceModel.Channels;
using System.Xml;
using System.Xml.Serialization;

namespace CFDStamp.Implement.Streaming
{
	public class CustomBodyWriter : BodyWriter
	{
		IEnumerable<ValidationDocument> documents;

		public CustomBodyWriter(IEnumerable<ValidationDocument> documents) : base(false)
		{
			this.documents = documents;
		}

		protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
		{
			XmlSerializer serialNode = new XmlSerializer(typeof(ValidationDocument));

			writer.WriteStartElement("documents");

			foreach(var document in documents)
			{
				serialNode.Serialize(writer, document);
			}

			writer.WriteEndElement();
		}
	}
}
