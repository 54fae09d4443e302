namespace DSLCommon
{
    /// <summary>
    /// Resultado de validar un documento contra su esquema: el XML validado o los errores.
    /// </summary>
    public class ValidateXMLResponse
    {
        public bool HasError { get; set; }
        public string[] ErrorMessage { get; set; }
        public string xmlValid { get; set; }

        public string GetErrorMessageFromArray(string[] messages)
        {
            return messages == null ? "" : string.Join(" | ", messages);
        }
    }

    /// <summary>
    /// Resultado de validar un certificado con su llave y contraseña: el PFX o los errores.
    /// </summary>
    public class ValidateCerResponse
    {
        public bool HasError { get; set; }
        public string[] ErrorMessage { get; set; }
        public byte[] PFX { get; set; }

        public string GetErrorMessageFromArray(string[] messages)
        {
            return messages == null ? "" : string.Join(" | ", messages);
        }
    }
}
