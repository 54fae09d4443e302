/*
 * Finds and registers public certificates through the DigitalStorage service.
 * SearchPublicCerSATBySerie asks the repository for a serial. When the repository has no usable
 * key and the DownloadPublicCertificate flag is on, it falls back to SearchOutsideCertificate and
 * can write the downloaded key back. validateCertificate checks a base64 certificate against the
 * repository and may store it. ParserPublicCertificate maps the service's certificate type onto
 * the DSLCommon one. All flags come from the Fiscal/AppSettings configuration through one static
 * ConfigurationClient.
 */
using DSLCommon;
using SaciReferences.ConfigurationServices;
using SaciReferences.DigitalStorageServices;
using System;
using System.Web;

namespace CFDStamp.Implement.Certificate
{
	class PublicCertificateSAT
	{
		/// <summary>
		/// Shared by every static method; each time an instance is constructed, this field is
		/// replaced with a new client.
		/// </summary>
		private static ConfigurationClient config = new ConfigurationClient();

		public PublicCertificateSAT()
		{
			config = new ConfigurationClient();
		}
		public static DSLCommon.CertificadoPublico SearchPublicCerSATBySerie(string Serial)
		{
			// Read on every call, before the serial is checked. bool.Parse throws when the setting
			// is missing or not a boolean, e.g. "yes".
			bool downloadPublicCertificate = bool.Parse((string)config.GetValue("Fiscal", "AppSettings", "DownloadPublicCertificate"));
			DSLCommon.CertificadoPublico certificadoPublico = null;

			// A null or empty serial returns null without any service call.
			if (!string.IsNullOrEmpty(Serial))
			{
				//Busca en el repositorio de certificados públicos de DigitalStorage
				SaciReferences.DigitalStorageServices.DigitalStorageClient stClient = new SaciReferences.DigitalStorageServices.DigitalStorageClient();
				SaciReferences.DigitalStorageServices.CertificadoPublico certpub = stClient.SearchPublicCertificateBySerie(Serial);

				// A record whose key is null or empty counts as not found and goes to the download
				// path.
				if (certpub != null && certpub.LlavePublica != null && certpub.LlavePublica != string.Empty)
				{
					certificadoPublico = ParserPublicCertificate(certpub);
				}
				else if(downloadPublicCertificate)
				{
					// Read only on the download path, so a bad value here matters only when a
					// download happens.
					bool savePublicCertificatesDownloaded = bool.Parse((string)config.GetValue("Fiscal", "AppSettings", "SavePublicCertificatesDownloaded"));

					//Si no existe el certificado lo descarga del SAT
					certificadoPublico = SearchOutsideCertificate.SearchCertificate(Serial);

					//tratamos de guardarlo en el repositorio, pero si falla lo dejamos continuar
					if (savePublicCertificatesDownloaded)
					{
						// Storage errors are swallowed, so the downloaded certificate is still
						// returned.
						try
						{
							stClient.SetPublicCertificate(certificadoPublico.LlavePublica);
						}
						catch { }
					}
				}
			}
			// Null when the serial is empty, or when the repository lacks a usable key and
			// downloading is off.
			return certificadoPublico;
		}

		/// <summary>
		/// Unlike the serial search, this never downloads. It returns the repository's response
		/// unchanged.
		/// </summary>
		public static ValidatePublicCerResponse validateCertificate(string cerBase64)
		{
			bool savePublicCertificatesDocument = bool.Parse((string)config.GetValue("Fiscal", "AppSettings", "SavePublicCertificatesDocument"));

			//Busca en el repositorio de certificados públicos de DigitalStorage
			SaciReferences.DigitalStorageServices.DigitalStorageClient stClient = new SaciReferences.DigitalStorageServices.DigitalStorageClient();
			SaciReferences.DigitalStorageServices.ValidatePublicCerResponse validateCertResponse = stClient.ValidatePublicCertificate(cerBase64);

			//si esta configurado para guardar los certificados de los documentos y el certificado no esta registrado entonces lo guardamos.
			if(savePublicCertificatesDocument && !validateCertResponse.isInDSLPublicCertificate)
			{
				// Stores only certificates the repository reported as absent, and only when
				// SavePublicCertificatesDocument is true. Storage failures are ignored.
				try
				{
					stClient.SetPublicCertificate(cerBase64);
				}
				catch (Exception) { }
			}

			return validateCertResponse;
		}

		public static DSLCommon.CertificadoPublico ParserPublicCertificate(SaciReferences.DigitalStorageServices.CertificadoPublico res)
		{
			DSLCommon.CertificadoPublico certificatePublic = new DSLCommon.CertificadoPublico() { CertificateInf = new DSLCommon.CertificateInfo() };
			// Enums are converted by member name. Each service value must have a member of the
			// same name in the DSLCommon enum, or Enum.Parse throws; the same holds for
			// CertificateSATType below.
			certificatePublic.CertificateInf.ActualCSDStatus = (DSLCommon.CertificateInfoActualCSDStatus)Enum.Parse(typeof(DSLCommon.CertificateInfoActualCSDStatus), res.CertificateInf.ActualCSDStatus.ToString());
			certificatePublic.CertificateInf.IssuerName = res.CertificateInf.IssuerName;
			certificatePublic.CertificateInf.IsTestingCertificate = res.CertificateInf.IsTestingCertificate;
			certificatePublic.CertificateInf.NotAfter = res.CertificateInf.NotAfter;
			certificatePublic.CertificateInf.NotBefore = res.CertificateInf.NotBefore;
			certificatePublic.CertificateInf.SerialNumber = res.CertificateInf.SerialNumber;
			certificatePublic.CertificateInf.SubjectName = res.CertificateInf.SubjectName;
			certificatePublic.LlavePublica = res.LlavePublica;
			certificatePublic.Version = res.Version;
			certificatePublic.CertificateSATType = (DSLCommon.CertificateSATType)Enum.Parse(typeof(DSLCommon.CertificateSATType), res.CertificateSATType.ToString());
			return certificatePublic;
		}
	}
}
