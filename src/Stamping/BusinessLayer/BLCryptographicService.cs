/*
 * Signs and verifies RSA seals for CFD entities and comprobantes, and converts between certificate
 * formats. Encrypt and EncryptPFX open a PKCS#12 certificate with its password and sign the UTF-8
 * bytes of OriginalString with MD5 or SHA-1. They then return the Base64 seal, the certificate
 * number, the version and the Base64 certificate; OriginalString, and PFX for EncryptPFX, must be
 * set first. ApplySignature instead builds an enveloped XML-DSig signature. The validaSello
 * methods and ValidateSignaturePKI check a Base64 seal against an original string, and
 * MakeSignaturePKI signs through CryptoSysPKI from a key file. The private OpenSSL helpers run an
 * OpenSSL executable to turn DER certificate and key files into a PFX.
 */
using System;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.IO;
using System.Diagnostics;
using DSLCommon;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Stamping.BusinessLayer
{
	public class BLCryptographicService: BLBaseClass
	{
		/// <summary>
		/// These are the OpenSSL helpers' working folders: DER inputs come from strPathCer and
		/// strPathKey, PEM intermediates go to the _pem folders and the PFX goes to strPFX. File
		/// names are appended right after these values, so each must end with a backslash.
		/// </summary>
		public string strPathKeyPem = "C:\\Private Data\\key_pem\\";
		public string strPathCerPem = "C:\\Private Data\\cer_pem\\";
		public string strPathKey = "C:\\Private Data\\key\\";
		public string strPathCer = "C:\\Private Data\\cer\\";
		public string strPFX = "C:\\Private Data\\pfx\\";

		#region Attributes for backward compatibility

		/// <summary>
		/// It is set through OriginalString, and every Encrypt and EncryptPFX overload UTF-8
		/// encodes it. If it is null, those calls fail with their generic message.
		/// </summary>
		private string strOriginal;
		private string strPathOpenssl;
		private string strNameFileCer;
		private string strNameFileKey;
		private string strPassword;
		/// <summary>
		/// It names the files of the OpenSSL(string) overload and DeletePem as rfc.cer.pem,
		/// rfc.key.pem and rfc.pfx, and only the five-argument constructor assigns it.
		/// </summary>
		private string rfc;
		/// <summary>
		/// Both EncryptPFX overloads read these raw PKCS#12 bytes, while Encrypt takes its PFX from
		/// cfd.TaxPayers instead.
		/// </summary>
		private byte[] pfx;

		#endregion

		#region Constructor
		public BLCryptographicService()
		{
		}
		/// <summary>
		/// This leaves PathOpenssl and rfc unset, so PathOpenssl must be assigned through its
		/// property before either OpenSSL helper runs.
		/// </summary>
		public BLCryptographicService(string _nameCer, string _nameKey, string _password)
		{
			
			strNameFileCer = _nameCer;
			strNameFileKey = _nameKey;
			strPassword = _password;
		}
		/// <summary>
		/// It is the only constructor that sets rfc, which OpenSSL(string) and DeletePem use to
		/// build their file names.
		/// </summary>
		public BLCryptographicService(string _nameCer, string _nameKey, string _password, string _pathOpenSSL, string rfc)
		{
			strNameFileCer = _nameCer;
			strNameFileKey = _nameKey;
			strPassword = _password;
			strPathOpenssl = _pathOpenSSL;
			this.rfc = rfc;
		}
		#endregion

		#region Properties
		public string NameFileCer
		{
			get { return strNameFileCer; }
			set { strNameFileCer = value; }
		}
		public string NameFileKey
		{
			get { return strNameFileKey; }
			set { strNameFileKey = value; }
		}
		public string OriginalString
		{
			get { return strOriginal; }
			set { strOriginal = value; }
		}
		public string PathOpenssl
		{
			get { return strPathOpenssl; }
			set { strPathOpenssl = value; }
		}
		public string Password
		{
			get { return strPassword; }
			set { strPassword = value; }
		}
		public string NameFilePfx
		{
			get
			{
				// It replaces the last four characters with .pfx, so "abc.cer" gives "abc.pfx". A
				// name shorter than four characters makes Substring throw
				// ArgumentOutOfRangeException.
				int n = strNameFileCer.Length;
				return strNameFileCer.Substring(0, n - 4) + ".pfx";
			}
		}
		public byte[] PFX
		{
			get { return pfx; }
			set { pfx = value; }
		}
		#endregion

		#region Methods
		#region First method to timbre a CFD

		/// <summary>
		/// Timbre a CFD with digital certificate
		/// </summary>
		/// <param name="cfd">ref CFD</param>
		/// <param name="Algorithm">Algoritm BLCryptographicService.TypeCryptoServiceProvider</param>
		/// <returns>boolean</returns>
		public bool Encrypt(ref Stamping.Common.Entities.CFD cfd,BLCryptographicService.TypeCryptoServiceProvider Algorithm)
		{
			// op becomes true only after every field is filled, and any failure throws instead, so
			// callers only ever see true.
			bool op = false;
			try
			{
				X509Certificate2 certX509;
				RSACryptoServiceProvider rsa;
				SHA1CryptoServiceProvider sha; 
				MD5CryptoServiceProvider md5;
				byte[] signData = null;
				
				//Specification
				NumberFormatInfo provider = new CultureInfo("en-US", false).NumberFormat;
				// Format N with one decimal digit in en-US turns certificate version 3 into "3.0",
				// whatever the machine culture is.
				provider.NumberDecimalDigits = 1;

				// A wrong password throws here, and the catch below turns it into a fixed
				// reinstall message that drops the original exception.
				certX509 = new X509Certificate2(cfd.TaxPayers.PFX, cfd.TaxPayers.Password);
				// Errors already collected through AddError on this instance stop signing before
				// the key is used.
				if (HasError) throw new Exception(ErrorMessage);

				// The cast needs the private key exposed as RSACryptoServiceProvider; any other
				// key type throws InvalidCastException, which ends in the same generic message.
				rsa = (RSACryptoServiceProvider)certX509.PrivateKey;
				byte[] plainText = System.Text.Encoding.UTF8.GetBytes(strOriginal);

				//Seleccionamos Algoritmo de encriptación
				switch (Algorithm)
				{
					//md5
					case BLCryptographicService.TypeCryptoServiceProvider.MD5:
						md5 = new MD5CryptoServiceProvider();
						signData = rsa.SignData(plainText, md5);
						break;
					//sha1
					case BLCryptographicService.TypeCryptoServiceProvider.SHA1:
						sha = new SHA1CryptoServiceProvider();
						signData = rsa.SignData(plainText, sha);
						break;
				}
				// signData stays null when Algorithm is neither MD5 nor SHA1.
				// Convert.ToBase64String then throws ArgumentNullException, which the same catch
				// reports.
				cfd.DigitalSeal = Convert.ToBase64String(signData);
				// The hex serial number is read two digits at a time as character codes, so serial
				// "4142" becomes "AB".
				cfd.NoCertificate = hexString2Ascii(certX509.SerialNumber);
				cfd.Version = certX509.Version.ToString("N", provider);
				// This holds the DER bytes of the public certificate only, without the private
				// key.
				cfd.Certificate = Convert.ToBase64String(certX509.GetRawCertData());

				op = true;
			}
			catch (Exception) { throw new Exception("No se pudo firmar el certificado instalado, por favor reinstale el certificado o contacte al soporte tecnico."); }
			return op;
		}

		/// <summary>
		/// Timbre a CFD with digital certificate
		/// </summary>
		/// <param name="cfd">ref CFD</param>
		/// <param name="Algorithm">Algoritm BLCryptographicService.TypeCryptoServiceProvider</param>
		/// <returns>boolean</returns>
		public bool EncryptPFX(ref Stamping.Common.Entities.CFD cfd, BLCryptographicService.TypeCryptoServiceProvider Algorithm, string strPassword)
		{
			bool op = false;
			// Every exception here, even one unrelated to the password, is replaced by the
			// invalid-password message, and the inner exception is not kept.
			try
			{
				X509Certificate2 certX509 = null;
				RSACryptoServiceProvider rsa = null;
				SHA1CryptoServiceProvider sha = null;
				MD5CryptoServiceProvider md5 = null;
				
				//Specification
				NumberFormatInfo provider = new CultureInfo("en-US", false).NumberFormat;
				provider.NumberDecimalDigits = 1;
				
				byte[] signData = null;
				// Only an empty string falls back to the Password property. A null argument is not
				// equal to string.Empty, so it goes to X509Certificate2 as is.
				if (string.Empty == strPassword)
				{
					// It reads the pfx field, not cfd.TaxPayers, so PFX must already be set on
					// this instance.
					certX509 = new X509Certificate2(pfx, this.Password);			
				}
				else
				{
					certX509 = new X509Certificate2(pfx, strPassword);
				}
				
				
				if (HasError) throw new Exception(ErrorMessage);

				rsa = (RSACryptoServiceProvider)certX509.PrivateKey;
				byte[] plainText = System.Text.Encoding.UTF8.GetBytes(strOriginal);

				//Seleccionamos Algoritmo de encriptación
				switch (Algorithm)
				{
					//md5
					case BLCryptographicService.TypeCryptoServiceProvider.MD5:
						md5 = new MD5CryptoServiceProvider();
						signData = rsa.SignData(plainText, md5);
						break;
					//sha1
					case BLCryptographicService.TypeCryptoServiceProvider.SHA1:
						sha = new SHA1CryptoServiceProvider();
						signData = rsa.SignData(plainText, sha);
						break;
				}
				cfd.DigitalSeal = Convert.ToBase64String(signData);
				cfd.NoCertificate = hexString2Ascii(certX509.SerialNumber);
				cfd.Version = certX509.Version.ToString("N", provider);
				cfd.Certificate = Convert.ToBase64String(certX509.GetRawCertData());
				
				op = true;
			}
			catch (Exception) { throw new Exception("La contraseña del certificado no es válida.."); }
			return op;
		}
		#endregion

		#region Second method to sign

		/// <summary>
		/// This Method returns a class with the data the give us the different external libraries, 
		/// if at least one fails, then we generate a exception error
		/// </summary>
		/// <param name="Algorithm"></param>
		/// <param name="strPassword"></param>
		/// <returns></returns>
		public CFDStamp.SealDataResult EncryptPFX(BLCryptographicService.TypeCryptoServiceProvider Algorithm, string strPassword)
		{
			// It follows the same steps as the ref overload, but fills a new SealDataResult and
			// keeps the cause as InnerException when it throws.
			CFDStamp.SealDataResult resultSealData = new CFDStamp.SealDataResult();
			try
			{
				X509Certificate2 certX509 = null;
				RSACryptoServiceProvider rsa = null;
				SHA1CryptoServiceProvider sha = null;
				MD5CryptoServiceProvider md5 = null;
				
				//Specification
				NumberFormatInfo provider = new CultureInfo("en-US", false).NumberFormat;
				provider.NumberDecimalDigits = 1;
				
				byte[] signData = null;
				// The password falls back the same way: only an empty string selects the Password
				// property.
				if (string.Empty == strPassword)
				{
					certX509 = new X509Certificate2(pfx, this.Password);			
				}
				else
				{
					certX509 = new X509Certificate2(pfx, strPassword);
				}
				
				
				if (HasError) throw new Exception(ErrorMessage);

				rsa = (RSACryptoServiceProvider)certX509.PrivateKey;
				byte[] plainText = System.Text.Encoding.UTF8.GetBytes(strOriginal);

				//Seleccionamos Algoritmo de encriptación
				switch (Algorithm)
				{
					//md5
					case BLCryptographicService.TypeCryptoServiceProvider.MD5:
						md5 = new MD5CryptoServiceProvider();
						signData = rsa.SignData(plainText, md5);
						break;
					//sha1
					case BLCryptographicService.TypeCryptoServiceProvider.SHA1:
						sha = new SHA1CryptoServiceProvider();
						signData = rsa.SignData(plainText, sha);
						break;
				}
				resultSealData.DigitalSeal = Convert.ToBase64String(signData);
				resultSealData.CertificateNumber= hexString2Ascii(certX509.SerialNumber);
				resultSealData.Version = certX509.Version.ToString("N", provider);
				resultSealData.Certificate = Convert.ToBase64String(certX509.GetRawCertData());
			}
			catch (Exception e) { throw new Exception("La contraseña del certificado no es válida..", e); }
			return resultSealData;
		}

		/// <summary>
		/// The XML loads without preserving whitespace, so whitespace-only nodes are dropped before
		/// signing with the certificate's private key in SignXml. The signed document stays local
		/// and callers get only the Signature object. Any failure, malformed XML included, is
		/// reported as an invalid-password exception.
		/// </summary>
		public Signature ApplySignature(X509Certificate2 certX509, string xml)
		{
			try
			{
				RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)certX509.PrivateKey;
				XmlDocument doc = new XmlDocument();
				doc.PreserveWhitespace = false;
				doc.LoadXml(xml);
				return SignXml(doc, rsa);
			}
			catch (Exception) { throw new Exception("La contraseña del certificado no es válida."); }
		}

		/// <summary>
		/// Each ArgumentException carries the parameter name as its message.
		/// </summary>
		private Signature SignXml(XmlDocument xmlDoc, RSA Key)
		{
			if (xmlDoc == null)
				throw new ArgumentException("xmlDoc");
			if (Key == null)
				throw new ArgumentException("Key");

			// Create a SignedXml object.
			SignedXml signedXml = new SignedXml(xmlDoc);

			// Add the key to the SignedXml document. 
			signedXml.SigningKey = Key;

			// Create a reference to be signed.
			Reference reference = new Reference();
			// An empty URI refers to the whole document that will contain the signature.
			reference.Uri = "";

			// Add an enveloped transformation to the reference.
			XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();
			// The enveloped transform leaves the Signature element out of the digest, so appending
			// it to this same document later does not break verification.
			reference.AddTransform(env);

			// Add the reference to the SignedXml object.
			signedXml.AddReference(reference);

			// Compute the signature.
			signedXml.ComputeSignature();

			// Get the XML representation of the signature and save
			// it to an XmlElement object.
			XmlElement xmlDigitalSignature = signedXml.GetXml();
			// GetXml returns an element that belongs to another document, so it is imported before
			// being appended to the root. That append changes the XmlDocument the caller passed
			// in.
			Signature signature = signedXml.Signature;

			// Append the element to the XML document.
			xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(xmlDigitalSignature, true));
			return signature;
		}

		/// <summary>
		/// Each byte becomes two lowercase hex digits, so {0x0A, 0xFF} gives "0aff". A null array
		/// throws at its Length.
		/// </summary>
		public string ByteArrayToString(byte[] arrInput)
		{
			int i;
			StringBuilder sOutput = new StringBuilder(arrInput.Length);
			for (i = 0; i < arrInput.Length; i++)
			{
				sOutput.AppendFormat("{0:x2}", arrInput[i]);
			}
			return sOutput.ToString();
		}
		#endregion
		#region private methods

		/// <summary>
		/// Execute the open ssl
		/// </summary>
		private void OpenSSL()
		{
			/////CER.PEM/////
			Process proc = new Process();
			// UseShellExecute must be false for StartInfo.EnvironmentVariables to apply. The
			// password travels in OPENSSL_PASS, and every command reads it through
			// env:OPENSSL_PASS rather than from its argument list.
			proc.StartInfo.UseShellExecute = false;
			proc.StartInfo.EnvironmentVariables["OPENSSL_PASS"] = strPassword ?? string.Empty;
			proc.EnableRaisingEvents = false;
			proc.StartInfo.FileName = strPathOpenssl;
			// The folder fills the {0} or {1} placeholder and the file name is appended right
			// after it inside the quotes. The output is therefore strPathCerPem plus the
			// certificate name plus ".pem".
			proc.StartInfo.Arguments = string.Format("x509 -inform der -in \"{0}" + strNameFileCer + "\" -out \"{1}" + strNameFileCer + ".pem\" -passin env:OPENSSL_PASS", strPathCer, strPathCerPem);

			proc.Start();
			// Each step waits for OpenSSL to exit because the pkcs12 export reads the two PEM
			// files that the first two steps write.
			proc.WaitForExit();
			// Close frees the finished process before the same object starts again with new
			// FileName and Arguments.
			proc.Close();

			/////KEY.PEM/////
			proc.EnableRaisingEvents = false;
			proc.StartInfo.FileName = strPathOpenssl;
			proc.StartInfo.Arguments = string.Format("pkcs8 -inform DER -in \"{0}" + strNameFileKey + "\" -out \"{1}" + strNameFileKey + ".pem\" -passin env:OPENSSL_PASS", strPathKey, strPathKeyPem);

			proc.Start();
			proc.WaitForExit();
			proc.Close();


			/////Create PFX/////
			proc.EnableRaisingEvents = false;
			proc.StartInfo.FileName = strPathOpenssl;
			// The two PEM files are combined into a PKCS#12 file named by NameFilePfx in the
			// strPFX folder, with the same password for input and export.
			proc.StartInfo.Arguments = string.Format("pkcs12 -export -in \"{0}" + strNameFileCer + ".pem\" -inkey \"{1}" + strNameFileKey + ".pem\" -passin env:OPENSSL_PASS -out \"{2}" + NameFilePfx + "\" -passout env:OPENSSL_PASS", strPathCerPem, strPathKeyPem, strPFX);

			proc.Start();
			proc.WaitForExit();
			proc.Close();

			// Only the PEM intermediates are removed; the DER inputs and the new PFX stay.
			File.Delete(strPathCerPem + strNameFileCer + ".pem");
			File.Delete(strPathKeyPem + strNameFileKey + ".pem");
		}
		/// <summary>
		/// It runs the same three OpenSSL steps, but reads the DER files from PathFiles and names
		/// the PEM and PFX outputs after rfc. A null rfc gives names such as ".cer.pem".
		/// </summary>
		private void OpenSSL(string PathFiles)
		{
			/////CER.PEM/////
			Process proc = new Process();
			proc.StartInfo.UseShellExecute = false;
			proc.StartInfo.EnvironmentVariables["OPENSSL_PASS"] = Password ?? string.Empty;
			proc.EnableRaisingEvents = false;
			proc.StartInfo.FileName = strPathOpenssl;
			proc.StartInfo.Arguments = string.Format("x509 -inform der -in \"{0}" + strNameFileCer + "\" -out \"{1}" + rfc + ".cer.pem\" -passin env:OPENSSL_PASS", PathFiles, strPathCerPem);

			proc.Start();
			proc.WaitForExit();
			proc.Close();

			/////KEY.PEM/////
			proc.EnableRaisingEvents = false;
			proc.StartInfo.FileName = strPathOpenssl;
			proc.StartInfo.Arguments = string.Format("pkcs8 -inform DER -in \"{0}" + strNameFileKey + "\" -out \"{1}" + rfc + ".key.pem\" -passin env:OPENSSL_PASS", PathFiles, strPathKeyPem);

			proc.Start();
			proc.WaitForExit();
			proc.Close();


			/////Create PFX/////
			proc.EnableRaisingEvents = false;
			proc.StartInfo.FileName = strPathOpenssl;
			proc.StartInfo.Arguments = string.Format("pkcs12 -export -in \"{0}" + rfc + ".cer.pem\" -inkey \"{1}" + rfc + ".key.pem\" -passin env:OPENSSL_PASS -out \"{2}" + rfc + ".pfx\" -passout env:OPENSSL_PASS", strPathCerPem, strPathKeyPem, strPFX);

			proc.Start();
			proc.WaitForExit();
			proc.Close();

			// It removes exactly the two rfc-named PEM files written above.
			DeletePem();
		}
		/// <summary>
		/// Delete CER and KEY Pem from folder
		/// </summary>
		private void DeletePem()
		{
			// The existence checks let this run even when a step produced no file.
			if (File.Exists(strPathCerPem + rfc + ".cer.pem"))
			{
				File.Delete(strPathCerPem + rfc + ".cer.pem");
			}
			if (File.Exists(strPathKeyPem + rfc + ".key.pem"))
			{
				File.Delete(strPathKeyPem + rfc + ".key.pem");
			}
		}

		/// <summary>
		/// Convert a string of hex digits (ex: E4 CA B2) to a Unicode string. 
		/// </summary>
		/// <param name="hexString"></param>
		/// <returns></returns>
		public string hexString2Ascii(string hexString)
		{
			StringBuilder sb = new StringBuilder();
			// Each pair of hex digits becomes the character with that code, so "4142" gives "AB".
			// An odd trailing digit is ignored, and a non-hex pair throws FormatException.
			for (int i = 0; i <= hexString.Length - 2; i += 2)
			{
				sb.Append(Convert.ToString(Convert.ToChar(int.Parse(hexString.Substring(i, 2), System.Globalization.NumberStyles.HexNumber))));
			}
			return sb.ToString();
		}

		/// <summary>
		/// This method calculates the Hash Value of the given string
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public byte[] GetHashValue(string value)
		{
			// GetBytes here yields UTF-16 little-endian bytes with no byte order mark, so the
			// 20-byte SHA-1 result differs from a hash of the UTF-8 bytes the signing methods use.
			UnicodeEncoding encoding = new UnicodeEncoding();

			byte[] buffer = encoding.GetBytes(value);

			SHA1Managed sha1 = new SHA1Managed();
			byte[] hashBytes = sha1.ComputeHash(buffer);

			return hashBytes;
		}
		#endregion

		#region GwQ
		/// <summary>
		/// Valida Sello del CFD
		/// </summary>
		/// <param name="comprobante"></param>
		/// <param name="xmlComprobante"></param>
		/// <param name="strPathCadOriginal"></param>
		/// <returns></returns>		
		public bool validaSelloCFDI(LocalDomain.Comprobante comprobante, string xmlComprobante, string strPathCadOriginal)
		{
			// The Base64 seal is checked with the public key of the comprobante's own Base64
			// certificate. The data is the UTF-8 original string built from xmlComprobante and
			// strPathCadOriginal, always hashed with SHA-1. Unlike validaSello it does not pad the
			// seal and catches nothing, so bad Base64 or a non-RSA key throws to the caller.
			byte[] arraySello = null;
			arraySello = System.Convert.FromBase64String(comprobante.sello);
			X509Certificate2 X509 = new X509Certificate2(System.Convert.FromBase64String(comprobante.certificado));
			string cadena = string.Empty;

			cadena = DSLCommon.Util.generaCadenaOriginal(strPathCadOriginal, xmlComprobante);
			byte[] datosACodificar = System.Text.Encoding.UTF8.GetBytes(cadena);

			return ((RSACryptoServiceProvider)X509.PublicKey.Key).VerifyData(datosACodificar, CryptoConfig.MapNameToOID("SHA1"), arraySello);
		}

		/// <summary>
		/// Any exception, such as invalid Base64 or a non-RSA key, returns false, the same as a
		/// seal that does not match.
		/// </summary>
		public static bool validaSello(string selloBs64, string cadenaOriginal, X509Certificate2 X509, string MapNameToOID)
		{
			bool response = false;

			try
			{
				byte[] arraySello = null;
				arraySello = System.Convert.FromBase64String(selloBs64);
				byte[] datosACodificar = System.Text.Encoding.UTF8.GetBytes(cadenaOriginal);

				// -- agrega relleno de 0 para que la firma sea de mismo tamano que la llave publica
				List<byte> l = new List<byte>(arraySello);

				// KeySize is in bits, so a 2048-bit key needs 256 bytes, and a 255-byte seal gets
				// one zero byte inserted at the front before verification.
				while(l.Count < (X509.PublicKey.Key.KeySize/8))
					l.Insert(0, 0);

				arraySello = l.ToArray();
				// -- fin de relleno

				response = ((RSACryptoServiceProvider) X509.PublicKey.Key).VerifyData(datosACodificar, CryptoConfig.MapNameToOID(MapNameToOID), arraySello);

			}
			catch
			{

			}

			return response;

		}

		/// <summary>
		/// Valida Sello de Manifiesto
		/// </summary>
		/// <returns></returns>
		public bool validaSelloManifiesto()
		{
			// A fixed Base64 signature is checked, with SHA-1, over the fixed text below using the
			// public key of a certificate loaded from a fixed file path. A missing file or invalid
			// Base64 throws instead of returning false.
			byte[] arraySello = null;
			arraySello = System.Convert.FromBase64String("ZfCT9K3f4TanPNrfrW5tOoM6uA6XKCK9dRAuzwJ36zDdfLocFbTna6lcmRVHHBtAreZ5qcl0b39pazyVnUllNmkyoZFKZ57EVXFty0lxJNcGBjrHaoB1Hzcg9MX+Lp5wJ8tOA/wOqHWO7I5wlNA6t7SvHsooFtKevSrscQz1rJU=");
			X509Certificate2 X509 = new X509Certificate2("C:\\Users\\Usuario\\Desktop\\xaxx010101000.cer");
			string cadena = string.Empty;

			cadena = " Por medio del presente, JUAN PEREZ LOPEZ, con RFC XAXX010101000, manifiesto mi conformidad y autorizaci&oacute;n para que la empresa TALNERA, S. de R.L. de C.V., Proveedor Autorizado de Certificaci&oacute;n de CFDI con n&uacute;mero de autorizaci&oacute;n 54554, proceda a entregar al Servicio de Administraci&oacute;n Tributaria, copia de los comprobantes fiscales que me haya certificado, de acuerdo a lo establecido en la regla I.2.23.3.3, publicada el 14 de septiembre del 2010 en la primera resoluci&oacute;n de modificaciones a la resoluci&oacute;n miscel&aacute;nea fiscal.    Al mismo tiempo acepto que TALNERA, S. de R.L. de C.V. sea quien me proporcione sin costo a mi raz&oacute;n social, el *Servicio de Certificaci&oacute;n para todos los Comprobantes Fiscales Digitales por Internet  (CFDI) que emita mi empresa, siempre y cuando esta tenga registrado alguno de los siguientes sistemas en la &uacute;ltima versi&oacute;n mayor publicada: ADMINPAQ, CONTPAQi&reg; FACTURA ELECTR&Oacute;NICA, CONTPAQi&reg; PUNTO DE VENTA.   *Servicio de Certificaci&oacute;n: se refiere a validaci&oacute;n y timbrado de Comprobantes Fiscales Digitales por Internet  (CFDI)";
			// The text is encoded as ASCII with its HTML entities kept as literal characters, so
			// the signature must cover exactly these bytes.
			byte[] datosACodificar = System.Text.Encoding.ASCII.GetBytes(cadena);

			return ((RSACryptoServiceProvider)X509.PublicKey.Key).VerifyData(datosACodificar, CryptoConfig.MapNameToOID("SHA1"), arraySello);
		}
		#endregion

		/// <summary>
		/// It hands the CER and KEY bytes and the password straight to MakeCert.generatePFX.
		/// </summary>
		public byte[] getPFX(byte[] CER, byte[] KEY, string password)
		{
			return global::BusinessLayer.MakeCert.generatePFX(CER, KEY, password);
		}
		#endregion
		#region CPS
		/// <summary>
		/// MakeSignaturePKI
		/// </summary>
		/// <param name="originalString"></param>
		/// <param name="keyFile"></param>
		/// <param name="keyPassword"></param>
		/// <returns></returns>
		public static string MakeSignaturePKI(string originalString, string keyFile, string keyPassword)
		{
			// This overload always uses SHA-1 as the digest.
			return MakeSignaturePKI(originalString, keyFile, keyPassword, "sha1");
		}
		/// <summary>
		/// MakeSignaturePKI
		/// </summary>
		/// <param name="originalString"></param>
		/// <param name="keyFile"></param>
		/// <param name="keyPassword"></param>
		/// <returns></returns>
		public static string MakeSignaturePKI(string originalString, string keyFile, string keyPassword, string digestAlgorithm)
		{
			// Signing skips the .NET crypto classes. The key is read from an encrypted key file
			// with keyPassword, the UTF-8 message is encoded to the key's byte length with the
			// chosen digest, and the raw private-key operation runs on that block. The result is
			// returned in Base64.
			string sign_b64;

			// primero pasarlo de un arreglo de bytes a base64

			byte[] bytes = Encoding.UTF8.GetBytes(originalString);

			// preparar la info para firmar
			var keyData = CryptoSysPKI.Rsa.ReadEncPrivateKey(keyFile, keyPassword);
			int keyLength = CryptoSysPKI.Rsa.KeyBytes(keyData.ToString()); 


			CryptoSysPKI.HashAlgorithm hash = CryptoSysPKI.HashAlgorithm.Sha1;

			// Names match in any case, and "sha2" and "sha256" both select SHA-256. Any other name
			// keeps the SHA-1 default instead of failing, and a null name throws
			// NullReferenceException.
			if(digestAlgorithm.ToLower() == "md5")
				hash = CryptoSysPKI.HashAlgorithm.Md5;
			else if(digestAlgorithm.ToLower() == "sha1")
				hash = CryptoSysPKI.HashAlgorithm.Sha1;
			else if(digestAlgorithm.ToLower() == "sha2" || digestAlgorithm.ToLower() == "sha256")
				hash = CryptoSysPKI.HashAlgorithm.Sha256;

			byte[] pkcsSign = CryptoSysPKI.Rsa.EncodeMsgForSignature(keyLength, bytes, hash);

			// firmarlo
			sign_b64 = Convert.ToBase64String(CryptoSysPKI.Rsa.RawPrivate(pkcsSign, keyData.ToString()));

			return sign_b64;
		}

		/// <summary>
		/// It rebuilds the expected encoded block from originalString and compares it with the
		/// block that the raw public-key operation recovers from the signature. The digest name
		/// must therefore match the one used by MakeSignaturePKI, with the same fallback to SHA-1.
		/// </summary>
		public static bool ValidateSignaturePKI(string signature_b64, string originalString, string certificate_b64, string digestAlgorithm = "sha1")
		{
			// codificar la cadena a comparar, en el mismo modo en el q deberia venir la senha
			byte[] bytes = Encoding.UTF8.GetBytes(originalString);

			// obtener la llave publica apra validacion
			var publicKey = CryptoSysPKI.Rsa.GetPublicKeyFromCert(certificate_b64);

			// conocer el tamano de la llave
			int keyLength = CryptoSysPKI.Rsa.KeyBytes(publicKey.ToString());

			// el tipo de hash
			CryptoSysPKI.HashAlgorithm hash = CryptoSysPKI.HashAlgorithm.Sha1;
			if(digestAlgorithm.ToLower() == "md5")
				hash = CryptoSysPKI.HashAlgorithm.Md5;
			else if(digestAlgorithm.ToLower() == "sha1")
				hash = CryptoSysPKI.HashAlgorithm.Sha1;
			else if(digestAlgorithm.ToLower() == "sha2" || digestAlgorithm.ToLower() == "sha256")
				hash = CryptoSysPKI.HashAlgorithm.Sha256;

			// convertir codigo normalizado
			byte[] pkcsMsg = CryptoSysPKI.Rsa.EncodeMsgForSignature(keyLength, bytes, hash);

			// frimarlo
			byte[] pkcsSign = Convert.FromBase64String(signature_b64);

			// A short signature is left-padded with zero bytes to the key length, so 127 bytes for
			// a 128-byte (1024-bit) key gain one leading zero.
			if(pkcsSign.Length < keyLength)
			{
				// -- agrega relleno de 0 para que la firma sea de mismo tamano que la llave publica
				List<byte> l = new List<byte>(pkcsSign);

				while(l.Count < keyLength)
					l.Insert(0, 0);

				pkcsSign = l.ToArray();
				// -- fin de relleno
			}

			// desencriptar con el certificado
			byte[] originalText = CryptoSysPKI.Rsa.RawPublic(pkcsSign, publicKey.ToString());

			return CompareByteArrays(pkcsMsg, originalText);
		}

		/// <summary>
		/// Two nulls count as equal and one null as unequal. Otherwise lengths must match, and the
		/// loop returns false at the first differing byte.
		/// </summary>
		public static bool CompareByteArrays(byte[] data1, byte[] data2)
		{
			if(data1 == null && data2 == null)
				return true;

			if(data1 == null || data2 == null)
				return false;

			if(data1.Length != data2.Length)
				return false;

			for(int i = 0; i < data1.Length; i++)
			{
				if(data1[i] != data2[i])
					return false;
			}

			return true;
		}


		#endregion

		/// <summary>
		/// Only these two digests can be chosen in the Encrypt and EncryptPFX switches; any other
		/// cast value leaves the seal null, which then throws.
		/// </summary>
		public enum TypeCryptoServiceProvider
		{
			MD5,
			SHA1
		}

    }

}
