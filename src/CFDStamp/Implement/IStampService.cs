/*
 * Service contract that validates a base64 comprobante against an RFC as a received document, as
 * an issued one, or without validation.
 */
using System.ServiceModel;
using CFDStamp.Implement.Validation;

namespace CFDStamp.Implement
{
    /// <summary>
    /// Validación de comprobantes recibidos y emitidos.
    /// </summary>
    [ServiceContract]
    public interface IStampService
    {
        [OperationContract]
        ValidationResult ValidateReceptionComprobante(string xmlBase64, string rfc);

        [OperationContract]
        ValidationResult ValidateReceptionComprobanteIssued(string xmlBase64, string rfc);

        [OperationContract]
        ValidationResult ValidateReceptionComprobanteWithoutValidation(string xmlBase64, string rfc);
    }
}
