namespace CFDStamp
{
    /// <summary>
    /// Campo de una tabla: su tipo SQL, longitud, si admite nulos y si es llave primaria; Valor es null mientras no se asigna.
    /// </summary>
    public class DefCampo
    {
        public DefCampo(string sqlType, int length, bool allowNull, bool isPrimaryKey, int extra)
        {
            SqlType = sqlType;
            Length = length;
            AllowNull = allowNull;
            IsPrimaryKey = isPrimaryKey;
        }

        public string SqlType { get; private set; }
        public int Length { get; private set; }
        public bool AllowNull { get; private set; }
        public bool IsPrimaryKey { get; private set; }
        public string Valor { get; set; }
    }
}
