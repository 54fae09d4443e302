namespace CFDStamp.Implement {
	/// <summary>
	/// Remote file date and size, compared with the local copy in evaluate().
	/// </summary>
	public class FileInfoDownloadValidate {
		/// <summary>
		/// Fecha del archivo
		/// </summary>
		public System.DateTime DateFile;

		/// <summary>
		/// Tamaño del archivo
		/// </summary>
		public long SizeFile;
	}
}
