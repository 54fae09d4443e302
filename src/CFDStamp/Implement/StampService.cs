using CFDStamp.Implement.Validation;

namespace CFDStamp.Implement
{
    public class StampService : IStampService
    {
        /// <summary>
        /// Comprobante recibido: el RFC debe ser el del receptor.
        /// </summary>
        public ValidationResult ValidateReceptionComprobante(string xmlBase64, string rfc)
        {
            return ValidateReception.Validate(xmlBase64, rfc);
        }

        /// <summary>
        /// Comprobante emitido: el RFC debe ser el del emisor.
        /// </summary>
        public ValidationResult ValidateReceptionComprobanteIssued(string xmlBase64, string rfc)
        {
            return ValidateReception.Validate(xmlBase64, rfc, false, 1);
        }

        /// <summary>
        /// Solo los datos básicos del comprobante, sin validaciones.
        /// </summary>
        public ValidationResult ValidateReceptionComprobanteWithoutValidation(string xmlBase64, string rfc)
        {
            return ValidateReception.Validate(xmlBase64, rfc, true);
        }
    }
}
