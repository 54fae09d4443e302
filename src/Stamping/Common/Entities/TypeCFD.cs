/*
 * Holds one CFD type row: FillData always reads TypeID, Name, Effect and Siglas, and reads two
 * optional values, TypeCFDTaxPayerID and IsAdded, only when the result set carries those columns.
 * The constructor sets just the four base properties, so the optional ones stay at Guid.Empty and
 * false unless assigned or read.
 */
using System;
using System.Data;

namespace Stamping.Common.Entities
{
    [Serializable]
    public class TypeCFD : EntityBase
    {
        private int typeID;
        private string name;
        private string effect;
        private string siglas;

        private bool isAdded;

        public bool IsAdded
        {
            get { return this.isAdded; }
            set { this.isAdded = value; }
        }

        private Guid typeCFDTaxPayerID;

        public Guid TypeCFDTaxPayerID
        {
            get { return this.typeCFDTaxPayerID; }
            set { this.typeCFDTaxPayerID = value; }
        }

        public TypeCFD()
        {
        }

        public TypeCFD(int _typeID, string _name, string _effect, string _siglas)
        {
            TypeID = _typeID;
            Name = _name;
            Effect = _effect;
            Siglas = _siglas;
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

        public string Effect
        {
            get { return effect; }
            set { effect = value; }
        }

        public string Siglas
        {
            get { return siglas; }
            set { siglas = value; }
        }

        public override void FillData(IDataReader readerInfo)
        {
            if (readerInfo != null && !readerInfo.IsClosed)
            {
                TypeID = readerInfo["TypeID"] == System.DBNull.Value ? 0 : (int)readerInfo["TypeID"];
                Name = readerInfo["Name"] == System.DBNull.Value ? string.Empty : (string)readerInfo["Name"];
                Effect = readerInfo["Effect"] == System.DBNull.Value ? string.Empty : (string)readerInfo["Effect"];
                Siglas = readerInfo["Siglas"] == System.DBNull.Value ? string.Empty : (string)readerInfo["Siglas"];

                if (HasColumn(readerInfo, "TypeCFDTaxPayerID"))
                {
                    // The value is turned into text and parsed, so the column may hold either a
                    // Guid or a string in Guid format; any other text makes the Guid constructor
                    // throw a FormatException.
                    TypeCFDTaxPayerID = readerInfo["TypeCFDTaxPayerID"] == System.DBNull.Value ? System.Guid.Empty : new System.Guid(readerInfo["TypeCFDTaxPayerID"].ToString());
                }

                if (HasColumn(readerInfo, "IsAdded"))
                {
                    // Convert.ToBoolean accepts a bit, a number or the text True or False, so an
                    // int column holding 1 yields true and 0 yields false.
                    IsAdded = readerInfo["IsAdded"] == System.DBNull.Value ? false : System.Convert.ToBoolean(readerInfo["IsAdded"]);
                }
            }
        }
    }
}
