/*
 * Holds one payment method row, an integer PaymentMethodID and a Name, set either through the
 * two-argument constructor or by FillData from the current record of an open data reader.
 */
using System;
using System.Data;

namespace Stamping.Common.Entities
{
    [Serializable]
    public class PaymentsMethods : EntityBase
    {
        private int paymentMethodID;
        private string name;

        public PaymentsMethods()
        {
        }

        public PaymentsMethods(int _paymentMethodID, string _name)
        {
            PaymentMethodID = _paymentMethodID;
            Name = _name;
        }

        public void Dispose()
        { }

        public int PaymentMethodID
        {
            get { return paymentMethodID; }
            set { paymentMethodID = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public override void FillData(IDataReader readerInfo)
        {
            if (readerInfo != null && !readerInfo.IsClosed)
            {
                // DBNull maps to 0 or to an empty string; any other value must be exactly Int32 or
                // string, since the unboxing casts throw for other types such as Int64.
                PaymentMethodID = readerInfo["PaymentMethodID"] == System.DBNull.Value ? 0 : (int)readerInfo["PaymentMethodID"];
                Name = readerInfo["Name"] == System.DBNull.Value ? string.Empty : (string)readerInfo["Name"];
            }
        }
    }
}
