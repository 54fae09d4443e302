/*
 * Turns DSL error codes into DSLError values with Spanish messages. It also flattens an exception
 * and its inner exceptions into one text, and logs that text with the stack trace through
 * Enterprise Library's Logger.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace DSLCommon
{
    /// <summary>
    /// Código de error DSL con su mensaje.
    /// </summary>
    public class DSLError
    {
        public string Code { get; set; }
        public string SaciMessage { get; set; }
    }

    public static class DSLErrorHandler
    {
        /// <summary>
        /// Filled once when the type loads and only read afterwards; codes not listed here get a
        /// generic message.
        /// </summary>
        private static readonly Dictionary<string, string> _messages = new Dictionary<string, string>
        {
            { "12001", "La contraseña o el certificado no son válidos." },
            { "12013", "El documento no corresponde al tipo esperado." },
            { "12023", "El documento no cumple con su esquema." },
            { "12025", "No fue posible sellar el documento con el certificado." },
            { "12027", "La fecha de emisión del comprobante excede las 72 horas permitidas o es posterior a la fecha actual." },
            { "12103", "No fue posible obtener los metadatos del documento." },
            { "12109", "No fue posible guardar la información adicional del documento." },
            { "12201", "No fue posible obtener el resultado de la validación." },
            { "12202", "No fue posible leer el resultado de la validación." },
            { "12203", "No fue posible establecer el resultado de la validación." },
            { "12204", "No fue posible obtener el estado del certificado." },
        };

        /// <summary>
        /// Convierte un código de error en el código y mensaje DSL; un código desconocido conserva su valor.
        /// </summary>
        public static DSLError DSLErrorConvert(string code)
        {
            string message;
            // A null code is looked up as the empty string, which is no key, so it yields "Error "
            // with Code null; "99999" yields "Error 99999".
            if (!_messages.TryGetValue(code ?? "", out message))
                message = "Error " + code;
            return new DSLError { Code = code, SaciMessage = message };
        }

        /// <summary>
        /// Mensaje de la excepción y de todas sus excepciones internas.
        /// </summary>
        public static string GetDetailErrorMessageExeption(Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            // Walks the InnerException chain from outermost to innermost. An exception "A"
            // wrapping "B" gives "A --> B", and a null exception gives an empty string.
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (sb.Length > 0) sb.Append(" --> ");
                sb.Append(e.Message);
            }
            return sb.ToString();
        }

        public static void WriteError(Exception ex, string methodName)
        {
            // Written under category ExceptionHandling with severity Error and methodName as the
            // title. Only the outer exception's stack trace follows the " || " separator.
            Logger.Write(new LogEntry(GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace, "ExceptionHandling", 1, 1, TraceEventType.Error, methodName, null));
        }
    }
}
