using System.IO;
using DSLCommon;

namespace CFDStamp.Utilities
{
    /// <summary>
    /// Cadena original de los comprobantes: aplica la transformación XSLT que corresponde a su versión y tipo.
    /// </summary>
    public class ComprobanteXML
    {
        public static string generaCadenaOriginal(string xsltPath, string xml)
        {
            return Util.generaCadenaOriginal(xsltPath, xml);
        }

        public static string GetCadenaOriginal(string xsltDir, string xml, string version, MetadataType type)
        {
            string xslt;
            if (type == MetadataType.Retencion)
                xslt = "retenciones.xslt";
            else if (version == "3.3")
                xslt = "cadenaoriginal_3_3.xslt";
            else if (version.StartsWith("3"))
                xslt = "cadenaoriginal_3_2.xslt";
            else
                xslt = "cadenaoriginal_2_2.xslt";
            return generaCadenaOriginal(Path.Combine(xsltDir, xslt), xml);
        }
    }
}

namespace CFDStamp
{
    /// <summary>
    /// CFDStamp.Utilities.ComprobanteXML para quienes lo llaman desde los espacios de nombres CFDStamp.
    /// </summary>
    public class ComprobanteXML : Utilities.ComprobanteXML { }
}

namespace Stamping.BusinessLayer
{
    /// <summary>
    /// CFDStamp.Utilities.ComprobanteXML para quienes lo llaman desde Stamping.BusinessLayer.
    /// </summary>
    public class ComprobanteXML : CFDStamp.Utilities.ComprobanteXML { }
}
