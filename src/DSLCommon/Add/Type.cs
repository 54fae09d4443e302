using System;

namespace DSLCommon.Add
{
    public static class Type
    {
        /// <summary>
        /// Tipo de documento del almacén "SQL" para un tipo de documento de las solicitudes (nombre de MetadataType).
        /// </summary>
        public static int getSQLDoctoType(string documentType)
        {
            MetadataType type;
            return Enum.TryParse(documentType, out type) ? (int)type : (int)MetadataType.Other;
        }
    }
}
