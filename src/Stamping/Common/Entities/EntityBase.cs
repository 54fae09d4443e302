/*
 * Gives the entities a shared FillData contract and a way to test whether a reader has a named
 * column.
 */
using System;
using System.Data;

namespace Stamping.Common.Entities
{
    /// <summary>
    /// Summary description for EntityBase
    /// </summary>
    public abstract class EntityBase: IGeneral
    {

        /// <summary>
        /// Returns false when GetOrdinal throws for an unknown name. The catch takes every
        /// exception, so any other failure from the reader also comes back as false.
        /// </summary>
        public bool HasColumn(IDataRecord reader, String columnName)
        {
            try
            {
                return reader.GetOrdinal(columnName) >= 0;
            }
            catch
            {
                return false;
            }
        }

        #region IGeneral Members

        public abstract void FillData(IDataReader readerInfo);

        #endregion
    }
}
