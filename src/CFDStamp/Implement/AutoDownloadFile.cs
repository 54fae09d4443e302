/*
 * Runs a background thread that, every 20 seconds while the collaborator reports automatic
 * download, lists an FTP directory to learn the remote file's date and size, decides whether to
 * fetch it, reads it into memory while reporting percent progress, and writes it to the save path.
 * DownloadAndSafe can also be called directly, which skips the date/size evaluation. Progress goes
 * to the collaborator through updateDownload: 0 at start, a percentage while reading, -1 when idle
 * and -2 on error. A download-in-process flag on the collaborator is tested and set under a lock,
 * so only one caller at a time claims a download.
 */
namespace CFDStamp.Implement {
	using Microsoft.Practices.EnterpriseLibrary.Logging;
	using SaciConfig;
	using System;
	using System.Data.SqlClient;
	using System.Diagnostics;
	using System.IO;
	using System.Net;
	using System.Threading;

	public partial class AutoDownloadFile {
		/// <summary>
		/// Supplies connection settings, paths and listing parsing, and receives progress and
		/// status updates.
		/// </summary>
		private IAutoDownloadFile autoDownloadFile;
		private Thread AutoDownloadThread;
		/// <summary>
		/// Flag combination checked by evaluate; ALWAYS bypasses the date and size checks.
		/// </summary>
		private EvaluateDownloadBy EvaluationType;
		/// <summary>
		/// Set by stop; the loop only sees it after the current cycle, including its 20-second
		/// sleep.
		/// </summary>
		private bool stopThread;

		/// <summary>
		/// Result of the latest directory listing; used by evaluate and as the progress
		/// denominator.
		/// </summary>
		private FileInfoDownloadValidate infoFileToDownload;
		private bool isDownloadInProgress;

		public AutoDownloadFile(IAutoDownloadFile aAutoDownloadFile, EvaluateDownloadBy aEvaluationType) {
			try {
				this.autoDownloadFile = aAutoDownloadFile;
				this.EvaluationType = aEvaluationType;
				// The thread starts inside the constructor, so polling begins as soon as the
				// object exists.
				this.AutoDownloadThread = new Thread(start);
				this.AutoDownloadThread.Start();
			} catch (Exception ex) {
				Console.WriteLine("Error al crear el hilo de la descarga automatica para {0} , Excepcion {1}", this.autoDownloadFile.getNameFile(), ex.Message);
			}
		}

		public void start() {
			while (!this.stopThread) {
				if (this.autoDownloadFile.isAutomaticDownload()) {
					// Passing true makes the download depend on evaluate's date/size rules.
					DownloadAndSafe(true);
				}

				waitNextCycle();
			}
		}

		public void DownloadAndSafe() {
			// A manual call skips evaluate but still needs a successful listing and a free
			// in-process flag.
			DownloadAndSafe(false);
		}

		public void DownloadAndSafe(bool evaluation) {
			// Nothing runs while the collaborator reports an update in progress.
			if (!this.autoDownloadFile.isUpdateProgress()) {
				try {
					// The listing always runs first, so a connection failure stops the call before
					// any progress is reported.
					this.infoFileToDownload = this.findFileInfo();
				} catch (Exception ex) {
					string detail = ex.InnerException != null ? " | " + ex.InnerException.Message : "";
					detail += " | " + ex.StackTrace;
					Console.WriteLine("Error en la conexion al FTP {0} , Excepcion {1}", this.autoDownloadFile.getNameFile(), ex.Message + detail);
					this.SetExceptionDownload(ex.Message);
					return;
				}

				try {
					// Short-circuits: when evaluation is false, evaluate is never called.
					if (!evaluation || this.evaluate()) {
						if (this.canContinueDownload()) {
							try {
								Logger.Write("Inicio descarga de archivos del SAT");
								autoDownloadFile.updateDownload(0);
								isDownloadInProgress = true;
								var bytesArray = downloadFile();
								saveFile(bytesArray);
							} finally {
								// The finally clears the flag claimed by canContinueDownload and
								// resets progress to -1, even if the download or save throws.
								this.autoDownloadFile.setDownloadInProcess(false);
								this.isDownloadInProgress = false;
								this.autoDownloadFile.updateDownload(-1);
							}
						}
					}
				} catch (Exception ex) {
					Console.WriteLine("Error en la descarga {0} , Excepcion {1}", this.autoDownloadFile.getNameFile(), ex.Message);
					this.SetExceptionDownload(ex.Message);
				}
			}
		}

		private bool canContinueDownload() {
			// The lock makes the test and set of the flag one step, so two threads cannot both get
			// true.
			lock (autoDownloadFile.GetType().Name) {
				if (this.autoDownloadFile.getDownloadInProcess() == false) {
					this.autoDownloadFile.setDownloadInProcess(true);
					return true;
				}

				return false;
			}
		}

		/// <summary>
		/// Example: with both Date_Greater_Than and Size_Greater_Than set, a remote file that is
		/// newer but the same size returns false. If neither flag is set, the result is true.
		/// </summary>
		private bool evaluate() {
			if (this.infoFileToDownload == null) {
				return false;
			}

			if (this.EvaluationType == EvaluateDownloadBy.ALWAYS) {
				return true;
			}

			var fileInfoCurrent = this.autoDownloadFile.getFileInfoToValidate();

			if ((this.EvaluationType & EvaluateDownloadBy.Date_Greater_Than) == EvaluateDownloadBy.Date_Greater_Than) {
				if (this.infoFileToDownload.DateFile <= fileInfoCurrent.DateFile) {
					return false;
				}
			}

			if ((this.EvaluationType & EvaluateDownloadBy.Size_Greater_Than) == EvaluateDownloadBy.Size_Greater_Than) {
				if (this.infoFileToDownload.SizeFile <= fileInfoCurrent.SizeFile) {
					return false;
				}
			}

			return true;
		}

		private void waitNextCycle() {
			// Sleeps the full 20 seconds whether or not a download happened.
			Thread.Sleep(20000); //20 segundos
		}

		private void saveFile(byte[] bytesFile) {
			// Overwrites any existing file at the save path.
			File.WriteAllBytes(autoDownloadFile.getPathToSave(), bytesFile);
		}

		private byte[] downloadFile() {
			var filePathToDownload = this.autoDownloadFile.getInformationConnection();
			var downloadType = this.autoDownloadFile.getDownloadType();

			if (downloadType == DownloadType.FTP) {
				return downloadByFTP(filePathToDownload);
			} else {
				throw new NotImplementedException();
			}

		}

		private byte[] downloadByFTP(InformationConnection filePathToDownload) {
			FtpWebRequest request;
			System.IO.Stream responseStream = null;
			FtpWebResponse response = null;
			MemoryStream ms = null;

			try {

				// Uses fullPath, the file itself, while findFileInfo lists path.
				request = (FtpWebRequest)WebRequest.Create(filePathToDownload.fullPath);
				request.Method = WebRequestMethods.Ftp.DownloadFile;

				this.SetProxyInformation(request);

				request.Credentials = new NetworkCredential(filePathToDownload.userName, filePathToDownload.password);

				//Este limite de tiempo se establece para que no se cuelgue la aplicacion por  configuraciones incorrectas del proxy o de red
				request.Timeout = 600000; //600 segundos

				response = (FtpWebResponse)request.GetResponse();
				responseStream = response.GetResponseStream();

				var MAX_BUFFER = 2048;
				byte[] byteBuffer = new byte[MAX_BUFFER];

				long progress = 0;
				int iTotalReaded = 0;

				int iReadCount = 0;
				ms = new MemoryStream();

				autoDownloadFile.updateDownload(0);
				iReadCount = 0;
				while ((iReadCount = responseStream.Read(byteBuffer, 0, MAX_BUFFER)) > 0) {
					iTotalReaded += iReadCount;
					ms.Write(byteBuffer, 0, iReadCount);

					if (infoFileToDownload.SizeFile > 0) {
						// Example: 1024 bytes read of a listed size of 4096 gives 25.
						progress = Convert.ToInt64((iTotalReaded * 1.0 / infoFileToDownload.SizeFile) * 100);
					} else {
						// With an unknown size, a fixed 10 is reported on every chunk.
						progress = 10;
					}

					autoDownloadFile.updateDownload(progress);
				}

				var bytes = ms.ToArray();
				Logger.Write("Fin de descarga de archivos del SAT");
				return bytes;
			} catch (Exception ex) {

				// Records the error, then rethrows so DownloadAndSafe's finally still releases the
				// flag.
				this.SetExceptionDownload(ex.Message);
				throw ex;
			} finally {
				if (response != null)
					response.Close();

				if (responseStream != null)
					responseStream.Close();

				if (ms != null)
					ms.Close();
			}

		}

		private FileInfoDownloadValidate findFileInfo() {

			var downloadType = this.autoDownloadFile.getDownloadType();

			FtpWebRequest request;
			System.IO.Stream responseStream;
			System.IO.StreamReader reader;
			FtpWebResponse response;

			if (downloadType == DownloadType.FTP) {

				responseStream = null;
				reader = null;
				response = null;
				try {
					var infoFileFTP = this.autoDownloadFile.getInformationConnection();
					request = (FtpWebRequest)WebRequest.Create(infoFileFTP.path);
					request.Method = WebRequestMethods.Ftp.ListDirectoryDetails;

					this.SetProxyInformation(request);

					request.Credentials = new NetworkCredential(infoFileFTP.userName, infoFileFTP.password);

					//Este limite de tiempo se establece para que no se cuelgue la aplicacion por  configuraciones incorrectas del proxy o de red
					request.Timeout = 600000; //600 segundos
					response = (FtpWebResponse)request.GetResponse();
					responseStream = response.GetResponseStream();

					reader = new System.IO.StreamReader(responseStream);
					// The collaborator parses the listing text; the streams are closed only after
					// it returns.
					return autoDownloadFile.getFileInfoDownloadValidate(reader);
				} finally {
					if (response != null)
						response.Close();

					if (responseStream != null)
						responseStream.Close();

					if (reader != null)
						reader.Close();
				}

			} else {
				throw new NotImplementedException();
			}
		}

		public void stop() {
			this.stopThread = true;
		}

		private void SetProxyInformation(FtpWebRequest request) {
			// A proxy is set only when a proxy configuration exists; otherwise the request's
			// default proxy is kept.
			var proxyFtp = ProxyConfiguration.GetProxyConfiguration();
			if (proxyFtp != null) {
				request.Proxy = new System.Net.WebProxy(proxyFtp.Server, proxyFtp.Port);
				request.Proxy.Credentials = new System.Net.NetworkCredential(proxyFtp.User, proxyFtp.Password);
			}
		}

		private void SetExceptionDownload(string errorMessage) {
			// -2 stays visible for one second before reverting to -1, which blocks the calling
			// thread for that time.
			this.autoDownloadFile.updateDownload(-2);
			this.autoDownloadFile.setStatusIndex(errorMessage);
			Thread.Sleep(1000);
			this.autoDownloadFile.updateDownload(-1);
			LogEntry entry = new LogEntry();
			entry.Message = errorMessage;
			entry.Priority = 1;
			entry.EventId = 1;
			entry.Categories.Add("ExceptionHandling");
			entry.Severity = TraceEventType.Error;
			entry.Title = "AutoDownloadFile";
			Logger.Write(entry);
		}
	}
}
