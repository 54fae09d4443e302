using System;

namespace DSLCommon
{
    /// <summary>
    /// Error de negocio con el código DSL que lo identifica.
    /// </summary>
    public class ExceptionDSL : Exception
    {
        public ExceptionDSL(string message, string code) : base(message)
        {
            Code = code;
        }

        public ExceptionDSL(string message, string code, Exception innerException) : base(message, innerException)
        {
            Code = code;
        }

        public string Code { get; private set; }
    }
}
