/*
 * Builds XML digital signatures for cancellation requests from a PFX certificate and its password.
 * GenerarSignature and GenerarSignatureRet fill a Cancelacion with the issuer RFC, a whole-second
 * timestamp and the folio UUIDs, serialize it, and sign that text with BLCryptographicService.
 * They then copy the resulting framework Signature into the serializable CFDI signature types on
 * the same object. getXMLCancelServicesSigned instead signs a caller-supplied XML string and
 * collects the digest, signature, issuer, serial and certificate as text.
 * SetSignatureCancelServicesNodeToXML puts those values into a configured template and appends it
 * under the document's first node. The class has no fields, so calls share no state.
 */
namespace CFDStamp
{
    using CFDStamp.Utilities;
    using DSLCommon;
    using DSLCommon.CFDI;
    using DSLCommon.PAC;
    using Stamping.BusinessLayer;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Cryptography.Xml;
    using System.Text;
    using System.Xml;
    using SaciEntities.Security;
    using CFDI = DSLCommon.CFDI;

    internal class GenerateSignatureCancelaCFDI
    {
        /// <summary>
        /// Returns the Cancelacion with Signature filled in. The signature covers the serialized
        /// object as it stood before Signature was set, so only RfcEmisor, Fecha and Folios are
        /// signed. A null RFC fails at ToUpper, and a wrong password fails when the certificate is
        /// opened.
        /// </summary>
        internal Cancelacion GenerarSignature(string RFC, DateTime Fecha, List<DSLCommon.PAC.CancelacionFolios> listaFolios, byte[] bytesPFX, string password)
        {
            // Formatting with "s" and parsing back truncates Fecha to whole seconds and gives an
            // Unspecified Kind. For example, 10:15:30.789 becomes 10:15:30, so the value that is
            // serialized and signed has no fractional seconds.
            Cancelacion stamp = new Cancelacion
            {
                RfcEmisor = RFC.ToUpper(),
                Fecha = DateTime.Parse(string.Format("{0:s}", Fecha), CultureInfo.InvariantCulture)
            };

            // Only UUID is copied from each PAC folio into the CFDI folio type. An empty list
            // gives an empty Folios array, and a null list throws ArgumentNullException from
            // Select.
            var cancelFolios = listaFolios.Select(w => new DSLCommon.CFDI.CancelacionFolios() { UUID = w.UUID }).ToList();
            stamp.Folios = cancelFolios.ToArray();

            String stampXML = String.Empty;
            // This serialization runs before Signature exists on the object, so the signed text
            // contains no Signature element. The enveloped-signature transform declared below
            // describes that same exclusion.
            stampXML = Serializer.SerializeObject(stamp);

            // The cleaned string, not the raw serializer output, is what gets signed.
            stampXML = Util.removeInvalidCharacters(stampXML);
            // MachineKeySet loads the private key into the machine key store rather than the
            // current user's profile. A wrong password or a malformed PFX throws
            // CryptographicException here.
            var cert = new X509Certificate2(bytesPFX, password, X509KeyStorageFlags.MachineKeySet);

            // Match the Signature with the CFDI
            Signature firma = new BLCryptographicService().ApplySignature(cert, stampXML);

            // Pass the Signture to the CFDI
            // SignatureInformation
            stamp.Signature = new CFDI.SignatureType();
            // firma is a System.Security.Cryptography.Xml type while stamp.Signature is a
            // CFDI.SignatureType, so each value is copied field by field.
            stamp.Signature.SignedInfo = new CFDI.SignedInfoType();
            stamp.Signature.SignedInfo.CanonicalizationMethod = new CFDI.CanonicalizationMethodType();
            stamp.Signature.SignedInfo.CanonicalizationMethod.Algorithm = firma.SignedInfo.CanonicalizationMethodObject.Algorithm;

            // SigantureMethod
            stamp.Signature.SignedInfo.SignatureMethod = new CFDI.SignatureMethodType();
            stamp.Signature.SignedInfo.SignatureMethod.Algorithm = firma.SignedInfo.SignatureMethod;

            // References
            stamp.Signature.SignedInfo.Reference = new CFDI.ReferenceType();
            // Only the first reference is read. SignedInfo.References is an ArrayList, so its item
            // is cast to Reference, and an empty list would throw ArgumentOutOfRangeException.
            Reference reference = (Reference)firma.SignedInfo.References[0];
            stamp.Signature.SignedInfo.Reference.URI = reference.Uri;
            List<CFDI.TransformType> listaTransform = new List<CFDI.TransformType>();
            // The transform list is fixed to a single enveloped-signature entry rather than read
            // from reference.TransformChain.
            listaTransform.Add(new CFDI.TransformType() { Algorithm = "http://www.w3.org/2000/09/xmldsig#enveloped-signature" });
            stamp.Signature.SignedInfo.Reference.Transforms = listaTransform.ToArray();

            stamp.Signature.SignedInfo.Reference.DigestMethod = new CFDI.DigestMethodType();
            stamp.Signature.SignedInfo.Reference.DigestMethod.Algorithm = reference.DigestMethod;
            stamp.Signature.SignedInfo.Reference.DigestValue = reference.DigestValue;

            stamp.Signature.SignatureValue = firma.SignatureValue;
            stamp.Signature.KeyInfo = new CFDI.KeyInfoType();
            stamp.Signature.KeyInfo.X509Data = new CFDI.X509DataType();

            // SignedInfo
            stamp.Signature.SignedInfo.Reference.DigestValue = reference.DigestValue;
            stamp.Signature.SignatureValue = firma.SignatureValue;

            //KEyInfo
            stamp.Signature.KeyInfo = new CFDI.KeyInfoType();
            stamp.Signature.KeyInfo.X509Data = new CFDI.X509DataType();
            stamp.Signature.KeyInfo.X509Data.X509IssuerSerial = new CFDI.X509IssuerSerialType();
            stamp.Signature.KeyInfo.X509Data.X509IssuerSerial.X509IssuerName = cert.Issuer;
            // Issuer is the distinguished-name string, GetSerialNumberString gives the serial as
            // hexadecimal text, and GetRawCertData gives the DER-encoded certificate bytes.
            stamp.Signature.KeyInfo.X509Data.X509IssuerSerial.X509SerialNumber = cert.GetSerialNumberString();
            stamp.Signature.KeyInfo.X509Data.X509Certificate = cert.GetRawCertData();

            return stamp;
        }

        /// <summary>
        /// Signs an XML string and embeds the results through the configured seal template.
        /// sealParams must contain "xmlToSeal" and "certPass", or the indexer throws
        /// KeyNotFoundException. The result is the cleaned input with the filled template appended.
        /// </summary>
        internal string getXMLCancelServicesSigned(Dictionary<string, string> sealParams, byte[] bytesPFX)
        {
            // All five keys start as empty strings. A value that cannot be found then still
            // replaces its placeholder with nothing, instead of leaving @@...@@ text or failing on
            // a missing key.
            Dictionary<string, string> sealXMLData = new Dictionary<string, string>
            {
                {"Digest", String.Empty},
                {"Signature", String.Empty},
                {"Issuer", String.Empty},
                {"Serial", String.Empty},
                {"Certificate", String.Empty}
            };

            XmlDocument sealDataXMLDoc = new XmlDocument();
            XmlNode nodoType;
            String serializedData = "";

            //Obtiene XML Original
            string xmlToSeal = sealParams["xmlToSeal"];
            // The cleaned string is what gets signed and also what
            // SetSignatureCancelServicesNodeToXML later loads, so the seal describes the text it
            // is inserted into.
            xmlToSeal = Util.removeInvalidCharacters(xmlToSeal);
            //Obtiene Certificado
            X509Certificate2 cert = new X509Certificate2(bytesPFX, sealParams["certPass"], X509KeyStorageFlags.MachineKeySet);

            //Procesa sello
            System.Security.Cryptography.Xml.Signature signature = new BLCryptographicService().ApplySignature(cert, xmlToSeal);
            // Only the certificate and SignatureValue are set on this object. It is serialized
            // only so that those two byte arrays can be read back as the text the serializer
            // writes.
            CFDI.SignatureType signatureType = new CFDI.SignatureType();
            signatureType.KeyInfo = new CFDI.KeyInfoType();
            signatureType.KeyInfo.X509Data = new CFDI.X509DataType();

            signatureType.KeyInfo.X509Data.X509Certificate = cert.GetRawCertData();

            signatureType.SignatureValue = signature.SignatureValue;


            //Serializa
            serializedData = Serializer.SerializeObject(signatureType);

            //Agarra nodos firma
            sealDataXMLDoc.LoadXml(serializedData);
            //Signature
            nodoType = sealDataXMLDoc.SelectSingleNode("./*[local-name()='SignatureType']/*[local-name()='SignatureValue']");
            if (nodoType != null)
            {
                sealXMLData["Signature"] = nodoType.InnerText;
            }

            //Certificado
            nodoType = sealDataXMLDoc.SelectSingleNode("./*[local-name()='SignatureType']/*[local-name()='KeyInfo']/*[local-name()='X509Data']/*[local-name()='X509Certificate']");
            if (nodoType != null)
            {
                sealXMLData["Certificate"] = nodoType.InnerText;
            }

            //DigestValue
            serializedData = Serializer.SerializeObject((Reference)signature.SignedInfo.References[0]);
            sealDataXMLDoc.LoadXml(serializedData);
            nodoType = sealDataXMLDoc.SelectSingleNode("//DigestValue");
            if (nodoType != null)
            {
                sealXMLData["Digest"] = nodoType.InnerText;
            }
            
            //IssuerName
            sealXMLData["Issuer"] = cert.Issuer;
            
            //SerialNumber
            sealXMLData["Serial"] = cert.GetSerialNumberString();

            return SetSignatureCancelServicesNodeToXML(xmlToSeal, sealXMLData);
        }

        /// <summary>
        /// Decodes with a UTF8Encoding that replaces invalid bytes with U+FFFD instead of throwing.
        /// A null array throws ArgumentNullException.
        /// </summary>
        internal string UTF8ByteArrayToString(byte[] characters)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            return (encoding.GetString(characters));
        }

        internal string SetSignatureCancelServicesNodeToXML(string XMLDoc, Dictionary<string, string> XMLAttributes)
        {

            // Null or empty XML, or an empty dictionary, returns the input untouched. A non-empty
            // dictionary must hold all five keys (Digest, Signature, Issuer, Serial, Certificate),
            // or the lookups below throw KeyNotFoundException.
            if (string.IsNullOrEmpty(XMLDoc)) { return (XMLDoc); }
            if (XMLAttributes.Count == 0) { return (XMLDoc); } //Regresa el XML Original sin modificaciones.

            String XMLDocSigned = "";
            String digestValue = "";
            string signatureValue = "";
            String issuer = "";
            String serial = "";
            String certificate = "";

            DocumentConfigItems config = new DocumentConfigItems();
            // The template comes from the sealTemplate item under xml in the CancelServicesSeal
            // section of StampDocument.config. It receives values only where it contains the
            // @@Digest@@, @@Signature@@, @@Issuer@@, @@Serial@@ and @@Certificate@@ placeholders.
            config.LoadConfigItems("StampDocument.config", "CancelServicesSeal");
            string newSealTemplate = config.GetConfigItemValue("xml", "sealTemplate");

            XmlDocument tempXMLDoc = new XmlDocument();
            // With no resolver, LoadXml does not fetch external DTDs or entities referenced by the
            // input.
            tempXMLDoc.XmlResolver = null;
            try
            {
                tempXMLDoc.LoadXml(XMLDoc);
                digestValue = XMLAttributes["Digest"];
                // Values are substituted as raw text before the template is parsed, so each must
                // already be valid XML in its position. Replace swaps every occurrence of a
                // placeholder.
                newSealTemplate = newSealTemplate.Replace("@@Digest@@", digestValue);

                signatureValue = XMLAttributes["Signature"];
                newSealTemplate = newSealTemplate.Replace("@@Signature@@", signatureValue);

                issuer = XMLAttributes["Issuer"];
                newSealTemplate = newSealTemplate.Replace("@@Issuer@@", issuer);

                serial = XMLAttributes["Serial"];
                newSealTemplate = newSealTemplate.Replace("@@Serial@@", serial);

                certificate = XMLAttributes["Certificate"];
                newSealTemplate = newSealTemplate.Replace("@@Certificate@@", certificate);


                XmlDocumentFragment xmlDocFrag = tempXMLDoc.CreateDocumentFragment();
                // Setting InnerXml parses the filled template in the context of tempXMLDoc, and
                // malformed markup throws XmlException. The fragment may hold several top-level
                // nodes.
                xmlDocFrag.InnerXml = newSealTemplate;
                // The seal becomes the last child of FirstChild, so FirstChild must be the root
                // element. An XML declaration or a leading comment would be FirstChild instead,
                // and neither can take children.
                tempXMLDoc.FirstChild.AppendChild(xmlDocFrag);

                XMLDocSigned = tempXMLDoc.OuterXml;
                xmlDocFrag = null;
                return (XMLDocSigned);
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                tempXMLDoc = null;
            }
        }

        /// <summary>
        /// Works like GenerarSignature, but serializes with NameSpace added and strips the default
        /// declaration for oldNameSpace before signing. The digest therefore covers the string
        /// without that declaration.
        /// </summary>
        internal Cancelacion GenerarSignatureRet(string RFC, DateTime Fecha, List<DSLCommon.PAC.CancelacionFolios> listaFolios, byte[] bytesPFX, string password, string NameSpace, string oldNameSpace)
        {
            Cancelacion stamp = new Cancelacion
            {
                RfcEmisor = RFC.ToUpper(),
                Fecha = DateTime.Parse(string.Format("{0:s}", Fecha), CultureInfo.InvariantCulture)
            };

            var cancelFolios = listaFolios.Select(w => new DSLCommon.CFDI.CancelacionFolios() { UUID = w.UUID }).ToList();
            stamp.Folios = cancelFolios.ToArray();

            String stampXML = String.Empty;
            stampXML = Serializer.SerializeObjectAddingNamespace(stamp, NameSpace, "");

            stampXML = Util.removeInvalidCharacters(stampXML);

            // The match is on the literal attribute text, and Replace removes every occurrence.
            // With oldNameSpace "urn:a", each xmlns="urn:a" is removed; a null or empty
            // oldNameSpace builds xmlns="" and removes empty default declarations instead.
            var xmlns = String.Format("xmlns=\"{0}\"", oldNameSpace);
            if (!String.IsNullOrWhiteSpace(stampXML) && stampXML.Contains(xmlns))
                stampXML = stampXML.Replace(xmlns, "");


            var cert = new X509Certificate2(bytesPFX, password, X509KeyStorageFlags.MachineKeySet);
            // Signing the edited string makes the signature match that exact text, not the
            // serializer's raw output.
            var firma = new BLCryptographicService().ApplySignature(cert, stampXML);

            stamp.Signature = new CFDI.SignatureType();
            stamp.Signature.SignedInfo = new CFDI.SignedInfoType();
            stamp.Signature.SignedInfo.CanonicalizationMethod = new CFDI.CanonicalizationMethodType();
            stamp.Signature.SignedInfo.CanonicalizationMethod.Algorithm = firma.SignedInfo.CanonicalizationMethodObject.Algorithm;

            stamp.Signature.SignedInfo.SignatureMethod = new CFDI.SignatureMethodType();
            stamp.Signature.SignedInfo.SignatureMethod.Algorithm = firma.SignedInfo.SignatureMethod;

            stamp.Signature.SignedInfo.Reference = new CFDI.ReferenceType();

            var reference = (Reference)firma.SignedInfo.References[0];
            stamp.Signature.SignedInfo.Reference.URI = reference.Uri;
            var listaTransform = new List<CFDI.TransformType>();
            listaTransform.Add(new CFDI.TransformType() { Algorithm = "http://www.w3.org/2000/09/xmldsig#enveloped-signature" });
            stamp.Signature.SignedInfo.Reference.Transforms = listaTransform.ToArray();

            stamp.Signature.SignedInfo.Reference.DigestMethod = new CFDI.DigestMethodType();
            stamp.Signature.SignedInfo.Reference.DigestMethod.Algorithm = reference.DigestMethod;
            stamp.Signature.SignedInfo.Reference.DigestValue = reference.DigestValue;

            stamp.Signature.SignatureValue = firma.SignatureValue;
            stamp.Signature.KeyInfo = new CFDI.KeyInfoType();
            stamp.Signature.KeyInfo.X509Data = new CFDI.X509DataType();

            stamp.Signature.SignedInfo.Reference.DigestValue = reference.DigestValue;
            stamp.Signature.SignatureValue = firma.SignatureValue;

            stamp.Signature.KeyInfo = new CFDI.KeyInfoType();
            stamp.Signature.KeyInfo.X509Data = new CFDI.X509DataType();
            stamp.Signature.KeyInfo.X509Data.X509IssuerSerial = new CFDI.X509IssuerSerialType();
            stamp.Signature.KeyInfo.X509Data.X509IssuerSerial.X509IssuerName = cert.Issuer;
            stamp.Signature.KeyInfo.X509Data.X509IssuerSerial.X509SerialNumber = cert.GetSerialNumberString();
            stamp.Signature.KeyInfo.X509Data.X509Certificate = cert.GetRawCertData();

            return stamp;
        }

    }
}
