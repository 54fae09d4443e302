/*
 * Holds one payment type row, an integer TypeID and a Name, which the two-argument constructor
 * sets directly and the FillData override of EntityBase copies from the current record of an open
 * data reader.
 */
using System;
using System.Data;

namespace Stamping.Common.Entities
{
    [Serializable]
    public class PaymentType : EntityBase
    {
        private int typeID;
        private string name;

        public PaymentType()
        {
        }

        public PaymentType(int _typeID, string _name)
        {
            TypeID = _typeID;
            Name = _name;
        }

        public void Dispose()
        { }

        public int TypeID
        {
            get { return typeID; }
            set { typeID = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public override void FillData(IDataReader readerInfo)
        {
            // A null or closed reader leaves the current values untouched and raises no exception.
            if (readerInfo != null && !readerInfo.IsClosed)
            {
                TypeID = readerInfo["TypeID"] == System.DBNull.Value ? 0 : (int)readerInfo["TypeID"];
                Name = readerInfo["Name"] == System.DBNull.Value ? string.Empty : (string)readerInfo["Name"];
            }
        }
    }
}
