using System.Collections.Generic;

namespace DSLCommon
{
    /// <summary>
    /// Solicitud de timbrado al servicio REST del PAC (versión 1.0).
    /// </summary>
    public class PACParams10
    {
        public string Version { get; set; }
        public Body Body { get; set; }
        public string Token { get; set; }
        public string PACDocumentType { get; set; }
        public AdditionalInformation[] AdditionalInformation { get; set; }
    }

    public class Body
    {
        public string XmlString { get; set; }
    }

    public class AdditionalInformation
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Respuesta del servicio REST de timbrado del PAC: SUCCESS, CAPTCHA o FAIL.
    /// </summary>
    public class PACResponce10
    {
        public string ResultType { get; set; }
        public List<ResponseList> ResponseList { get; set; }
        public IEnumerable<ErrorMessage> ErrorMessages { get; set; }
        public PACLicenseInfo LicenseInfo { get; set; }
    }

    public class ResponseList
    {
        public string ResponseType { get; set; }
        public string ResponseValue { get; set; }
    }

    public class ErrorMessage
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public string Detail { get; set; }
    }

    /// <summary>
    /// Información de la licencia y del saldo de la cuenta que el PAC agrega a su respuesta.
    /// </summary>
    public class PACLicenseInfo
    {
        public string InformacionAdicional { get; set; }
        public string InformacionSaldo { get; set; }
    }
}
