/*
 * Holds one customer row: a Guid key, a run of name, address, phone and email strings, int Town
 * and PriceID, a decimal Discounts and two flags. FillData reads twenty fixed columns without
 * condition. It then uses HasColumn from EntityBase to pick up TownName, StateName, CountryName, a
 * Country fallback and StateID only when the result set carries them. The TaxPayers, CustomerTown,
 * CustomerState and CustomerCountry references are never assigned in this class.
 */
using System;
using System.Data;

namespace Stamping.Common.Entities
{
    [Serializable]
    public class Customers : EntityBase
    {
        #region Private Variables

        private System.Guid customerID;
        private string rfcid;
        private string socialReason;
        private string rfc;
        private string street;
        private string externalNumber;
        private string internalNumber;
        private string neighborhood;
        private string zipCode;
        private string city;
        private int town;
        private string reference;
        private string phone1;
        private string phone2;
        private string phone3;
        private string email;
        private int priceID;
        private decimal discounts;
        private bool consult;
        private bool type;
        /// <summary>
        /// Neither constructor sets these four fields. On a fresh instance the names stay null and
        /// stateID stays 0 until FillData finds their optional columns or a caller sets them.
        /// </summary>
        private string townName;
        private string stateName;
        private string countryName;
        private int stateID;
        /// <summary>
        /// These references to related entities are assigned nowhere in this class, so they stay
        /// null unless set from outside.
        /// </summary>
        private TaxPayers taxPayers;
        private Towns customerTown;
        private States customerState;
        private Countries customerCountry;

        #endregion

        #region Contructors

        /// <summary>
        /// Basic Constructor  
        /// </summary>
        public Customers() { }

        /// <summary>
        /// Constructor whith all relevant field to the database table.
        /// </summary>
        public Customers(System.Guid _customerID, string _rfcid, string _socialReason, string _rfc, string _street, string _externalNumber, string _internalNumber, string _neighborhood, string _zipCode, string _city, int _town, string _reference, string _phone1, string _phone2, string _phone3, string _email, int _priceID, decimal _discounts, bool _consult, bool _type)
        {
            this.CustomerID = _customerID;
            this.RFCID = _rfcid;
            this.SocialReason = _socialReason;
            this.RFC = _rfc;
            this.Street = _street;
            this.ExternalNumber = _externalNumber;
            this.InternalNumber = _internalNumber;
            this.Neighborhood = _neighborhood;
            this.ZipCode = _zipCode;
            this.City = _city;
            this.Town = _town;
            this.Reference = _reference;
            this.Phone1 = _phone1;
            this.Phone2 = _phone2;
            this.Phone3 = _phone3;
            this.Email = _email;
            this.PriceID = _priceID;
            this.Discounts = _discounts;
            this.Consult = _consult;
            this.Type = _type;
        }

        #endregion

        #region Public Methods

        public void Dispose()
        {
        }

        #endregion

        #region Public Properties

        public System.Guid CustomerID
        {
            get { return customerID; }
            set { customerID = value; }
        }

        public string RFCID
        {
            get { return rfcid; }
            set { rfcid = value; }
        }

        public string SocialReason
        {
            get { return socialReason; }
            set { socialReason = value; }
        }

        public string RFC
        {
            get { return rfc; }
            set { rfc = value; }
        }

        public string Street
        {
            get { return street; }
            set { street = value; }
        }

        public string ExternalNumber
        {
            get { return externalNumber; }
            set { externalNumber = value; }
        }

        public string InternalNumber
        {
            get { return internalNumber; }
            set { internalNumber = value; }
        }

        public string Neighborhood
        {
            get { return neighborhood; }
            set { neighborhood = value; }
        }

        public string ZipCode
        {
            get { return zipCode; }
            set { zipCode = value; }
        }

        public string City
        {
            get { return city; }
            set { city = value; }
        }

        public int Town
        {
            get { return town; }
            set { town = value; }
        }

        public string Reference
        {
            get { return reference; }
            set { reference = value; }
        }

        public string Phone1
        {
            get { return phone1; }
            set { phone1 = value; }
        }

        public string Phone2
        {
            get { return phone2; }
            set { phone2 = value; }
        }

        public string Phone3
        {
            get { return phone3; }
            set { phone3 = value; }
        }

        public string Email
        {
            get { return email; }
            set { email = value; }
        }

        public int PriceID
        {
            get { return priceID; }
            set { priceID = value; }
        }

        public decimal Discounts
        {
            get { return discounts; }
            set { discounts = value; }
        }

        public bool Consult
        {
            get { return consult; }
            set { consult = value; }
        }

        public bool Type
        {
            get { return type; }
            set { type = value; }
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Fills the data.
        /// </summary>
        /// <param name="readerInfo">The reader info.</param>
        public override void FillData(IDataReader readerInfo)
        {
            // A null or closed reader leaves all properties as they were. Otherwise the reader
            // must be on a row.
            if (readerInfo != null && !readerInfo.IsClosed)
            {
                // The twenty columns from here through Type are mandatory. If any one is missing,
                // the indexer throws partway through, so the properties before it are already
                // overwritten and the rest keep their old values.
                this.CustomerID = (DBNull.Value == readerInfo["CustomerID"]) ? System.Guid.Empty : (System.Guid)readerInfo["CustomerID"];
                this.RFCID = (DBNull.Value == readerInfo["RFCID"]) ? String.Empty : (string)readerInfo["RFCID"];
                this.SocialReason = (DBNull.Value == readerInfo["SocialReason"]) ? String.Empty : (string)readerInfo["SocialReason"];
                this.RFC = (DBNull.Value == readerInfo["RFC"]) ? String.Empty : (string)readerInfo["RFC"];
                this.Street = (DBNull.Value == readerInfo["Street"]) ? String.Empty : (string)readerInfo["Street"];
                this.ExternalNumber = (DBNull.Value == readerInfo["ExternalNumber"]) ? String.Empty : (string)readerInfo["ExternalNumber"];
                this.InternalNumber = (DBNull.Value == readerInfo["InternalNumber"]) ? String.Empty : (string)readerInfo["InternalNumber"];
                this.Neighborhood = (DBNull.Value == readerInfo["Neighborhood"]) ? String.Empty : (string)readerInfo["Neighborhood"];
                this.ZipCode = (DBNull.Value == readerInfo["ZipCode"]) ? String.Empty : (string)readerInfo["ZipCode"];
                this.City = (DBNull.Value == readerInfo["City"]) ? String.Empty : (string)readerInfo["City"];
                // Town and PriceID unbox only from Int32, and Discounts only from decimal. DBNull
                // yields 0, so after loading, a null and a stored 0 cannot be told apart.
                this.Town = (DBNull.Value == readerInfo["Town"]) ? 0 :  (int)readerInfo["Town"];
                this.Reference = (DBNull.Value == readerInfo["Reference"]) ? String.Empty : (string)readerInfo["Reference"];
                this.Phone1 = (DBNull.Value == readerInfo["Phone1"]) ? String.Empty : (string)readerInfo["Phone1"];
                this.Phone2 = (DBNull.Value == readerInfo["Phone2"]) ? String.Empty : (string)readerInfo["Phone2"];
                this.Phone3 = (DBNull.Value == readerInfo["Phone3"]) ? String.Empty : (string)readerInfo["Phone3"];
                this.Email = (DBNull.Value == readerInfo["Email"]) ? String.Empty : (string)readerInfo["Email"];
                this.PriceID = (DBNull.Value == readerInfo["PriceID"]) ? 0 : (int)readerInfo["PriceID"];
                this.Discounts = (DBNull.Value == readerInfo["Discounts"]) ? Decimal.Zero : (decimal)readerInfo["Discounts"];
                // The && short-circuits, so the bool cast runs only on a non-null value. DBNull
                // gives false, which makes a null flag and a stored false look the same.
                this.Consult = ((DBNull.Value != readerInfo["Consult"]) && (bool)readerInfo["Consult"]);
                    this.Type = ((DBNull.Value != readerInfo["Type"]) && (bool)readerInfo["Type"]);

                // Each optional column is probed with HasColumn. When a column is absent, its
                // property keeps its prior value, which is null on a fresh instance. When it is
                // present but DBNull, the property becomes String.Empty.
                if (this.HasColumn(readerInfo, "TownName"))
                {
                    this.TownName = (DBNull.Value == readerInfo["TownName"]) ? String.Empty : (string)readerInfo["TownName"];
                }

                if (this.HasColumn(readerInfo, "StateName"))
                {
                    this.StateName = (DBNull.Value == readerInfo["StateName"]) ? String.Empty : (string)readerInfo["StateName"];
                }

                if (this.HasColumn(readerInfo, "CountryName"))
                {
                    this.CountryName = (DBNull.Value == readerInfo["CountryName"]) ? String.Empty : (string)readerInfo["CountryName"];
                }

                // Country is read only when CountryName is still null or empty after the step
                // above. For example, a query with a Country column but no CountryName column
                // leaves CountryName null, so Country fills it. A CountryName column holding
                // DBNull sets String.Empty, which also lets Country fill in. The test reads the
                // current property, so a non-empty value left from an earlier fill of the same
                // instance also skips this step.
                if ((CountryName == null || "" == CountryName) && this.HasColumn(readerInfo, "Country"))
                {
                    this.CountryName = (DBNull.Value == readerInfo["Country"]) ? String.Empty : (string)readerInfo["Country"];
                }

                // StateID unboxes only from Int32. Without the column it keeps its prior value,
                // which is 0 on a fresh instance.
                if (this.HasColumn(readerInfo, "StateID"))
                {
                    this.StateID = (DBNull.Value == readerInfo["StateID"]) ? 0 : (int)readerInfo["StateID"];
                }

            }
        }

        #endregion

        /// <summary>
        /// Sets only RFC. Every other field keeps its default: null for strings, Guid.Empty for the
        /// key, and 0 or false for the rest.
        /// </summary>
        public Customers(String _rfc) 
        {
            this.RFC = _rfc;
        }

        public String TownName
        {
            get { return townName; }
            set { townName = value; }
        }

        public String StateName
        {
            get { return stateName; }
            set { stateName = value; }
        }

        public String CountryName
        {
            get { return countryName; }
            set { countryName = value; }
        }

        public TaxPayers TaxPayers
        {
            get { return taxPayers; }
            set { taxPayers = value; }
        }

        public Towns CustomerTown
        {
            get { return customerTown; }
            set { customerTown = value; }
        }

        public States CustomerState
        {
            get { return customerState; }
            set { customerState = value; }
        }

        public Countries CustomerCountry
        {
            get { return customerCountry; }
            set { customerCountry = value; }
        }

        public int StateID
        {
            get { return stateID; }
            set { stateID = value; }
        }


    }
}
