/*
 * Holds a connection's port, user, password, server and folder name as a data contract, so
 * DataContractSerializer serializes each DataMember property; ProxyConfiguration fills every one
 * but FolderName.
 */
using System.Data.SqlClient;
using System.Runtime.Serialization;

namespace SaciConfig
{
	[DataContract]
	public class ConnectionSettings
	{
		private int _port;
		private string _user;
		private string _password;
		private string _server;
		private string _folderName;

		[DataMember]
		public int Port
		{
			get { return _port; }
			set { _port = value; }
		}
		[DataMember]
		public string User
		{
			get { return _user; }
			set { _user = value; }
		}
		[DataMember]
		public string Password
		{
			get { return _password; }
			set { _password = value; }
		}
		[DataMember]
		public string Server
		{
			get { return _server; }
			set { _server = value; }
		}
		[DataMember]
		public string FolderName
		{
			get { return _folderName; }
			set { _folderName = value; }
		}
	}	
}
