/*
 * Represents one detail row made of Guid keys, product and unit strings, decimal quantity, price,
 * discount and amount, a flag, comments, further strings and a date. FillData loads only the
 * fifteen columns that the full constructor also takes. DateMotion, Motion, the Part strings and
 * IndexPredial are never read here and stay null unless a caller sets them. The Date getter
 * returns the current time whenever the stored value is DateTime.MinValue, which is also what
 * FillData stores for a null Date column.
 */
using System;
using System.Data;

namespace Stamping.Common.Entities
{
    [Serializable]
    public class DetailsCFD : EntityBase 
    {
        #region Private Variables

        private System.Guid detailsID;
        private System.Guid cfdid;
        private string productCode;
        private string unitName;
        private decimal count;
        private string description;
        private decimal priceUnit;
        private decimal discount;
        private bool causeIVA;
        private decimal amount;
        private string comments;
        private string landTaxAccount;
        private string numberMotion;
        /// <summary>
        /// date holds DateTime.MinValue both when it was never set and when the database value was
        /// null. The Date getter treats that value as unset.
        /// </summary>
        private DateTime date;
        private string customs;
        /// <summary>
        /// These fields appear in neither constructor nor FillData, so they default to null.
        /// </summary>
        private string dateMotion;
        private string motion;
        private string partCount;
        private string partUnits;
        private string partNoID;
        private string partDescription;
        private string partUnitValue;
        private string partAmount;
        private string indexPredial;
        #endregion

        #region Contructors

        /// <summary>
        /// Basic Constructor  
        /// </summary>
        public DetailsCFD() { }

        /// <summary>
        /// Constructor whith all relevant field to the database table.
        /// </summary>
        public DetailsCFD(System.Guid _detailsID, System.Guid _cfdid, string _productCode, string _unitName, int _count, string _description, decimal _priceUnit, decimal _discount, bool _causeIVA, decimal _amount, string _comments, string _landTaxAccount, string _numberMotion, System.DateTime _date, string _customs)
        {
            this.DetailsID = _detailsID;
            this.CFDID = _cfdid;
            this.ProductCode = _productCode;
            this.UnitName = _unitName;
            // The int argument widens to decimal here, so a count set through this constructor is
            // always whole; for example, 3 becomes 3 with no fractional digits.
            this.Count = _count;
            this.Description = _description;
            this.PriceUnit = _priceUnit;
            this.Discount = _discount;
            this.CauseIVA = _causeIVA;
            this.Amount = _amount;
            this.Comments = _comments;
            this.LandTaxAccount = _landTaxAccount;
            this.NumberMotion = _numberMotion;
            this.Date = _date;
            this.Customs = _customs;
        }

        #endregion

        #region Public Methods

        public void Dispose()
        {
        }

        #endregion

        #region Public Properties

        public System.Guid DetailsID
        {
            get { return detailsID; }
            set { detailsID = value; }
        }

        public System.Guid CFDID
        {
            get { return cfdid; }
            set { cfdid = value; }
        }

        public string ProductCode
        {
            get { return productCode; }
            set { productCode = value; }
        }

        public string UnitName
        {
            get { return unitName; }
            set { unitName = value; }
        }

        public decimal Count
        {
            get { return count; }
            set { count = value; }
        }

        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        public decimal PriceUnit
        {
            get { return priceUnit; }
            set { priceUnit = value; }
        }

        public decimal Discount
        {
            get { return discount; }
            set { discount = value; }
        }

        public bool CauseIVA
        {
            get { return causeIVA; }
            set { causeIVA = value; }
        }

        public decimal Amount
        {
            get { return amount; }
            set { amount = value; }
        }

        public string Comments
        {
            get { return comments; }
            set { comments = value; }
        }

        public string LandTaxAccount
        {
            get { return landTaxAccount; }
            set { landTaxAccount = value; }
        }

        public string NumberMotion
        {
            get { return numberMotion; }
            set { numberMotion = value; }
        }

        public DateTime Date
        {
            get 
            {
                // Returns DateTime.Now, taken again on each read, whenever the field equals
                // DateTime.MinValue. Two reads of an unset Date can therefore differ, and the
                // getter never returns MinValue. For example, FillData on a row whose Date is
                // DBNull stores new DateTime(), which equals MinValue, and reading Date afterwards
                // gives the current local time. Setting Date to MinValue explicitly behaves the
                // same way.
                return (DateTime.MinValue != date) ? date : DateTime.Now;            
            }
            set { date = value; }
        }

        public string Customs
        {
            get { return customs; }
            set { customs = value; }
        }

        public string DateMotion
        {
            get { return dateMotion; }
            set { dateMotion = value; }
        }

        public string Motion
        {
            get { return motion; }
            set { motion = value; }
        }

        public string PartCount
        {
            get { return partCount; }
            set { partCount = value; }
        }

        public string PartUnits
        {
            get { return partUnits; }
            set { partUnits = value; }
        }

        public string PartNoID
        {
            get { return partNoID; }
            set { partNoID = value; }
        }

        public string PartDescription
        {
            get { return partDescription; }
            set { partDescription = value; }
        }

        public string PartUnitValue
        {
            get { return partUnitValue; }
            set { partUnitValue = value; }
        }

        public string PartAmount
        {
            get { return partAmount; }
            set { partAmount = value; }
        }

        public string IndexPredial
        {
            get { return indexPredial; }
            set { indexPredial = value; }
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Fills the data.
        /// </summary>
        /// <param name="readerInfo">The reader info.</param>
        public override void FillData(IDataReader readerInfo)
        {
            // A null or closed reader leaves the instance untouched. The caller must have moved
            // the reader onto a row first.
            if (readerInfo != null && !readerInfo.IsClosed)
            {
                this.DetailsID = (DBNull.Value == readerInfo["DetailsID"]) ? System.Guid.Empty : (System.Guid)readerInfo["DetailsID"];
                this.CFDID = (DBNull.Value == readerInfo["CFDID"]) ? System.Guid.Empty : (System.Guid)readerInfo["CFDID"];
                this.ProductCode = (DBNull.Value == readerInfo["ProductCode"]) ? String.Empty : (string)readerInfo["ProductCode"];
                this.UnitName = (DBNull.Value == readerInfo["UnitName"]) ? String.Empty : (string)readerInfo["UnitName"];
                // Count, PriceUnit, Discount and Amount must come back as boxed decimals; a float
                // or int column type fails the unboxing cast. DBNull becomes zero.
                this.Count = (DBNull.Value == readerInfo["Count"]) ? Decimal.Zero : (decimal)readerInfo["Count"];
                this.Description = (DBNull.Value == readerInfo["Description"]) ? String.Empty : (string)readerInfo["Description"];
                this.PriceUnit = (DBNull.Value == readerInfo["PriceUnit"]) ? Decimal.Zero : (decimal)readerInfo["PriceUnit"];
                this.Discount = (DBNull.Value == readerInfo["Discount"]) ? Decimal.Zero : (decimal)readerInfo["Discount"];
                // Short-circuit evaluation keeps the bool cast away from DBNull, which maps to
                // false.
                this.CauseIVA = ((DBNull.Value != readerInfo["CauseIVA"]) && (bool)readerInfo["CauseIVA"]);
                this.Amount = (DBNull.Value == readerInfo["Amount"]) ? Decimal.Zero : (decimal)readerInfo["Amount"];
                this.Comments = (DBNull.Value == readerInfo["Comments"]) ? String.Empty : (string)readerInfo["Comments"];
                this.LandTaxAccount = (DBNull.Value == readerInfo["LandTaxAccount"]) ? String.Empty : (string)readerInfo["LandTaxAccount"];
                this.NumberMotion = (DBNull.Value == readerInfo["NumberMotion"]) ? String.Empty : (string)readerInfo["NumberMotion"];
                // new DateTime() equals DateTime.MinValue, so a null Date is stored as MinValue
                // and later comes out of the getter as the current time. A non-null value must be
                // a boxed DateTime.
                this.Date = ((DBNull.Value != readerInfo["Date"])) ? (DateTime)readerInfo["Date"] : new DateTime();
                this.Customs = (DBNull.Value == readerInfo["Customs"]) ? String.Empty : (string)readerInfo["Customs"];

            }
        }

        #endregion
    }
}
