/*
 * Runs format checks on a received comprobante and appends their outcomes to the caller's list
 * instead of returning them. ValidateFormatAndStructure uses ValidationShema for check 1.3, the
 * XSD schema, then check 1.4, whether the declared version fits the issue date. ValidateUTF8Encode
 * produces check 1.1 from the byte order mark and the decoded text, with DetectBOMBytes and
 * isUTF8ValidCharacters as its helpers. Descriptions come from
 * ValidationRecepConfig.getDescriptionKey.
 */
using System;
using System.Xml.Schema;
using System.IO;
using System.Collections.Generic;
using System.ServiceModel.Configuration;
using System.Xml.Serialization;
using SaciReferences.ConfigurationServices;
using System.Text;
using System.Linq;
using SaciReferences;

namespace CFDStamp.Implement.Validation
{
    class ValidFormatAndStructure
    {

        public static ValidationShema ValidateFormatAndStructure(List<ValidationItemResult> resultadoTemp, byte[] byteComprobant, ComprobanteBasicInfo comprobanteBasicInfo)
        {
            ConfigurationClient ser = new ConfigurationClient();
            Dictionary<string, entry> dicc = ser.GetValues("Fiscal", "AppSettingsDescriptionManager");
            Dictionary<string, entry> diccCast = new Dictionary<string, entry>();
            // The "7.1" lookup below runs only when schema errors exist and
            // ComplementoRegistroFiscal is set, and it throws KeyNotFoundException if that entry
            // is missing.
            dicc.ToList().ForEach(w => diccCast.Add(w.Key, w.Value));

            // The constructor does all schema work; afterwards messageResult is non-null whenever
            // isErrorWarning is true, which the loop below relies on.
            ValidationShema validSchem = new ValidationShema(byteComprobant, comprobanteBasicInfo.Version);
            if (validSchem.isErrorWarning)
            {
                // With the registro fiscal complement and entry 7.1 exactly "false"
                // (case-sensitive), schema errors become one OK item instead of one error item per
                // message.
                if (comprobanteBasicInfo.ComplementoRegistroFiscal && diccCast["7.1"].valueField == "false")
                {
                    resultadoTemp.Add(new ValidationItemResult()
                    {
                        codeValidation = "1.3",
                        descriptionValidation = string.Format("{0}", ValidationRecepConfig.getDescriptionKey("1.3")
                            + ". Este comprobante fue emitido desde el portal del SAT, por lo que esta validación fue omitida."),
                        validationResult = TypeValidationResult.OK
                    });
                }
                else
                {
                    foreach (ValidationMessageResult results in validSchem.messageResult)
                    {
                        resultadoTemp.Add(new ValidationItemResult()
                        {
                            codeValidation = "1.3",
                            descriptionValidation = string.Format("{0} ({1})", ValidationRecepConfig.getDescriptionKey("1.3"), results.message),
                            validationResult = TypeValidationResult.Error
                        });
                    }
                }
            }
            else
            {
                resultadoTemp.Add(new ValidationItemResult()
                {
                    codeValidation = "1.3",
                    descriptionValidation = string.Format("{0}", ValidationRecepConfig.getDescriptionKey("1.3")),
                    validationResult = TypeValidationResult.OK
                });
            }

            string messageVersionCfd = "Los comprobantes emitidos en el 2011 deben corresponder a una versión " + (comprobanteBasicInfo.Version.StartsWith("3") ? "3.0" : "2.0") + ".";
            string messageVersionAcceptCfd = "Los comprobantes emitidos despues del 30 de Junio del 2012 deben corresponder a una versión " + (comprobanteBasicInfo.Version.StartsWith("3") ? "3.2" : "2.2") + ".";

            // Parse yields local time and ToUniversalTime converts back, so both limits end up as
            // UTC midnight of the parsed day.
            DateTime DateParsed = DateTime.Parse("2012-07-01T00:00:00.0000000Z");

            var ConvertToUniversalTimeVersionAccept = DateParsed.ToUniversalTime();

            DateParsed = DateTime.Parse("2012-01-01T00:00:00.0000000Z");
            var ConvertToUniversalTimeVersion = DateParsed.ToUniversalTime();

            // Versions 3.0 and 2.0 fail 1.4 when issued on or after the accept limit, compared in
            // UTC, and the method returns without adding the OK item.
            if (comprobanteBasicInfo.Version == "3.0" || comprobanteBasicInfo.Version == "2.0")
            {
                if (comprobanteBasicInfo.FechaComprobante.ToUniversalTime() >= ConvertToUniversalTimeVersionAccept)
                {
                    resultadoTemp.Add(new ValidationItemResult()
                    {
                        codeValidation = "1.4",
                        descriptionValidation = string.Format("{0}", messageVersionAcceptCfd),
                        validationResult = TypeValidationResult.Error
                    });
                    return validSchem;
                }
            }


            // Versions 3.2 and 2.2 fail 1.4 when dated before the earlier limit, with
            // FechaComprobante compared as is; any other version, such as 3.3, goes straight to
            // the OK item.
            if (comprobanteBasicInfo.Version == "3.2" || comprobanteBasicInfo.Version == "2.2")
            {
                if (comprobanteBasicInfo.FechaComprobante < ConvertToUniversalTimeVersion)
                {
                    resultadoTemp.Add(new ValidationItemResult()
                    {
                        codeValidation = "1.4",
                        descriptionValidation = string.Format("{0}", messageVersionCfd),
                        validationResult = TypeValidationResult.Error
                    });
                    return validSchem;
                }
            }
            resultadoTemp.Add(new ValidationItemResult()
            {
                codeValidation = "1.4",
                descriptionValidation = string.Format("La versión del comprobante es correcta a su fecha de generación"),
                validationResult = TypeValidationResult.OK
            });
            return validSchem;
        }

        public static void ValidateUTF8Encode(List<ValidationItemResult> resultadoTemp, byte[] byteComprobant)
        {
            // DetectBOMBytes inspects only the leading bytes; the reader below decodes the whole
            // text, and its CurrentEncoding after ReadToEnd reflects any mark it detected.
            Encoding encodingREAL = DetectBOMBytes(byteComprobant);
            MemoryStream ms = new MemoryStream(byteComprobant);
            ms.Seek(0, SeekOrigin.Begin);
            StreamReader stream = new StreamReader(ms);
            string strReader = stream.ReadToEnd();
            Encoding encodingdetected = stream.CurrentEncoding;

            //Si no es UTF8 el BOM
            if (encodingREAL != Encoding.UTF8)
            {
                // Without a UTF-8 mark, text the reader still decoded as UTF-8 is checked
                // character by character; any other reader encoding fails 1.1 with the mark's
                // encoding names.
                if (encodingdetected == Encoding.UTF8)
                {
                    long indexInvalid;
                    if (ValidFormatAndStructure.isUTF8ValidCharacters(strReader, out indexInvalid))
                    {
                        resultadoTemp.Add(new ValidationItemResult()
                        {
                            codeValidation = "1.1",
                            descriptionValidation = string.Format("{0}. ", ValidationRecepConfig.getDescriptionKey("1.1")),
                            validationResult = TypeValidationResult.OK
                        });
                    }
                    else
                    {
                        resultadoTemp.Add(new ValidationItemResult()
                        {
                            codeValidation = "1.1",
                            descriptionValidation = string.Format("{0}. {1} secuencia invalida en posición {2}", ValidationRecepConfig.getDescriptionKey("1.1"), encodingREAL.EncodingName, indexInvalid),
                            validationResult = TypeValidationResult.Error
                        });
                    }

                }
                else
                {
                    resultadoTemp.Add(new ValidationItemResult()
                    {
                        codeValidation = "1.1",
                        descriptionValidation = string.Format("{0}. {1}({2})", ValidationRecepConfig.getDescriptionKey("1.1"), encodingREAL.EncodingName, encodingREAL.BodyName),
                        validationResult = TypeValidationResult.Error
                    });
                }
            }
            else
            {
                resultadoTemp.Add(new ValidationItemResult()
                {
                    codeValidation = "1.1",
                    descriptionValidation = string.Format("{0}. ", ValidationRecepConfig.getDescriptionKey("1.1")),
                    validationResult = TypeValidationResult.OK
                });
            }

        }


        /// <summary>
        /// Fails at the first character at or above U+FFFD, which includes the replacement
        /// character a decoder substitutes for bad bytes, or any control character below U+0020
        /// other than tab, line feed and carriage return. Null counts as valid, with index -1.
        /// </summary>
        public static bool isUTF8ValidCharacters(string inString, out long indexInvalid)
        {
            indexInvalid = -1;
            if (inString == null)
                return true;

            foreach (char carac in inString)
            {
                if (carac >= 0xFFFD || (carac <= 0x1F && (carac != '\t' && carac != '\n' && carac != '\r')))
                {
                    indexInvalid = inString.IndexOf(carac);
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Checks are ordered by how many bytes they need: under 2 bytes returns null, the UTF-16
        /// tests need 2, UTF-8 and UTF-7 need 3, UTF-32 needs 4. A 3-byte array with no match
        /// returns null, 4 or more with no match return ASCII, and null throws
        /// ArgumentNullException.
        /// </summary>
        public static Encoding DetectBOMBytes(byte[] BOMBytes)
        {

            if (BOMBytes == null)
                throw new ArgumentNullException(
                                 "Must provide a valid BOM byte array!",
                                 "BOMBytes");

            if (BOMBytes.Length < 2)
                return null;

            // A little-endian UTF-16 mark followed by two zero bytes is excluded here, leaving it
            // to the UTF-32 test below.
            if (BOMBytes[0] == 0xff
                && BOMBytes[1] == 0xfe
                && (BOMBytes.Length < 4
                    || BOMBytes[2] != 0
                    || BOMBytes[3] != 0
                   )
               )
                return Encoding.Unicode;

            if (BOMBytes[0] == 0xfe
                && BOMBytes[1] == 0xff
               )
                return Encoding.BigEndianUnicode;

            if (BOMBytes.Length < 3)
                return null;

            if (BOMBytes[0] == 0xef && BOMBytes[1] == 0xbb && BOMBytes[2] == 0xbf)
                return Encoding.UTF8;

            if (BOMBytes[0] == 0x2b && BOMBytes[1] == 0x2f && BOMBytes[2] == 0x76)
                return Encoding.UTF7;

            if (BOMBytes.Length < 4)
                return null;

            if (BOMBytes[0] == 0xff && BOMBytes[1] == 0xfe && BOMBytes[2] == 0 && BOMBytes[3] == 0)
                return Encoding.UTF32;

            if (BOMBytes[0] == 0 && BOMBytes[1] == 0 && BOMBytes[2] == 0xfe && BOMBytes[3] == 0xff)
                return Encoding.GetEncoding(12001);

            return Encoding.ASCII;
        }

    }
}
