using System;

namespace CFDStamp.Validations
{
    public static class Validate72hrs
    {
        /// <summary>
        /// La fecha de emisión no es posterior a la hora del servidor ni anterior en más de 72 horas. La diferencia con
        /// el huso horario de la empresa se da en minutos para Nóminas en línea y en horas para las demás aplicaciones.
        /// </summary>
        public static bool validaFechaEmisionMenorServidorYMenor72H(DateTime fechaEmision, SaciEntities.Sessions.Type appType, int offsetMinutesOrHours)
        {
            DateTime now = appType == SaciEntities.Sessions.Type.NominasOnLine
                ? DateTime.Now.AddMinutes(offsetMinutesOrHours)
                : DateTime.Now.AddHours(offsetMinutesOrHours);
            return fechaEmision <= now && fechaEmision >= now.AddHours(-72);
        }
    }
}
