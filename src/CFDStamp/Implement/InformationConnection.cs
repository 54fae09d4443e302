/*
 * FTP login details, with a directory path to list and a fullPath to download.
 */
namespace CFDStamp.Implement {

	public class InformationConnection {
		public string path;
		public string fullPath;
		public string userName;
		public string password;
	}
}
