/*
 * Maps one office row onto a serializable entity: a Guid key, name, address and contact strings,
 * an int Town and two flags. FillData copies fifteen required columns from the reader's current
 * row, turning DBNull into Guid.Empty, String.Empty, 0 or false. It then reads TownName, StateName
 * and CountryName only if EntityBase.HasColumn finds them. Those three names are not constructor
 * parameters, so the full constructor leaves them null.
 */
using System;
using System.Data;

namespace Stamping.Common.Entities
{
    [Serializable]
    public class Offices : EntityBase 
    {
        #region Private Variables

        private System.Guid officeID;
        private string rfcid;
        private string name;
        private bool type;
        private string street;
        private string externalNumber;
        private string internalNumber;
        private string neighborhood;
        private string city;
        private int town;
        private string zipCode;
        private string email;
        private string phone;
        private string fax;
        private bool status;
        /// <summary>
        /// Filled only from optional reader columns or by a caller, so a fresh instance holds null
        /// here.
        /// </summary>
        private string townName;
        private string stateName;
        private string countryName;

        #endregion

        #region Contructors

        /// <summary>
        /// Basic Constructor  
        /// </summary>
        public Offices() { }

        /// <summary>
        /// Constructor whith all relevant field to the database table.
        /// </summary>
        public Offices(System.Guid _officeID, string _rfcid, string _name, bool _type, string _street, string _externalNumber, string _internalNumber, string _neighborhood, string _city, int _town, string _zipCode, string _email, string _phone, string _fax, bool _status)
        {
            this.OfficeID = _officeID;
            this.RFCID = _rfcid;
            this.Name = _name;
            this.Type = _type;
            this.Street = _street;
            this.ExternalNumber = _externalNumber;
            this.InternalNumber = _internalNumber;
            this.Neighborhood = _neighborhood;
            this.City = _city;
            this.Town = _town;
            this.ZipCode = _zipCode;
            this.Email = _email;
            this.Phone = _phone;
            this.Fax = _fax;
            this.Status = _status;
        }

        #endregion

        #region Public Methods

        public void Dispose()
        {
        }

        #endregion

        #region Public Properties

        public System.Guid OfficeID
        {
            get { return officeID; }
            set { officeID = value; }
        }

        public string RFCID
        {
            get { return rfcid; }
            set { rfcid = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public bool Type
        {
            get { return type; }
            set { type = value; }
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

        public string ZipCode
        {
            get { return zipCode; }
            set { zipCode = value; }
        }

        public string Email
        {
            get { return email; }
            set { email = value; }
        }

        public string Phone
        {
            get { return phone; }
            set { phone = value; }
        }

        public string Fax
        {
            get { return fax; }
            set { fax = value; }
        }

        public bool Status
        {
            get { return status; }
            set { status = value; }
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Fills the data.
        /// </summary>
        /// <param name="readerInfo">The reader info.</param>
        public override void FillData(IDataReader readerInfo)
        {
            // A null or closed reader leaves every property as it was. The reader must already be
            // advanced to a row, since FillData never calls Read.
            if (readerInfo != null && !readerInfo.IsClosed)
            {
                // Each of the fifteen columns through Status must be present, or the indexer
                // throws. In that case the properties assigned before it stay set and the rest are
                // unchanged.
                this.OfficeID = (DBNull.Value == readerInfo["OfficeID"]) ? System.Guid.Empty : (System.Guid)readerInfo["OfficeID"];
                this.RFCID = (DBNull.Value == readerInfo["RFCID"]) ? String.Empty : (string)readerInfo["RFCID"];
                this.Name = (DBNull.Value == readerInfo["Name"]) ? String.Empty : (string)readerInfo["Name"];
                // The && short-circuits, so the bool cast never sees DBNull. A null Type, like a
                // null Status below, reads as false.
                this.Type = ((DBNull.Value != readerInfo["Type"]) && (bool)readerInfo["Type"]);
                this.Street = (DBNull.Value == readerInfo["Street"]) ? String.Empty : (string)readerInfo["Street"];
                this.ExternalNumber = (DBNull.Value == readerInfo["ExternalNumber"]) ? String.Empty : (string)readerInfo["ExternalNumber"];
                this.InternalNumber = (DBNull.Value == readerInfo["InternalNumber"]) ? String.Empty : (string)readerInfo["InternalNumber"];
                this.Neighborhood = (DBNull.Value == readerInfo["Neighborhood"]) ? String.Empty : (string)readerInfo["Neighborhood"];
                this.City = (DBNull.Value == readerInfo["City"]) ? String.Empty : (string)readerInfo["City"];
                // Town unboxes only from Int32. DBNull gives 0, so a null and a stored 0 cannot be
                // told apart afterwards.
                this.Town = (DBNull.Value == readerInfo["Town"]) ? 0 :  (int)readerInfo["Town"];
                this.ZipCode = (DBNull.Value == readerInfo["ZipCode"]) ? String.Empty : (string)readerInfo["ZipCode"];
                this.Email = (DBNull.Value == readerInfo["Email"]) ? String.Empty : (string)readerInfo["Email"];
                this.Phone = (DBNull.Value == readerInfo["Phone"]) ? String.Empty : (string)readerInfo["Phone"];
                this.Fax = (DBNull.Value == readerInfo["Fax"]) ? String.Empty : (string)readerInfo["Fax"];
                this.Status = ((DBNull.Value != readerInfo["Status"]) && (bool)readerInfo["Status"]);

                // These name columns are read only when the result set includes them, and unlike
                // Customers there is no fallback to a Country column. When a column is absent, its
                // property keeps any earlier value, so reusing one instance across queries of
                // different shape can carry a name over. A present but null column resets the
                // property to String.Empty.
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
            }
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
        #endregion
    }
}
