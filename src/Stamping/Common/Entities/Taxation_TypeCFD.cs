/*
 * Holds one row pairing a taxation Guid with an integer CFD type, identified by its own
 * Taxation_TypeCFDID; Taxation keeps a list of these in Taxation_TypeCFDList. FillData copies the
 * three key columns from an open reader, while IsDeleted is a flag held only in memory.
 */
using System;
using System.Data;

namespace Stamping.Common.Entities
{
    [Serializable]
    public class Taxation_TypeCFD : EntityBase
    {
        private Guid taxationTypeCFDID;
        private Guid taxationID;
        private int typeID;

        private bool isDeleted;

        /// <summary>
        /// Neither the constructor nor FillData sets this flag, so it stays false until a caller
        /// assigns it.
        /// </summary>
        public bool IsDeleted
        {
            get { return this.isDeleted; }
            set { this.isDeleted = value; }
        }

        public Taxation_TypeCFD()
        {
        }

        public Taxation_TypeCFD(Guid _taxationTypeCFDID, Guid _taxationID, int _typeID)
        {
            Taxation_TypeCFDID = _taxationTypeCFDID;
            TaxationID = _taxationID;
            TypeID = _typeID;
        }


        public void Dispose()
        { }

        public Guid Taxation_TypeCFDID
        {
            get { return taxationTypeCFDID; }
            set { taxationTypeCFDID = value; }
        }

        public Guid TaxationID
        {
            get { return taxationID; }
            set { taxationID = value; }
        }

        public int TypeID
        {
            get { return typeID; }
            set { typeID = value; }
        }

        public override void FillData(IDataReader readerInfo)
        {
            if (readerInfo != null && !readerInfo.IsClosed)
            {
                // A DBNull Guid becomes Guid.Empty; a non-null value must already be a Guid, since
                // the unboxing cast throws on strings.
                Taxation_TypeCFDID = readerInfo["Taxation_TypeCFDID"] == System.DBNull.Value ? System.Guid.Empty : (System.Guid)readerInfo["Taxation_TypeCFDID"];
                TaxationID = readerInfo["TaxationID"] == System.DBNull.Value ? System.Guid.Empty : (System.Guid)readerInfo["TaxationID"];
                TypeID = readerInfo["TypeID"] == System.DBNull.Value ? 0 : (int)readerInfo["TypeID"];
            }
        }

    }
}
