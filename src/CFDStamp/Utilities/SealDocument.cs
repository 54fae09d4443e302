/*
 * Produces a digital seal over a string with a PFX certificate and its password through
 * BLCryptographicService. The constructor configures the service once. SealData sets the text to
 * seal, asks for a SHA1-based PFX signature, and copies the certificate, seal and certificate
 * number into a new result. Any failure is logged in full and rethrown as ExceptionDSL with code
 * 12025.
 */
using System;
using System.Web.Services.Protocols;


using Stamping.BusinessLayer;
using DSLCommon;
using System.Security.Cryptography;
using System.Diagnostics;
using Microsoft.Practices.EnterpriseLibrary.Logging;


namespace CFDStamp.Utilities
{
    public class SealDocument
    {
        /// <summary>
        /// One service instance per SealDocument; SealData sets its OriginalString, so calls on the
        /// same instance share that state.
        /// </summary>
        protected readonly BLCryptographicService _cryptoService;
        private string _password;

        /// <summary>
        /// The password is given to the service constructor and kept again for each EncryptPFX
        /// call.
        /// </summary>
        public SealDocument(string password, byte[] PFX)
        {
            _cryptoService = new BLCryptographicService("", "", password);
            _cryptoService.PFX = PFX;
            _password = password;
        }

        public DSLCommon.SealDataResult SealData(string data)
        {
            DSLCommon.SealDataResult sealDataRes = new DSLCommon.SealDataResult();
            var logEntry = new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry();
            try
            {
                //asigna string original para el sellado 
                _cryptoService.OriginalString = data;

                //genera string del sello
                SealDataResult sealDataResEncrypted = _cryptoService.EncryptPFX(BLCryptographicService.TypeCryptoServiceProvider.SHA1,_password);

                //asigna sello al documento
                sealDataRes.Certificate = sealDataResEncrypted.Certificate;
                sealDataRes.DigitalSeal = sealDataResEncrypted.DigitalSeal;
                sealDataRes.CertificateNumber = sealDataResEncrypted.CertificateNumber;
            }
            catch (Exception ex)
            {
                // The message and stack trace go only to the log entry; the thrown ExceptionDSL
                // carries just the code 12025 and its mapped message, not the inner exception.
                logEntry.Message = DSLErrorHandler.GetDetailErrorMessageExeption(ex)+ " || " + ex.StackTrace;
                logEntry.Categories.Add("ExceptionHandling");
                logEntry.Priority = 1;
                logEntry.EventId = 1;
                logEntry.Severity = TraceEventType.Error;
                logEntry.Title = "SealData";
                Logger.Write(logEntry);
                throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12025").SaciMessage, "12025");
            }

            return sealDataRes;
        }

    }
}
