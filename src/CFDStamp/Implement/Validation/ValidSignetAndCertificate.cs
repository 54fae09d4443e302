/*
 * Checks a parsed fiscal document's embedded certificate and digital seal, and adds one
 * ValidationItemResult per check to the caller's list, with codes 2.1 through 2.9 and 3.1.
 * ValidateSignetAndCertificate chooses the digest algorithm from the version and date, then parses
 * the base64 certificate. It passes the parsed X509 and a null CertificadoPublico by ref to
 * ValidateSignet, which may replace the X509 with one downloaded from SAT by serial number and
 * fill in the downloaded certificate. What comes back decides the later steps: a SAT web-service
 * check when nothing was downloaded, type and test-certificate checks when something was, and an
 * RFC check against whichever X509 is set at the end.
 */
using DSLCommon;
using DSLCommon.CFDI;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace CFDStamp.Implement.Validation
{
    /// <summary>
    /// Será el encargado de validar la información de los sellos digitales y los certificados.
    /// </summary>
    internal class ValidSignetAndCertificate
    {
        /// <summary>
        /// Realiza la validación de los sellos y certificados según el comprobante.
        /// </summary>
        /// <param name="resultadoTemp"></param>
        /// <param name="xmlStringCFDI"></param>
        /// <param name="comprobante"></param>
        public static void ValidateSignetAndCertificate(List<ValidationItemResult> resultadoTemp, string xmlStringCFDI, ComprobanteBasicInfo comprobante)
        {
            // X509 holds the embedded certificate and can be replaced by ValidateSignet through
            // ref; the RFC check at the end runs only when it is non-null.
            X509Certificate2 X509 = null;
            // certvalido stays true only if the embedded certificate decodes and parses and its
            // serial matches NoCertificado. It is passed to ValidateSignet, which searches SAT by
            // serial only when this is false.
            bool certvalido = true;
            // SHA1 is the fallback for every case not caught below, for example version 3.2,
            // version 2.x dated on or after 2010-01-01, or any other version string.
            string digestValue = "SHA1";

            /// indicar cual hash es el correcto dependiendo del comprobante.
            if (comprobante.Version.StartsWith("2"))
            {
                // Example: version "2.0" dated 2009-06-15 selects MD5, while version "2.2" dated
                // 2011-03-01 keeps SHA1.
                if (comprobante.FechaComprobante < DateTime.Parse("2010-01-01T00:00:00.0000000Z"))
                {
                    // Los comprobantes anteriores a 2010 usan MD5.
                    digestValue = "MD5";
                }
            }
            else if (comprobante.Version == "3.3")
            {
                // La versión 3.3 usa SHA256.
                digestValue = "SHA256";
            }

            // A null or empty certificate attribute skips parsing, so X509 stays null and
            // ValidateSignet gets no certificate to verify with.
            if (!String.IsNullOrEmpty(comprobante.Certificado))
            {
                // Any exception from base64 decoding, certificate construction or serial
                // extraction lands in the catch below. X509 is assigned before the serial is read,
                // so it stays set if only the serial read fails.
                try
                {
                    X509 = new X509Certificate2(Convert.FromBase64String(comprobante.Certificado));
                    // [-1.1]Obtener el número de serie desde el certificado para comparar que sea el mismo que el del xml
                    if (Util.getCertNumber(X509) != comprobante.NoCertificado)
                    {
                        // A serial mismatch is an error, but the certificate still counts as
                        // readable, so 2.2 OK is recorded after this as well.
                        resultadoTemp.Add(new ValidationItemResult()
                        {
                            codeValidation = "2.1",
                            descriptionValidation = String.Format(ValidationRecepConfig.getDescriptionKey("2.1")),
                            validationResult = TypeValidationResult.Error
                        });
                        // Clearing the flag here is what lets ValidateSignet fall back to
                        // searching SAT by the declared NoCertificado.
                        certvalido = false;
                    }
                    else
                    {
                        resultadoTemp.Add(new ValidationItemResult()
                        {
                            codeValidation = "2.1",
                            descriptionValidation = String.Format(ValidationRecepConfig.getDescriptionKey("2.1")),
                            validationResult = TypeValidationResult.OK
                        });
                    }
                    // el certificado se pudo leer correctamente.
                    resultadoTemp.Add(new ValidationItemResult()
                    {
                        codeValidation = "2.2",
                        descriptionValidation = String.Format(ValidationRecepConfig.getDescriptionKey("2.2")),
                        validationResult = TypeValidationResult.OK
                    });
                }
                catch
                {
                    // On this path 2.1 is absent when the failure happened before the serial
                    // comparison, for example with invalid base64.
                    certvalido = false;
                    resultadoTemp.Add(new ValidationItemResult()
                    {
                        codeValidation = "2.2",
                        descriptionValidation = String.Format(ValidationRecepConfig.getDescriptionKey("2.2")),
                        validationResult = TypeValidationResult.Error
                    });
                }
            }
            else
            {
                // Without a certificate attribute, only documents whose version starts with "3"
                // get explicit 2.2 and 2.1 errors; any other version records nothing here.
                certvalido = false;
                if (comprobante.Version.StartsWith("3"))
                {
                    resultadoTemp.Add(new ValidationItemResult()
                    {
                        codeValidation = "2.2",
                        descriptionValidation = String.Format(ValidationRecepConfig.getDescriptionKey("2.2")),
                        validationResult = TypeValidationResult.Error
                    });

                    resultadoTemp.Add(new ValidationItemResult()
                    {
                        codeValidation = "2.1",
                        descriptionValidation = String.Format(ValidationRecepConfig.getDescriptionKey("2.1")),
                        validationResult = TypeValidationResult.Error
                    });
                }
            }

            /// Realizar una variable que pueda ser asignada en el siguiente enviando por referencia el cerCFDDescargado.
            CertificadoPublico cerCFDDescargado = null;
            // [-1.1] Realizar la validación de la cadena original
            ValidateSignet(resultadoTemp, xmlStringCFDI, comprobante, ref X509, ref cerCFDDescargado, certvalido, digestValue);

            // [-2.0]Realizar la validación del certificado llamando un servicio SAT que regrese el certificado público.
            if (null == cerCFDDescargado && comprobante.Certificado != null)
            {
                // VALIDAR CERTIFICADO CONTRA WEB SERVICE DEL SAT
                try
                {
                    // resultado
                    SaciReferences.DigitalStorageServices.ValidatePublicCerResponse publicCertificateCFD = CFDStamp.Implement.Certificate.PublicCertificateSAT.validateCertificate(comprobante.Certificado);
                    // 2.3 OK is recorded as soon as the web-service call returns without throwing,
                    // even if the response carries no public certificate. This block runs only
                    // when ValidateSignet downloaded nothing and the certificate attribute is
                    // non-null, and an empty string counts as non-null.
                    resultadoTemp.Add(new ValidationItemResult()
                    {
                        codeValidation = "2.3",
                        descriptionValidation = String.Format(ValidationRecepConfig.getDescriptionKey("2.3")),
                        validationResult = TypeValidationResult.OK
                    });

                    if (null != publicCertificateCFD && null != publicCertificateCFD.CertificadoPublico)
                    {
                        // Parsing the response gives the 2.4 and 2.9 checks below something to
                        // inspect; without it they are skipped.
                        cerCFDDescargado = CFDStamp.Implement.Certificate.PublicCertificateSAT.ParserPublicCertificate(publicCertificateCFD.CertificadoPublico);
                    }
                }
                catch (Exception ex)
                {
                    // Only exceptions whose message begins with "160408" become a 2.3 error. Any
                    // other exception is rethrown and ends the whole validation, because Validate
                    // in ValidateReception does not catch it.
                    if (ex.Message.StartsWith("160408"))
                    {
                        resultadoTemp.Add(new ValidationItemResult()
                        {
                            codeValidation = "2.3",
                            descriptionValidation = String.Format(ValidationRecepConfig.getDescriptionKey("2.3")),
                            validationResult = TypeValidationResult.Error
                        });
                    }
                    else
                        throw ex;
                }
            }

            // [-2.1] Validar el tipo del certificado obtenido y que no sea un certificado de pruebas.
            if (null != cerCFDDescargado)
            {
                // 2.4 and 2.9 are recorded only when a SAT certificate was obtained, either by the
                // serial search in ValidateSignet or from the web service above. Any type other
                // than CSD or FIEL yields 2.4 Error.
                if (
                    cerCFDDescargado.CertificateSATType != CertificateSATType.CSD &&
                    cerCFDDescargado.CertificateSATType != CertificateSATType.FIEL
                    )
                {
                    resultadoTemp.Add(new ValidationItemResult()
                    {
                        codeValidation = "2.4",
                        descriptionValidation = String.Format(ValidationRecepConfig.getDescriptionKey("2.4")),
                        validationResult = TypeValidationResult.Error
                    });
                }
                else
                {
                    resultadoTemp.Add(new ValidationItemResult()
                    {
                        codeValidation = "2.4",
                        descriptionValidation = String.Format(ValidationRecepConfig.getDescriptionKey("2.4")),
                        validationResult = TypeValidationResult.OK
                    });
                }

                // A certificate flagged as a testing certificate yields 2.9 Error; otherwise 2.9
                // is OK.
                if (true == cerCFDDescargado.CertificateInf.IsTestingCertificate)
                {
                    resultadoTemp.Add(new ValidationItemResult()
                    {
                        codeValidation = "2.9",
                        descriptionValidation = String.Format(ValidationRecepConfig.getDescriptionKey("2.9")),
                        validationResult = TypeValidationResult.Error
                    });
                }
                else
                {
                    resultadoTemp.Add(new ValidationItemResult()
                    {
                        codeValidation = "2.9",
                        descriptionValidation = String.Format(ValidationRecepConfig.getDescriptionKey("2.9")),
                        validationResult = TypeValidationResult.OK
                    });
                }
            }

            // [-3.0]Validar que el RFC sea el mismo que el RFC del certificado del emisor
            if (X509 != null)
            {
                // When the document carries the CFDIRegistroFiscal complement, the RFC compared is
                // SAT_RFC rather than the issuer's. This suffix explains that in both the OK and
                // the Error description; otherwise it is empty.
                string registroFiscalMsg = comprobante.ComplementoRegistroFiscal ? String.Format(". Este comprobante fue emitido desde el Sistema de Registro Fiscal del SAT, por tanto el RFC usado para esta verificación fue el del SAT ({0}) y no el del emisor", ValidateReception.SAT_RFC) : "";
                // The X509 checked here may be the certificate downloaded by ValidateSignet rather
                // than the embedded one.
                if (!rfcEmisorValido(comprobante.ComplementoRegistroFiscal ? ValidateReception.SAT_RFC : comprobante.RFCEmisor, X509))
                {
                    resultadoTemp.Add(new ValidationItemResult()
                    {
                        codeValidation = "3.1",
                        descriptionValidation = String.Format("{0}{1}", ValidationRecepConfig.getDescriptionKey("3.1").Trim(), registroFiscalMsg),
                        validationResult = TypeValidationResult.Error
                    });
                }
                else
                    resultadoTemp.Add(new ValidationItemResult()
                    {
                        codeValidation = "3.1",
                        descriptionValidation = String.Format("{0}{1}", ValidationRecepConfig.getDescriptionKey("3.1").Trim(), registroFiscalMsg),
                        validationResult = TypeValidationResult.OK
                    });
            }
        }
        /// <summary>
        /// Valida que el RFC que se ingresa coincida con el del certificado.
        /// </summary>
        /// <param name="RFCEmisor"></param>
        /// <param name="X509"></param>
        /// <returns></returns>
        public static bool rfcEmisorValido(string RFCEmisor, X509Certificate2 X509)
        {
            // Reads the subject name as comma-separated key=value pairs and looks for the entry
            // keyed "OID.2.5.4.45". Example: the subject "CN=Name, OID.2.5.4.45=ABC010101XY1 /
            // DEF020202ZZ9" gives rfcCertificado "ABC010101XY1".
            string[] splitComas = X509.Subject.Trim().Split(',');
            string[] info = new string[2];
            for (int i = 0; i < splitComas.Length; ++i)
            {
                info = splitComas[i].Split('=');
                if (info[0].Trim().Equals("OID.2.5.4.45")) // RFC lo ubica en el OID 2.5.4.45
                {
                    // Only the text before the first '/' counts, so a second RFC after a slash is
                    // never compared.
                    string rfcCertificado = info[1].Trim().Split('/')[0].Trim();
                    // A null or whitespace RFCEmisor, or a case-insensitive mismatch, stops the
                    // search at the first matching entry; later entries with the same key are not
                    // examined.
                    if (String.IsNullOrWhiteSpace(RFCEmisor) ||
                        !String.Equals(rfcCertificado, RFCEmisor.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }
                    else
                        return true;
                }
            }
            // Also reached when the subject has no OID.2.5.4.45 entry at all.
            return false;
        }
        /// <summary>
        /// Valida la cadena original y el sello digital.
        /// </summary>
        /// <param name="resultadoTemp"></param>
        /// <param name="xmlStringCFDI"></param>
        /// <param name="comprobante"></param>
        /// <param name="certificado"></param>
        /// <param name="cerCFDDescargado"></param>
        /// <param name="isNoCer_NocerCer"></param>
        /// <returns></returns>
        static bool ValidateSignet(List<ValidationItemResult> resultadoTemp, string xmlStringCFDI, ComprobanteBasicInfo comprobante,
            ref X509Certificate2 certificado, ref CertificadoPublico cerCFDDescargado, bool isNoCer_NocerCer, string digestValue)
        {
            // The return value is ignored by ValidateSignetAndCertificate, which relies on the
            // appended results and the two ref outputs instead.
            bool isValido = false;

            // The original string comes from applying the XSLT whose path is read from the
            // configuration service under Fiscal/AppSettings/PathXSLT, according to version and
            // document type. The same string is reused for both seal checks below.
            SaciReferences.ConfigurationServices.ConfigurationClient configService = new SaciReferences.ConfigurationServices.ConfigurationClient();
            string cadenaConsulta = ComprobanteXML.GetCadenaOriginal((string)configService.GetValue("Fiscal", "AppSettings", "PathXSLT"), xmlStringCFDI, comprobante.Version, comprobante.documentType);

            // Seal verification uses the digest chosen by the caller. A null certificate skips
            // verification and goes straight to the fallback branch.
            if (certificado == null || !Stamping.BusinessLayer.BLCryptographicService.validaSello(comprobante.Sello,
                                    cadenaConsulta, certificado, digestValue))
            {

                // 2.8 Error is recorded only when there was a certificate to check; with no
                // certificate, no 2.8 entry appears at all.
                if (null != certificado)
                {
                    resultadoTemp.Add(new ValidationItemResult()
                    {
                        codeValidation = "2.8",
                        descriptionValidation = String.Format(ValidationRecepConfig.getDescriptionKey("2.8")),
                        validationResult = TypeValidationResult.Error
                    });
                }

                // no validar si el proceso es nocer nocer
                if (!isNoCer_NocerCer)
                {
                    // The SAT search runs only when the caller's certvalido flag is false. When it
                    // is true the certificate is never null, so a failed seal leaves only 2.8
                    // Error. Exceptions from the search are discarded and treated as not found.
                    try
                    {
                        // se realiza para intentar obtener el certificado desde el sat y obtener su llave publica
                        cerCFDDescargado = Implement.Certificate.PublicCertificateSAT.SearchPublicCerSATBySerie(comprobante.NoCertificado);
                    }
                    catch { }

                    if (null != cerCFDDescargado)
                    {
                        // encuentra el certificado en el sat
                        byte[] bytesCertificado = Convert.FromBase64String(cerCFDDescargado.LlavePublica);
                        // Replaces the caller's X509 through ref, so the caller's RFC check uses
                        // this downloaded certificate. cerCFDDescargado also stays set, which
                        // makes the caller skip the web-service step and run the 2.4 and 2.9
                        // checks.
                        certificado = new X509Certificate2(bytesCertificado);
                        if (!Stamping.BusinessLayer.BLCryptographicService.validaSello(comprobante.Sello,
                                cadenaConsulta, certificado, digestValue))
                        {
                            // The error description appends the declared serial number in
                            // parentheses.
                            resultadoTemp.Add(new ValidationItemResult()
                            {
                                codeValidation = "2.7",
                                descriptionValidation = String.Format("{0} ({1})", ValidationRecepConfig.getDescriptionKey("2.7"), comprobante.NoCertificado),
                                validationResult = TypeValidationResult.Error
                            });
                        }
                        else
                        {
                            resultadoTemp.Add(new ValidationItemResult()
                            {
                                codeValidation = "2.7",
                                descriptionValidation = String.Format(ValidationRecepConfig.getDescriptionKey("2.7")),
                                validationResult = TypeValidationResult.OK
                            });

                            // Returns true when the downloaded certificate verifies the seal even
                            // though the embedded one did not.
                            isValido = true; // validado
                        }
                    }
                    else
                        resultadoTemp.Add(new ValidationItemResult()
                        {
                            codeValidation = "2.7",
                            descriptionValidation = String.Format("{0} (Se recomienda cargar el certificado {1} en el almacén)",
                            ValidationRecepConfig.getDescriptionKey("2.7"), comprobante.NoCertificado),
                            validationResult = TypeValidationResult.Error
                        });
                }
            }
            else
            {
                resultadoTemp.Add(new ValidationItemResult()
                {
                    codeValidation = "2.8",
                    descriptionValidation = String.Format(ValidationRecepConfig.getDescriptionKey("2.8")),
                    validationResult = TypeValidationResult.OK
                });

                isValido = true; // validado
            }

            return isValido;
        }
    }
}
