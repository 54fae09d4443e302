/*
 * Runs the TimbreFiscalDigital stamp checks of a received document and appends one
 * ValidationItemResult per check, coded 4.3 to 4.10, to the caller's list. validateTFD works on an
 * already deserialized Comprobante or Retenciones object. validateDocumentTFD instead reads raw
 * XML, choosing element and attribute names by document type and by the casing of the version
 * attribute. Both look up the stamp's certificate by serial through PublicCertificateSAT and
 * verify the stamp seal over a string built by an XSLT from the configured path. They also check
 * that the certificate is not a test one and names SAT_RFC, and compare the stamp's copy of the
 * document seal with the document's own. The rest of the file holds the serializable result and
 * document types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using System.Xml.Schema;
using DSLCommon.Interface;

using DSLCommon.CFDI;

using CFDStamp.Implement.Certificate;
using CFDStamp.Implement.Streaming;
using SaciReferences.ConfigurationServices;
using SaciReferences.DigitalStorageServices;

namespace CFDStamp.Implement.Validation
{
/// <summary>
/// Stateless; each method that needs configuration builds its own ConfigurationClient per call.
/// </summary>
internal class ValidateTFD
{
	/// <summary>
	/// Adds results in this order: 4.5 and 4.6 (only when the namespace or prefix is off), 4.3,
	/// 4.4, then 4.7 to 4.9 if a certificate was found, then 4.10. When the stamp cannot be
	/// extracted, only 4.3 Error is added.
	/// </summary>
	public static void validateTFD(List<ValidationItemResult> resultadoTemp, IDocumentBase comprobante)
	{
		//4.1.- Valida existencia de namespace TFD, Complemento y Version
		ConfigurationClient config = new ConfigurationClient();
		XmlElement[] comprobanteAny = null;
		string comprobanteSello = null;

		// Full type names are compared, so only these exact runtime types supply the complement
		// and seal. Any other type leaves comprobanteAny null and nothing is added.
		if(comprobante.GetType().FullName == typeof(DSLCommon.CFDI.Comprobante).FullName)
		{
			comprobanteAny = ((Comprobante)comprobante).Complemento.Any;
			comprobanteSello = ((Comprobante)comprobante).sello;
		}
		else if(comprobante.GetType().FullName == typeof(DSLCommon.CFDI.Retenciones).FullName)
		{
			comprobanteAny = ((DSLCommon.CFDI.Retenciones)comprobante).Complemento.Any;
			comprobanteSello = ((DSLCommon.CFDI.Retenciones)comprobante).Sello;
		}

		if (comprobante != null && comprobanteAny != null)
		{
			// May add 4.5 and 4.6 and correct the element in place. Returns null when no stamp
			// could be turned into an object.
			TimbreFiscalDigital tfd = ValidateNamespaceStructTFD(resultadoTemp, comprobanteAny);

			if (tfd != null)
			{
				//4.3.-
				resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.3", descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey("4.3")), validationResult = TypeValidationResult.OK });

				//4.4.- CSD del proveedor de certificado sea válido al consultarlo con el SAT.
				DSLCommon.CertificadoPublico cer = getCertificatePAC(resultadoTemp, tfd);

				//4.7.- Integridad del sello del SAT (noCertificadoSAT), Folio, Fecha, selloCFD, NoCertificadoSAT
				if (cer != null)
				{

					// PathXSLT is joined to the file name by plain concatenation, so the
					// configured value needs its own trailing separator.
					string xsltSAT = (string)config.GetValue("Fiscal", "AppSettings", "PathXSLT");
					string xmlTFD = DSLCommon.Serializer.SerializeObject(tfd);

					string cadOriginal = ComprobanteXML.generaCadenaOriginal(xsltSAT + "cadenaoriginal_TFD_1_0.xslt", xmlTFD);

					X509Certificate2 certpub = new X509Certificate2(Convert.FromBase64String(cer.LlavePublica));

					// This path always verifies with SHA1 and the 1.0 stylesheet, whatever version
					// the stamp carries; validateDocumentTFD chooses both by version.
					if (!Stamping.BusinessLayer.BLCryptographicService.validaSello(tfd.selloSAT, cadOriginal, certpub, "SHA1"))
						resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.7", descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey("4.7")), validationResult = TypeValidationResult.Error });
					else
						resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.7", descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey("4.7")), validationResult = TypeValidationResult.OK });


					// A test certificate yields 4.8 Error and skips 4.9, so 4.9 appears only for
					// non-test certificates.
					if (cer.CertificateInf.IsTestingCertificate)
						resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.8", descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey("4.8")), validationResult = TypeValidationResult.Error });
					else
					{
						resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.8", descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey("4.8")), validationResult = TypeValidationResult.OK });

						// Only SubjectName is uppercased before the substring search, so SAT_RFC
						// is matched exactly as defined.
						if (!cer.CertificateInf.SubjectName.ToUpper().Contains(ValidateReception.SAT_RFC))
							resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.9", descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey("4.9")), validationResult = TypeValidationResult.Error });
						else
							resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.9", descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey("4.9")), validationResult = TypeValidationResult.OK });
					}
				}

				//4.10.- Sello SAT este dentro del CFD y que coincida con el TFD asociado
				if (comprobanteSello != tfd.selloCFD)
				{
					// Reached even when no certificate was found. Plain string equality is used:
					// two nulls match, and any difference in whitespace or casing fails.
					resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.10", descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey("4.10")), validationResult = TypeValidationResult.Error });
					return;
				}

				resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.10", descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey("4.10")), validationResult = TypeValidationResult.OK });
				return;
			}

			// Reached only when the stamp could not be extracted; none of the certificate or seal
			// checks follow.
			resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.3", descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey("4.3")), validationResult = TypeValidationResult.Error });
		}
	}

	/// <summary>
	/// Works on the XML text, so it can read stamps whose attribute names differ by version.
	/// tipoDocumento picks the root: Recepcion_Retenciones reads Retenciones, every other type
	/// reads Comprobante. Malformed text throws from LoadXml before any result is added.
	/// </summary>
	public static void validateDocumentTFD(List<ValidationItemResult> resultadoTemp, string comprobante, DSLCommon.MetadataType tipoDocumento)
	{
		//4.1.- Valida existencia de namespace TFD, Complemento y Version
		ConfigurationClient config = new ConfigurationClient();

		XmlDocument xmlComprobante = new XmlDocument();
		XmlNode xmlTFD = null;

		String comprobanteSello = null;
		// These default to empty, so a stamp without usable attributes leaves them empty.
		// comprobanteSello stays null when the root has no Sello attribute.
		String comprobanteSelloSAT = string.Empty;
		String comprobanteSelloSATFactura = string.Empty;
		String tfdCFDSello = string.Empty;
		String tfdVersion = string.Empty;
	   
		// A null XmlResolver keeps LoadXml from resolving external DTDs or entities named in the
		// incoming text.
		xmlComprobante.XmlResolver = null;
		xmlComprobante.LoadXml(comprobante);

		switch(tipoDocumento)
		{
			case DSLCommon.MetadataType.Recepcion_Factura:
				// local-name() ignores namespace and prefix, so a stamp in a wrong namespace is
				// still found and then judged as 4.5 and 4.6.
				if (xmlComprobante.SelectSingleNode("/*[local-name()='Comprobante']/*[local-name()='Complemento']/*[local-name()='TimbreFiscalDigital']") != null)
				{
					xmlTFD = xmlComprobante.SelectSingleNode("/*[local-name()='Comprobante']/*[local-name()='Complemento']/*[local-name()='TimbreFiscalDigital']");
					if(xmlComprobante.SelectSingleNode("/*[local-name()='Comprobante']/@Sello")!=null)
						comprobanteSello = xmlComprobante.SelectSingleNode("/*[local-name()='Comprobante']/@Sello").Value;

					// A lowercase version attribute selects the lowercase names; otherwise the
					// capitalized names are read, e.g. a stamp carrying only Version takes the
					// else branch.
					if (xmlTFD.Attributes["version"] != null)
					{
						comprobanteSelloSAT = xmlTFD.Attributes["noCertificadoSAT"].Value;
						comprobanteSelloSATFactura = xmlTFD.Attributes["selloSAT"].Value;
						tfdCFDSello = xmlTFD.Attributes["selloCFD"].Value;
						tfdVersion = xmlTFD.Attributes["version"].Value;
					}
					else
					{
						comprobanteSelloSAT = xmlTFD.Attributes["NoCertificadoSAT"].Value;
						comprobanteSelloSATFactura = xmlTFD.Attributes["SelloSAT"].Value;
						tfdCFDSello = xmlTFD.Attributes["SelloCFD"].Value;
						tfdVersion = xmlTFD.Attributes["Version"].Value;
					}
				}
				break;
			case DSLCommon.MetadataType.Recepcion_Retenciones:
				if (xmlComprobante.SelectSingleNode("/*[local-name()='Retenciones']/*[local-name()='Complemento']/*[local-name()='TimbreFiscalDigital']") != null)
				{
					xmlTFD = xmlComprobante.SelectSingleNode("/*[local-name()='Retenciones']/*[local-name()='Complemento']/*[local-name()='TimbreFiscalDigital']");

					if(xmlComprobante.SelectSingleNode("/*[local-name()='Retenciones']/@Sello")!=null)
						comprobanteSello = xmlComprobante.SelectSingleNode("/*[local-name()='Retenciones']/@Sello").Value;

					 // Unlike the Comprobante branch, a stamp with neither version attribute
					 // leaves all four values empty instead of reading capitalized names.
					 if (xmlTFD.Attributes["version"] != null)
						 {
							comprobanteSelloSAT = xmlTFD.Attributes["noCertificadoSAT"].Value;
							comprobanteSelloSATFactura = xmlTFD.Attributes["selloSAT"].Value;
							tfdCFDSello = xmlTFD.Attributes["selloCFD"].Value;
							tfdVersion = xmlTFD.Attributes["version"].Value;
						 }
						else if (xmlTFD.Attributes["Version"] != null)
						 {
							comprobanteSelloSAT = xmlTFD.Attributes["NoCertificadoSAT"].Value;
							comprobanteSelloSATFactura = xmlTFD.Attributes["SelloSAT"].Value;     
							tfdCFDSello = xmlTFD.Attributes["SelloCFD"].Value;
							tfdVersion = xmlTFD.Attributes["Version"].Value;
						 }
				}
				break;
			// Selects the Comprobante stamp and seal, then jumps into the Recepcion_Factura case,
			// which repeats the selection and also reads the stamp attributes.
			default:
				xmlTFD = xmlComprobante.SelectSingleNode("/*[local-name()='Comprobante']/*[local-name()='Complemento']/*[local-name()='TimbreFiscalDigital']");
				if(xmlComprobante.SelectSingleNode("/*[local-name()='Comprobante']/@Sello")!=null)
					comprobanteSello = xmlComprobante.SelectSingleNode("/*[local-name()='Comprobante']/@Sello").Value;
				goto case DSLCommon.MetadataType.Recepcion_Factura;
		}

		// When no stamp element was found, no result is added at all, whereas validateTFD reports
		// 4.3 Error in that case.
		if (comprobante != null && xmlTFD != null)
		{
			if (xmlTFD != null)
			{
				//Valida namespace
				if(xmlTFD.NamespaceURI != "http://www.sat.gob.mx/TimbreFiscalDigital" || xmlTFD.Prefix != "tfd")
				{
					//Namespace invalido - OBSOLETO
					if (xmlTFD.NamespaceURI != "http://www.sat.gob.mx/TimbreFiscalDigital")
						resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.5", descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey("4.5")), validationResult = TypeValidationResult.Error });
					else
						resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.5", descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey("4.5")), validationResult = TypeValidationResult.OK });

					//Prefijo invalido - OBSOLETO
					if (xmlTFD.Prefix != "tfd")
					{
						// Renaming the prefix changes how xmlTFD serializes below. On this path
						// the namespace is only reported, never altered.
						xmlTFD.Prefix = "tfd";
						resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.6", descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey("4.6")), validationResult = TypeValidationResult.Error });
					}
					else
						resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.6", descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey("4.6")), validationResult = TypeValidationResult.OK });
				}

				//4.3.-
				resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.3", descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey("4.3")), validationResult = TypeValidationResult.OK });

				//4.4.- CSD del proveedor de certificado sea válido al consultarlo con el SAT.
				DSLCommon.CertificadoPublico cer = getCertificatePACDocument(resultadoTemp, comprobanteSelloSAT);

				//4.7.- Integridad del sello del SAT (noCertificadoSAT), Folio, Fecha, selloCFD, NoCertificadoSAT
				if (cer != null)
				{

					// The stamp node itself, with any prefix change applied, is serialized and
					// transformed.
					string xsltSAT = (string)config.GetValue("Fiscal", "AppSettings", "PathXSLT");
					string xmlTFDString = DSLCommon.Serializer.SerializeObject(xmlTFD);

					string cadOriginal = null;

					// Only 1.0 and 1.1 have stylesheets. Any other version leaves cadOriginal null
					// when it reaches validaSello.
					switch(tfdVersion)
					{
						case "1.0":
							cadOriginal = ComprobanteXML.generaCadenaOriginal(xsltSAT + "cadenaoriginal_TFD_1_0.xslt", xmlTFDString);
							break;
						case "1.1":
							cadOriginal = ComprobanteXML.generaCadenaOriginal(xsltSAT + "cadenaoriginal_TFD_1_1.xslt", xmlTFDString);
							break;
					}

					X509Certificate2 certpub = new X509Certificate2(Convert.FromBase64String(cer.LlavePublica));

					// Version 1.0 is verified with SHA1; every other version, 1.1 included, uses
					// SHA256.
					string alg = null;
					if(tfdVersion == "1.0")
					{
						alg = "SHA1";
					}
					else
						alg = "SHA256";

					// Verifies the seal text read straight from the stamp attribute against the
					// string built above.
					if (!Stamping.BusinessLayer.BLCryptographicService.validaSello(comprobanteSelloSATFactura, cadOriginal, certpub, alg))
						resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.7", descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey("4.7")), validationResult = TypeValidationResult.Error });
					else
						resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.7", descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey("4.7")), validationResult = TypeValidationResult.OK });


					if (cer.CertificateInf.IsTestingCertificate)
						resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.8", descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey("4.8")), validationResult = TypeValidationResult.Error });
					else
					{
						resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.8", descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey("4.8")), validationResult = TypeValidationResult.OK });

						if (!cer.CertificateInf.SubjectName.ToUpper().Contains(ValidateReception.SAT_RFC))
							resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.9", descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey("4.9")), validationResult = TypeValidationResult.Error });
						else
							resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.9", descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey("4.9")), validationResult = TypeValidationResult.OK });
					}
				}

				//4.10.- Sello SAT este dentro del CFD y que coincida con el TFD asociado
				if (comprobanteSello != tfdCFDSello)
				{
					// comprobanteSello is null when the root lacks Sello, while tfdCFDSello
					// defaults to empty. So a document with neither value still gets 4.10 Error.
					resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.10", descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey("4.10")), validationResult = TypeValidationResult.Error });
					return;
				}

				resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.10", descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey("4.10")), validationResult = TypeValidationResult.OK });
				return;
			}

			resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.3", descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey("4.3")), validationResult = TypeValidationResult.Error });
		}
	}

	/// <summary>
	/// Looks up the certificate named by the stamp's noCertificadoSAT and adds one 4.4 item, with
	/// the serial in parentheses in its description. Any exception from the lookup, whether from
	/// the repository, the download or the configuration, becomes 4.4 Error and a null result, so
	/// callers skip 4.7 to 4.9.
	/// </summary>
	private static DSLCommon.CertificadoPublico getCertificatePAC(List<ValidationItemResult> resultadoTemp, TimbreFiscalDigital tfdComprobante)
	{
		string certNoSAT = tfdComprobante.noCertificadoSAT;
		DSLCommon.CertificadoPublico cer = null;

		try
		{
			cer = PublicCertificateSAT.SearchPublicCerSATBySerie(certNoSAT);

			if (cer == null)
			{
				resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.4", descriptionValidation = string.Format("{0} ({1})", ValidationRecepConfig.getDescriptionKey("4.4"), certNoSAT), validationResult = TypeValidationResult.Error });
			}
			else
			{
				resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.4", descriptionValidation = string.Format("{0} ({1})", ValidationRecepConfig.getDescriptionKey("4.4"), certNoSAT), validationResult = TypeValidationResult.OK });
			}

		}
		catch (Exception)
		{
			// The \n puts the retry message on its own line after the serial.
			resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.4", descriptionValidation = string.Format("{0} ({1}). \n{2}", ValidationRecepConfig.getDescriptionKey("4.4"), certNoSAT, "No se pudo conectar al servicio de descarga para obtener el certificado del PAC. Esto es necesario para terminar con la validación del documento, intente cargarlo de nuevo más tarde."), validationResult = TypeValidationResult.Error });
		}


		return cer;
	}

	/// <summary>
	/// Same lookup and 4.4 reporting as getCertificatePAC, but takes the serial read from the XML
	/// attribute. An empty serial makes the lookup return null, giving 4.4 Error.
	/// </summary>
	private static DSLCommon.CertificadoPublico getCertificatePACDocument(List<ValidationItemResult> resultadoTemp, string noCertificadoSAT)
	{
		string certNoSAT = noCertificadoSAT;
		DSLCommon.CertificadoPublico cer = null;

		try
		{
			cer = PublicCertificateSAT.SearchPublicCerSATBySerie(certNoSAT);

			if (cer == null)
			{
				resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.4", descriptionValidation = string.Format("{0} ({1})", ValidationRecepConfig.getDescriptionKey("4.4"), certNoSAT), validationResult = TypeValidationResult.Error });
			}
			else
			{
				resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.4", descriptionValidation = string.Format("{0} ({1})", ValidationRecepConfig.getDescriptionKey("4.4"), certNoSAT), validationResult = TypeValidationResult.OK });
			}
			
		}
		catch (Exception)
		{
			resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.4", descriptionValidation = string.Format("{0} ({1}). \n{2}", ValidationRecepConfig.getDescriptionKey("4.4"), certNoSAT, "No se pudo conectar al servicio de descarga para obtener el certificado del PAC. Esto es necesario para terminar con la validación del documento, intente cargarlo de nuevo más tarde."), validationResult = TypeValidationResult.Error });
		}

		return cer;
	}
	#region Helpers
	/// <summary>
	/// Picks the complement element whose local name contains timbrefiscaldigital in any casing.
	/// SingleOrDefault throws if two elements match, and that is not caught here. 4.5 and 4.6 are
	/// added only when the namespace or prefix differs from what is expected, and the element is
	/// corrected in place before it is deserialized.
	/// </summary>
	private static TimbreFiscalDigital ValidateNamespaceStructTFD(List<ValidationItemResult> resultadoTemp, XmlElement[] complementoAny)
	{
		TimbreFiscalDigital TFD = null;
		XmlElement tfd = null;

		//3.3.12.- Se verifica el timbre fiscal digital.
		tfd = (from p in complementoAny.ToList()
			   where p.LocalName.ToLower().Contains("timbrefiscaldigital")
			   select p).SingleOrDefault<XmlElement>();

		if (tfd != null)
		{
			//Valida namespace
			if (tfd.NamespaceURI != "http://www.sat.gob.mx/TimbreFiscalDigital" || tfd.Prefix != "tfd")
			{
				//Namespace invalido - OBSOLETO
				if (tfd.NamespaceURI != "http://www.sat.gob.mx/TimbreFiscalDigital")
				{
					// Replaces the element's xmlns attribute with the expected namespace URI
					// before its outer XML is taken below.
					tfd.RemoveAttribute("xmlns");
					tfd.SetAttribute("xmlns", "http://www.sat.gob.mx/TimbreFiscalDigital");
					resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.5", descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey("4.5")), validationResult = TypeValidationResult.Error });
				}
				else
					resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.5", descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey("4.5")), validationResult = TypeValidationResult.OK });

				//Prefijo invalido - OBSOLETO
				if (tfd.Prefix != "tfd")
				{
					tfd.Prefix = "tfd";
					resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.6", descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey("4.6")), validationResult = TypeValidationResult.Error });
				}
				else
					resultadoTemp.Add(new ValidationItemResult() { codeValidation = "4.6", descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey("4.6")), validationResult = TypeValidationResult.OK });
			}
		}

		// Any failure here, including when no element matched, makes the method return null, which
		// validateTFD reports as 4.3 Error.
		try
		{
			TFD = DSLCommon.Serializer.DeserializeObject<TimbreFiscalDigital>(DSLCommon.Util.removeInvalidCharacters(tfd.OuterXml));
		}
		catch (Exception)
		{
			//Solo para que no truene, este error ya fue validado con anterioridad.
		}

		return TFD;
	}
	#endregion
}

/// <summary>
/// Per-document summary. Under XmlSerializer, the members marked XmlAttribute become attributes,
/// the other strings become child elements, and the results array is written as repeated
/// ValidationItemResult elements without a wrapper.
/// </summary>
[System.Runtime.Serialization.DataContractAttribute(Namespace = "")]
public class ValidationResult : DSLCommon.Interface.IDocumentBase
{
	bool isValidField;

	[System.Xml.Serialization.XmlAttributeAttribute()]
	[System.Runtime.Serialization.DataMemberAttribute()]
	public bool IsValid
	{
		get
		{
			return this.isValidField;
		}
		set
		{
			this.isValidField = value;
		}
	}

	string RFCIssuerField;

	[System.Runtime.Serialization.DataMemberAttribute()]
	public string RFCIssuer
	{
		get
		{
			return this.RFCIssuerField;
		}
		set
		{
			this.RFCIssuerField = value;
		}
	}

	string DateIssueField;

	[System.Runtime.Serialization.DataMemberAttribute()]
	public string DateIssue
	{
		get
		{
			return this.DateIssueField;
		}
		set
		{
			this.DateIssueField = value;
		}
	}

	string SerialField;

	[System.Runtime.Serialization.DataMemberAttribute()]
	public string Serial
	{
		get
		{
			return this.SerialField;
		}
		set
		{
			this.SerialField = value;
		}
	}

	string NumberField;

	[System.Runtime.Serialization.DataMemberAttribute()]
	public string Number
	{
		get
		{
			return this.NumberField;
		}
		set
		{
			this.NumberField = value;
		}
	}

	bool isDuplicated;

	[System.Xml.Serialization.XmlAttributeAttribute()]
	[System.Runtime.Serialization.DataMemberAttribute()]
	public bool IsDuplicated
	{
		get
		{
			return this.isDuplicated;
		}
		set
		{
			this.isDuplicated = value;
		}
	}

	string duplicatedField;

	[System.Xml.Serialization.XmlAttributeAttribute()]
	[System.Runtime.Serialization.DataMemberAttribute()]
	public string DuplicatedField
	{
		get
		{
			return this.duplicatedField;
		}
		set
		{
			this.duplicatedField = value;
		}
	}

	string duplicatedValue;

	[System.Xml.Serialization.XmlAttributeAttribute()]
	[System.Runtime.Serialization.DataMemberAttribute()]
	public string DuplicatedValue
	{
		get
		{
			return this.duplicatedValue;
		}
		set
		{
			this.duplicatedValue = value;
		}
	}

	string duplicatedGuid;

	[System.Xml.Serialization.XmlAttributeAttribute()]
	[System.Runtime.Serialization.DataMemberAttribute()]
	public string DuplicatedGuid
	{
		get
		{
			return this.duplicatedGuid;
		}
		set
		{
			this.duplicatedGuid = value;
		}
	}

	DSLCommon.MetadataType documentTypeField;

	/// <summary>
	/// Written as its enum name in JSON through StringEnumConverter, e.g. Recepcion_Factura rather
	/// than a number.
	/// </summary>
	[System.Xml.Serialization.XmlAttributeAttribute()]
	[System.Runtime.Serialization.DataMemberAttribute()]
	[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
	public DSLCommon.MetadataType documentType
	{
		get
		{
			return this.documentTypeField;
		}
		set
		{
			this.documentTypeField = value;
		}
	}

	ValidationItemResult[] ValidationItemResultField;

	/// <summary>
	/// With IsNullable false, null entries in the array are left out of the XML instead of being
	/// written as nil elements.
	/// </summary>
	[System.Xml.Serialization.XmlElementAttribute("ValidationItemResult", IsNullable = false, Namespace = "")]
	[System.Runtime.Serialization.DataMemberAttribute()]
	public ValidationItemResult[] ValidationItemResult
	{
		get
		{
			return this.ValidationItemResultField;
		}
		set
		{
			this.ValidationItemResultField = value;
		}
	}
}

/// <summary>
/// One check outcome: the code such as 4.7, its description from ValidationRecepConfig, and the
/// result, which this file sets to OK or Error. All three are written as XML attributes.
/// </summary>
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "")]
[System.Runtime.Serialization.DataContractAttribute(Namespace = "")]
public class ValidationItemResult
{
	string codeValidationField;

	[System.Xml.Serialization.XmlAttributeAttribute()]
	[System.Runtime.Serialization.DataMemberAttribute()]
	public string codeValidation
	{
		get
		{
			return this.codeValidationField;
		}
		set
		{
			this.codeValidationField = value;
		}
	}

	string descriptionValidationField;

	[System.Xml.Serialization.XmlAttributeAttribute()]
	[System.Runtime.Serialization.DataMemberAttribute()]
	public string descriptionValidation
	{
		get
		{
			return this.descriptionValidationField;
		}
		set
		{
			this.descriptionValidationField = value;
		}
	}

	TypeValidationResult validationResultField;

	[System.Xml.Serialization.XmlAttributeAttribute()]
	[System.Runtime.Serialization.DataMemberAttribute()]
	public TypeValidationResult validationResult
	{
		get
		{
			return this.validationResultField;
		}
		set
		{
			this.validationResultField = value;
		}
	}
}

// <summary>
//  Clase que representa el objeto para el resultado de la validación del documento por alguna de sus propiedades: Folio, Serie, RFC Emisor
// </summary>    
[System.Runtime.Serialization.DataContract]
public class ValidationDocument
{
	[System.Runtime.Serialization.DataMember]
	public ValidationResult Result { get; set; }

	[System.Runtime.Serialization.DataMember]
	public string FileName { get; set; }

	/// <summary>
	/// Document and ExtraDocument carry no DataMember, so DataContract serialization leaves them
	/// out. XmlSerializer, as used by CustomBodyWriter, ignores those attributes and writes both as
	/// base64 text.
	/// </summary>
	public byte[] Document { get; set; }

	public byte[] ExtraDocument { get; set; }

	[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
	[System.Runtime.Serialization.DataMember]
	public DSLCommon.MetadataType DocumentType { get; set; }

	[System.Runtime.Serialization.DataMember]
	public string GuidDocument { get; set; }

	[System.Runtime.Serialization.DataMember]
	public string MetaDataModifiedStrings { get; set; }
}

/// <summary>
/// Pairs a ValidationDocument with a list of MetadataApps and one key name and value.
/// </summary>
[System.Runtime.Serialization.DataContract]
public class ValidationDocumentMetadata
{
	[System.Runtime.Serialization.DataMember]
	public ValidationDocument Document { get; set; }

	[System.Runtime.Serialization.DataMember]
	public List<DSLCommon.MetadataApps> apps { get; set; }

	[System.Runtime.Serialization.DataMember]
	public string keyField { get; set; }

	[System.Runtime.Serialization.DataMember]
	public string keyValue { get; set; }
}

}
