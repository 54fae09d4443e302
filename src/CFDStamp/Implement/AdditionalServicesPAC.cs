/*
 * Sends a caller-supplied JSON body by POST to an additional-services endpoint chosen from the
 * document type, and returns the raw response text. The type is read from the "document"/"type"
 * parameter and mapped to a configured URL key. The proxy settings are then loaded into the _proxy
 * field and decide which restInterface constructor is used.
 */
namespace CFDStamp.Implement
{
    using System;
    using DSLCommon;
    using SaciConfig;

    internal class AdditionalServicesPAC
    {
        protected ConnectionSettings _proxy;


        public string AdditionalServicePAC(DocumentParameters _paramsBase, string requestParameter)
        {
            CFDStamp.Utilities.PACServicesURIS uri = new CFDStamp.Utilities.PACServicesURIS();

            // Enum.Parse throws when the parameter text is not a MetadataType name; that exception
            // reaches the caller because it is outside the try block below.
            MetadataType tipoDocumento = (MetadataType)Enum.Parse(typeof(MetadataType), _paramsBase.GetParameterValue("document", "type"));
            string addicionalServicesURl = string.Empty;


            // Any other MetadataType leaves addicionalServicesURl as an empty string, which is
            // still assigned to Uri and used for the request.
            switch (tipoDocumento)
            {
                case MetadataType.ComplementoNomina:
                    addicionalServicesURl = uri.getURL("ServiciosAdicionalesNomina");
                    break;
                case MetadataType.Factura:
                    addicionalServicesURl = uri.getURL("ServiciosAdicionalesFactura");
                    break;
                case MetadataType.ComplementoPago:
                    addicionalServicesURl = uri.getURL("ServiciosAdicionalesPago");
                    break;
                case MetadataType.RetencionPagos:
                    addicionalServicesURl = uri.getURL("ServiciosAdicionalesRetencion");
                    break;
            }
            // Obtengo las configuraciones del proxy
            _proxy = SaciConfig.ProxyConfiguration.GetProxyConfiguration();

            restInterface restInterface;
            if (_proxy != null)
            {
                restInterface = new restInterface(addicionalServicesURl, _proxy);
            }
            else
            {
                restInterface = new restInterface();
            }

            string response = string.Empty;
            try
            {
                restInterface.Uri = addicionalServicesURl;
                restInterface.Method = RestMethod.POST;
                restInterface.Timeout = 120000;
                restInterface.ContentType = "application/json";
                restInterface.PostData = requestParameter;

                // If the request throws, the exception is discarded and the empty string is
                // returned, which is the same value as an empty reply.
                response = restInterface.MakeRequest();
            }
            catch (Exception)
            {
            }


            return response;
        }

    }
}
