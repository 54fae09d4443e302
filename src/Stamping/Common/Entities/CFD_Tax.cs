/*
 * Holds three Guid keys and two decimal values taken from one data row. An instance is filled
 * either through the full constructor or by FillData from the current row of an open reader. Both
 * paths go through the public properties, which store values as given with no checks.
 */
using System;
using System.Data;

namespace Stamping.Common.Entities
{
    [Serializable]
    public class CFD_Tax : EntityBase
    {
        #region Private Variables

        /// <summary>
        /// Until the constructor or FillData assigns them, the Guid fields hold Guid.Empty and the
        /// decimals hold zero.
        /// </summary>
        private Guid cFDTaxID;
        private Guid cfdid;
        private Guid taxationID;
        private decimal percentValue;
        private decimal amount;

        #endregion

        #region Contructors

        /// <summary>
        /// Basic Constructor  
        /// </summary>
        public CFD_Tax() { }

        /// <summary>
        /// Constructor whith all relevant field to the database table.
        /// </summary>
        public CFD_Tax(System.Guid _cFDTaxID, System.Guid _cfdid, System.Guid _taxationID, decimal _percentValue, decimal _amount)
        {
            this.CFDTaxID = _cFDTaxID;
            this.CFDID = _cfdid;
            this.TaxationID = _taxationID;
            this.PercentValue = _percentValue;
            this.Amount = _amount;
        }

        #endregion

        #region Public Methods

        public void Dispose()
        {
        }

        #endregion

        #region Public Properties

        public Guid CFDTaxID
        {
            get { return cFDTaxID; }
            set { cFDTaxID = value; }
        }

        public Guid CFDID
        {
            get { return cfdid; }
            set { cfdid = value; }
        }

        public Guid TaxationID
        {
            get { return taxationID; }
            set { taxationID = value; }
        }

        public decimal PercentValue
        {
            get { return percentValue; }
            set { percentValue = value; }
        }


        public decimal Amount
        {
            get { return amount; }
            set { amount = value; }
        }


        #endregion

        #region Overrides

        /// <summary>
        /// Fills the data.
        /// </summary>
        /// <param name="readerInfo">The reader info.</param>
        public override void FillData(IDataReader readerInfo)
        {
            // A null or closed reader leaves every property unchanged rather than throwing.
            // Otherwise the reader must already sit on a row, because the name indexer reads the
            // current record.
            if (readerInfo != null && !readerInfo.IsClosed)
            {
                // Each named column must exist, or the indexer throws. DBNull becomes Guid.Empty,
                // and any other value must be a boxed Guid, since unboxing does no conversion.
                this.CFDTaxID = (DBNull.Value == readerInfo["CFDTaxID"]) ? System.Guid.Empty : (System.Guid)readerInfo["CFDTaxID"];
                this.CFDID = (DBNull.Value == readerInfo["CFDID"]) ? System.Guid.Empty : (System.Guid)readerInfo["CFDID"];
                this.TaxationID = (DBNull.Value == readerInfo["TaxationID"]) ? System.Guid.Empty : (System.Guid)readerInfo["TaxationID"];
                // Unboxing to decimal needs a boxed decimal: a column that returns 16.0 as a
                // double throws InvalidCastException instead of converting. DBNull reads as zero,
                // so a null percentage looks the same as 0.
                this.PercentValue = (DBNull.Value == readerInfo["PercentValue"]) ? Decimal.Zero : (decimal)readerInfo["PercentValue"];
                this.Amount = (DBNull.Value == readerInfo["Amount"]) ? Decimal.Zero : (decimal)readerInfo["Amount"];
            }
        }

        #endregion

    }
}
