namespace CFDStamp
{
    /// <summary>
    /// Campo de una tabla (tipo SQL, longitud, si admite nulos, si es llave primaria); Valor es null mientras no se asigna.
    /// </summary>
    public class DefCampo
    {
        public DefCampo(string sqlType, int length, bool allowNull, bool isPrimaryKey, int extra)
        {
            SqlType = sqlType;
        }

        public string SqlType { get; private set; }
        public string Valor { get; set; }
    }
}
