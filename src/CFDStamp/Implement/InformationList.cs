/*
 * Serializable status record for an index, carrying its name, alias, status text, timestamps, row
 * count, size and auto-download percentage. Implementing IExtensibleDataObject keeps data members
 * it does not recognize in ExtensionData, so they survive deserializing and reserializing.
 */
namespace CFDStamp.Implement {
	using System;
	using System.Data.SqlClient;
	using System.Runtime.Serialization;

	[DataContractAttribute(Name = "InformationList")]
	public class InformationList : System.Runtime.Serialization.IExtensibleDataObject {

		private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

		/// <summary>
		/// EmitDefaultValue = false leaves out null strings, zero numbers and default dates when
		/// serializing.
		/// </summary>
		[DataMemberAttribute(EmitDefaultValue = false)]
		public string StatusIndex { get; set; }

		[DataMemberAttribute(EmitDefaultValue = false)]
		public string IndexName { get; set; }

		[DataMemberAttribute(EmitDefaultValue = false)]
		public string IndexAlias { get; set; }

		[DataMemberAttribute(EmitDefaultValue = false)]
		public System.DateTime TimeStamp { get; set; }

		[DataMemberAttribute(EmitDefaultValue = false)]
		public string InfomationUpdate { get; set; }

		[DataMemberAttribute(EmitDefaultValue = false)]
		public System.DateTime DateLasRecord { get; set; }

		[DataMemberAttribute(EmitDefaultValue = false)]
		public long TotalRows { get; set; }

		[DataMemberAttribute(EmitDefaultValue = false)]
		public long PorcentAutoDownload { get; set; }


		[DataMemberAttribute(EmitDefaultValue = false)]
		public long SizeFile { get; set; }

		/// <summary>
		/// Storage the serializer uses for unrecognized members; nothing in this class reads it.
		/// </summary>
		public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
			get {
				return this.extensionDataField;
			}
			set {
				this.extensionDataField = value;
			}
		}
	}
}
