using SaciEntities.Sessions.Etc;

namespace CFDStamp.Utilities
{
    /// <summary>
    /// Datos de la empresa que acompañan la solicitud de timbrado al PAC.
    /// </summary>
    public class GetStampedControlTag
    {
        public CFDStamp.Stamping2.ControlTag getStampedControlTag(ControlTagSaci controlTag)
        {
            return new CFDStamp.Stamping2.ControlTag { GuidDSL = controlTag.GuidDSL, Rfc = controlTag.Rfc, TimeZone = controlTag.timeZone };
        }

        public RetencionesService.ControlTag getStampedControlTagRetenciones(ControlTagSaci controlTag)
        {
            return new RetencionesService.ControlTag { GuidDSL = controlTag.GuidDSL, Rfc = controlTag.Rfc, TimeZone = controlTag.timeZone };
        }
    }
}
