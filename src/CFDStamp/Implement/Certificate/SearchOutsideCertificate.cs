using System;
using System.Collections.Generic;
using System.Linq;
using SaciReferences;
using System.Net.NetworkInformation;
using System.Net;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using DSLCommon;
using DSLCommon.Utilities;
using System.Threading;
using System.Text.RegularExpressions;
using SaciReferences.DigitalStorageServices;
using UtilsExtensions;
using SaciConfig;
using SaciReferences.ConfigurationServices;

namespace CFDStamp.Implement.Certificate
{
	public class SearchOutsideCertificate
	{
		/// <summary>
		/// Shared by every static method. Each new instance replaces it for all callers.
		/// </summary>
		private static SaciReferences.ConfigurationServices.ConfigurationClient config = new ConfigurationClient();

		public SearchOutsideCertificate()
		{
			config = new ConfigurationClient();
		}

		#region (+) SearchCertificate
		public static DSLCommon.CertificadoPublico SearchCertificate(string Serial)
		{
			DSLCommon.CertificadoPublico certificado = null;

			// Null, empty and all-zero serials, and serials under 20 characters, are never looked
			// up and end in the exception below.
			if (validateSerialToDownload(Serial))
			{
				byte[] byteCer = null;
					
				//Si existe el certificado en este local
				string PathCerLocal = (string)config.GetValue("DigitalStorage", "AppSettings", "pathCerSAT");
				// Any failure of the local extraction gives null, which sends the lookup to the
				// remote download.
				byteCer = getFileByZip(Path.Combine(PathCerLocal, "CertsSATPAC.zip"), PathCerLocal, Serial + ".cer");
					
				//Si no encuentra el certificado de manera local lo descarga del servidor del PAC
				if (byteCer == null)
				{
					//Se almacena la URL del PAC que descarga el certificado.
					string PathFTPSAT;

					//Aqui se debe de descargar el certificado cer y validar, no se debe de utilizar la función ConsultaLista del SAT
					CipUtility objCipUtility = new CipUtility();
					PathFTPSAT = (string)config.GetValue("Fiscal", "AppSettings", "URLAdminPAQ");
					PathFTPSAT = PathFTPSAT.Substring(8, PathFTPSAT.IndexOf(".mx") - 4);
					PathFTPSAT = "https://dw1." + PathFTPSAT + "Descargas/";
					// The requested name is Serial + ".cer" passed through CipUtility.encode, with
					// ".txt" appended. The downloaded body is decoded by the same utility at the
					// end of this branch.
					string PathCerAPac = objCipUtility.encode(Serial + ".cer");
					PathCerAPac = PathFTPSAT + PathCerAPac + ".txt";

					int reintentos = 0; //Se deja este ciclo para permitir varios reintentos en caso de que no se encuentre el certificado.
					// Retries only while getFileByHttps returns null. A WebException inside it
					// comes out as a thrown error and leaves the loop at once.
					do{
						byteCer = getFileByHttps(PathCerAPac);
						reintentos++;
						if (byteCer == null){
							// Waits 200, 400 and 600 ms after failed attempts 1, 2 and 3, so 1200
							// ms in all. The last wait also comes before the throw below.
							Thread.Sleep(200 * reintentos); //Se deja en espera el proceso 200 ms multiplicados por el número de reintentos.
						}
					}while (byteCer == null && reintentos < 3); //Si no encuentra el certificado, reintenta un máximo de 3 veces.

					if (byteCer == null)
						throw new Exception("No fue posible descargar el certificado. Verifique su configuración de red.");

					byteCer = objCipUtility.decode(byteCer);
				}

				//Se valida el certificado en el StorageStamp.
				DigitalStorageClient objStorageDS = new DigitalStorageClient();
				var cerPub = objStorageDS.ValidatePublicCertificate(Convert.ToBase64String(byteCer)).CertificadoPublico;

				certificado = PublicCertificateSAT.ParserPublicCertificate(cerPub);
			}
			else
			{
				throw new Exception("EL certificado no fue encontrado en el FTP del SAT");
			}
			return certificado;
		}
		#endregion

		#region (-) validateSerialToDownload
		private static bool validateSerialToDownload(string Serial)
		{
			if (!String.IsNullOrEmpty(Serial))
				if (Serial.Replace("0", "").Length == 0)
					return false;
				else if (Serial.Length < 20)
					return false;
				else
					return true;
			else
				return false;
		}
		#endregion

		#region (-) setDocument
		/// <summary>
		/// Metodo que retorna un objeto de tipo CertificadoPublico
		/// </summary>
		/// <param name="byteCER"></param>
		/// <returns></returns>
		private static DSLCommon.CertificadoPublico SetDocument(byte[] byteCER)
		{
			DSLCommon.CertificadoPublico myCert = null;
			// Once the object is created, any later failure still returns it partly filled, not
			// null.
			try
			{
				//Leemos el certificado SAT.
				myCert = new DSLCommon.CertificadoPublico();
				myCert.LlavePublica = Convert.ToBase64String(byteCER);

				X509Certificate2 myX509Certificate = new X509Certificate2(byteCER);
				myCert.CertificateInf = new DSLCommon.CertificateInfo();
				myCert.CertificateInf.SerialNumber = Util.getCertNumber(myX509Certificate);
				myCert.CertificateInf.NotBefore = myX509Certificate.NotBefore;
				myCert.CertificateInf.NotAfter = myX509Certificate.NotAfter;
				myCert.CertificateInf.SubjectName = (myX509Certificate.SubjectName == null) ? "" : myX509Certificate.SubjectName.Name;
				myCert.CertificateInf.IssuerName = (myX509Certificate.IssuerName == null) ? "" : myX509Certificate.IssuerName.Name;

				//Se obtiene el estado del certificado
				SaciReferences.DigitalStorageServices.CertificateInfoActualCSDStatus status = GetCSDStatus(myCert.CertificateInf.SerialNumber);
				// Maps by member name, so both enums must share names. A mismatch throws and is
				// swallowed, leaving the default status.
				myCert.CertificateInf.ActualCSDStatus = (DSLCommon.CertificateInfoActualCSDStatus)Enum.Parse(
						typeof(DSLCommon.CertificateInfoActualCSDStatus),
						status.ToString()
					);
			}
			catch (Exception) { }
			return myCert;
		}
		#endregion

		/// <summary>
		/// Obtenemos el último estado del CSD
		/// </summary>
		/// <param name="SerialNumber"></param>
		/// <returns></returns>
		public static SaciReferences.DigitalStorageServices.CertificateInfoActualCSDStatus GetCSDStatus(string SerialNumber)
		{
			SaciReferences.DigitalStorageServices.CertificateInfoActualCSDStatus status = SaciReferences.DigitalStorageServices.CertificateInfoActualCSDStatus.Desconocido;

			try
			{
				DigitalStorageClient DSClient = new DigitalStorageClient();
				// Status is the last '|'-separated field of the first matching CSD record. With no
				// record, First throws, and this is reported as error 12204.
				string[] xmlMetadata = DSClient.SearchTextDocument("CSD", SerialNumber, SearcherParamType.MetadataIgual).First().Split('|');
				string sStatus = xmlMetadata[xmlMetadata.Count() - 1];
				// Prefix match: the first enum name starting with the stored text wins, and empty
				// text matches every name. With no match the status stays Desconocido.
				IEnumerable<string> IStatusText = Enum.GetNames(typeof(SaciReferences.DigitalStorageServices.CertificateInfoActualCSDStatus)).Where(x => { return x.StartsWith(sStatus); });
				if (IStatusText.Count() > 0)
				{
					status = (SaciReferences.DigitalStorageServices.CertificateInfoActualCSDStatus)Enum.Parse(
							typeof(SaciReferences.DigitalStorageServices.CertificateInfoActualCSDStatus),
							IStatusText.First(),
							true
						);
				}
			}
			catch (Exception)
			{
				throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12204").SaciMessage, "12204");
			}
			return status;
		}

		private static string getPathFTPSAT(string PathFtpSAT, string Serial)
		{
			string file;

			//Se incluyen en el archivo de configuración dos campos para la validación de la cadena si viene en diferente formato.
			string PatternCerFtpSAT = (string)config.GetValue("Fiscal", "AppSettings", "PatternCerFtpSAT");
			string EvaluatorCerFtpSAT = (string)config.GetValue("Fiscal", "AppSettings", "EvaluatorCerFtpSAT");

			// When the configured pattern does not match, the serial is appended unchanged.
			file = Regex.Replace(Serial, PatternCerFtpSAT, EvaluatorCerFtpSAT);

			file = PathFtpSAT + file;

			return file;
		}

		/// <summary>
		/// Enum para retornar los tipos de errores que paso al momento de descargar el archivo del FTP.
		/// </summary>
		enum ErrorFTP
		{
			FileNotFound,
			NotNetworkAvailable,
			NotFTPAvailable,
			NotError,
			Unknown
		}

		/// <summary>
		/// Metodo que valida si existe el archivo en el ftp del sat
		/// </summary>
		private static ErrorFTP fileExistInFtp(string pathFtp, string pathFtpFile)
		{
			try
			{
				//Valida que este creada conexion a una red
				if (!NetworkInterface.GetIsNetworkAvailable())
					return ErrorFTP.NotNetworkAvailable;

				if (!isFtpAvailable(pathFtpFile, WebRequestMethods.Ftp.GetFileSize))
				{
					// The file probe failed, so a directory listing tells a missing file apart
					// from an unreachable server.
					if (!isFtpAvailable(pathFtp, WebRequestMethods.Ftp.ListDirectoryDetails))
						return ErrorFTP.NotFTPAvailable;
					else
						return ErrorFTP.FileNotFound;
				}
			}
			catch
			{
				return ErrorFTP.Unknown;
			}
			return ErrorFTP.NotError;
		}
		/// <summary>
		/// Metodo que Valida que este arriba el FTP y ademas que exista el archivo que se esta descargando.
		/// </summary>
		/// <param name="PathFtpFile"></param>
		/// <returns></returns>
		private static bool isFtpAvailable(string PathFtpFile, string typeValidation)
		{
			FtpWebResponse response = null;
			try
			{
				FtpWebRequest request = (FtpWebRequest)WebRequest.Create(PathFtpFile);
				request.Method = typeValidation;

				SetProxyInformation(request);
				//Valida que este abierto el FTP y nos envie la respuesta solicitada.
				response = (FtpWebResponse)request.GetResponse();
			}
			catch (WebException wex) //Propagación de la excepción.
			{
				//Cast the response to a FtpWebResponse
				response = (FtpWebResponse)wex.Response;
				//Now get the FtpStatusCode
				if (response.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
				{
					// FtpStatusCode.ActionNotTakenFileUnavailable = 550
					// File unavailable (e.g. file not found)
					return false;
				}
				else
				{
					throw wex;
				}
			}
			finally
			{
				if (response != null)
					response.Close();
			}
			return true;
		}

		#region (-) getFileByZip
		/// <summary>
		/// Metodo que devuelve en Arreglo de bytes el certificado mediante la extraccion desde un archivo zip
		/// </summary>
		/// <param name="pathZipFile">Locacion del archivo zip</param>
		/// <param name="pathToExtract">Locacion donde se extraera el archivo</param>
		/// <param name="fileName">Nombre del archivo a extraer</param>
		/// <returns></returns>
		private static byte[] getFileByZip(string pathZipFile, string pathToExtract, string fileName)
		{
			byte[] byteCer = null;
			try
			{
				ZipExtensions.ExtractFileFromZip(pathZipFile, pathToExtract, "", fileName, "", true);

				string pathFullPublicCertificate = Path.Combine(pathToExtract, fileName);
				if (File.Exists(pathFullPublicCertificate))
				{
					FileStream openCertificate = new FileStream(pathFullPublicCertificate, FileMode.Open);
					byteCer = new byte[openCertificate.Length];
					openCertificate.Read(byteCer, 0, (int)openCertificate.Length);
					openCertificate.Close();

					// The extracted copy is removed right after reading, so the folder keeps only
					// the zip.
					File.Delete(pathFullPublicCertificate);
				}
			}
			catch (Exception) { }
				
			return byteCer;
		}
		#endregion

		#region (-) getFileByHttps

		/// <summary>
		/// Metodo que devuelve un byte[] descargado por protocolo HTTP
		/// </summary>
		/// <param name="PathFile">Path del archivo a descargar</param>
		/// <returns></returns>
		private static byte[] getFileByHttps(string PathFile)
		{
			byte[] byteCer = null;
			try
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(PathFile);
				request.ContentType = "multipart/form-data;";
				request.Method = "GET";
				request.KeepAlive = true;
				request.ContentLength = 0;
				request.Credentials = CredentialCache.DefaultCredentials;
				// 600000 ms is 10 minutes per attempt.
				request.Timeout = 600000;

				using (Stream objStream = request.GetResponse().GetResponseStream())
				using (MemoryStream objMemoryStream = new MemoryStream())
				{
					objStream.CopyTo(objMemoryStream);
					byteCer = objMemoryStream.ToArray();
				}
			}
			catch (WebException)
			{
				throw new Exception("No fue posible descargar el certificado. El recurso no se encuentra disponible.");
			}
			catch (Exception)
			{ }
				
			return byteCer;
		}
		#endregion

		static void SetProxyInformation(FtpWebRequest request)
		{
			ConnectionSettings settings = ProxyConfiguration.GetProxyConfiguration();
			// Without proxy settings the request keeps its default proxy.
			if (settings != null)
			{
				request.Proxy = new WebProxy(settings.Server, settings.Port);
				request.Proxy.Credentials = new NetworkCredential(settings.User, settings.Password);
			}
		}
	}
}
