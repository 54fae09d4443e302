/*
 * Holds one taxation row: a Guid key, category and tax IDs, a decimal Tax, an RFC, an effect Guid
 * and an Active flag, all copied by FillData from the current record of an open data reader.
 * Display names and TypeID are read only when the query returns those columns, so the same class
 * loads rows from queries with or without them. Taxation_TypeCFDList and Amount are never filled
 * here and stay null or zero until a caller sets them.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Stamping.Common.Entities
{
    [Serializable]
    public class Taxation : EntityBase
    {
        private Guid taxationID;
        private int categoryID;
        private int taxID;
        private decimal tax;
        private string rfc;
        private Guid effectID;
        private bool active;


        private string typeCFDName;
        private string name;
        private string fullName;

        /// <summary>
        /// Stays null after both constructors and after FillData, so code that reads it must check
        /// for null or assign a list first.
        /// </summary>
        private List<Taxation_TypeCFD> taxation_TypeCFDList;

        private int typeID;

        /// <summary>
        /// Neither constructor nor FillData sets this, so it is 0 until assigned.
        /// </summary>
        private decimal amount;

        private string efectName;

        private string taxName;

        public string TaxName
        {
            get { return this.taxName; }
            set { this.taxName = value; }
        }

        public string EfectName
        {
            get { return this.efectName; }
            set { this.efectName = value; }
        }

        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        public string TypeCFDName
        {
            get { return this.typeCFDName; }
            set { this.typeCFDName = value; }
        }

        public string FullName
        {
            get { return this.fullName; }
            set { this.fullName = value; }
        }

        public List<Taxation_TypeCFD> Taxation_TypeCFDList
        {
            get { return this.taxation_TypeCFDList; }
            set { this.taxation_TypeCFDList = value; }
        }

        public int TypeID
        {
            get { return this.typeID; }
            set { this.typeID = value; }
        }

        public decimal Amount
        {
            get { return this.amount; }
            set { this.amount = value; }
        }

        public Taxation() { }

        /// <summary>
        /// Sets only the seven stored columns; the names, TypeID, Amount and the list keep their
        /// defaults.
        /// </summary>
        public Taxation(Guid _taxationID, int _categoryID, int _taxID,
                                decimal _tax, string _rfc, Guid _effectID, bool _active)
        {
            TaxationID = _taxationID;
            CategoryID = _categoryID;
            TaxID = _taxID;
            Tax = _tax;
            RFC = _rfc;
            EffectID = _effectID;
            Active = _active;            
        }

        public void Dispose()
        { }

        public Guid TaxationID
        {
            get { return taxationID; }
            set { taxationID = value; }
        }

        public int CategoryID
        {
            get { return categoryID; }
            set { categoryID = value; }
        }

        public int TaxID
        {
            get { return taxID; }
            set { taxID = value; }
        }

        public decimal Tax
        {
            get { return tax; }
            set { tax = value; }
        }

        public string RFC
        {
            get { return rfc; }
            set { rfc = value; }
        }

        public Guid EffectID
        {
            get { return effectID; }
            set { effectID = value; }
        }

        public bool Active
        {
            get { return active; }
            set { active = value; }
        }

        public override void FillData(IDataReader readerInfo)
        {
            // A null or closed reader is skipped silently, leaving previous values in place.
            if (readerInfo != null && !readerInfo.IsClosed)
            {
                // The seven base columns are read without a presence check, so every query feeding
                // this method must return them; Tax must arrive as decimal and Active as bool,
                // since the unboxing casts throw on other types such as double or int.
                TaxationID = readerInfo["TaxationID"] == System.DBNull.Value ? System.Guid.Empty : (System.Guid)readerInfo["TaxationID"];
                CategoryID = readerInfo["CategoryID"] == System.DBNull.Value ? 0 : (int)readerInfo["CategoryID"];
                TaxID = readerInfo["TaxID"] == System.DBNull.Value ? 0 : (int)readerInfo["TaxID"];
                Tax = readerInfo["Tax"] == System.DBNull.Value ? decimal.Zero : (decimal)readerInfo["Tax"];
                RFC = readerInfo["RFC"] == System.DBNull.Value ? string.Empty : (string)readerInfo["RFC"];
                EffectID = readerInfo["EffectID"] == System.DBNull.Value ? System.Guid.Empty : (System.Guid)readerInfo["EffectID"];
                // A null Active column reads as false, so such rows look inactive.
                Active = readerInfo["Active"] == System.DBNull.Value ? false : (bool)readerInfo["Active"];
                
                // Each optional column is read only when HasColumn reports it; when it is absent
                // the property keeps its prior value rather than being cleared, so one instance
                // reused across queries can carry names over.
                if (HasColumn(readerInfo, "FullName"))
                {
                    FullName = readerInfo["FullName"] == System.DBNull.Value ? string.Empty : (string)readerInfo["FullName"];
                }

                if (HasColumn(readerInfo, "Name"))
                {
                    Name = readerInfo["Name"] == System.DBNull.Value ? string.Empty : (string)readerInfo["Name"];
                }

                if (HasColumn(readerInfo, "TypeCFDName"))
                {
                    TypeCFDName = readerInfo["TypeCFDName"] == System.DBNull.Value ? string.Empty : (string)readerInfo["TypeCFDName"];
                }

                // TypeID is optional as well, so a query without it leaves the default 0.
                if (HasColumn(readerInfo, "TypeID"))
                {
                    TypeID = readerInfo["TypeID"] == System.DBNull.Value ? 0 : (int)readerInfo["TypeID"];
                }

                if (HasColumn(readerInfo, "EfectName"))
                {
                    EfectName = readerInfo["EfectName"] == System.DBNull.Value ? string.Empty : (string)readerInfo["EfectName"];
                }

                if (HasColumn(readerInfo, "TaxName"))
                {
                    TaxName = readerInfo["TaxName"] == System.DBNull.Value ? string.Empty : (string)readerInfo["TaxName"];
                }
            }
        }
    }
}
