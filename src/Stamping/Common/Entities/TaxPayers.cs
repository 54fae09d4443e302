/*
 * Holds one taxpayer row: identity and address text, contact fields, a TownID, image bytes for
 * Logo and Seal, and certificate material in Password, Certificate, PrivateKey, HashCertificate,
 * HashKey and PFX. FillData copies twenty-two columns from the current record of an open data
 * reader. It then copies TownName, StateName and CountryName only when the query returns them.
 * Town and StateID are plain holders that neither the constructor nor FillData touches, so callers
 * must set them. The long constructor covers eighteen values and leaves City and the hash and PFX
 * fields at their defaults.
 */
using System;
using System.Data;

namespace Stamping.Common.Entities
{
    [Serializable]
    public class TaxPayers : EntityBase
    {
        private string rfc;
        private string socialReason;
        private string web;
        private string street;
        private string externalNumber;
        private string internalNumber;
        private string neighborhood;
        private string city;
        private int townID;
        private string zipCode;
        private string email;
        private string phone;
        private string fax;
        private byte[] logo;
        private byte[] seal;
        private string password;
        private string certificate;
        private string privateKey;
        private string senderSealNumber;
        private string hashCertificate;
        private string hashKey;
        private byte[] pfx;


        /// <summary>
        /// Filled only when the result set carries a TownName column; otherwise it keeps its
        /// previous value.
        /// </summary>
        private string townName;

        private string stateName;

        private string countryName;

        /// <summary>
        /// Object form of the town, kept apart from TownID; setting one does not update the other.
        /// </summary>
        private Towns town;

        /// <summary>
        /// FillData does not read this even though the row has a TownID, so it stays 0 unless a
        /// caller assigns it.
        /// </summary>
        private int stateID;

        public string TownName
        {
            get { return this.townName; }
            set { this.townName = value; }
        }

        public string StateName
        {
            get { return this.stateName; }
            set { this.stateName = value; }
        }

        public string CountryName
        {
            get { return this.countryName; }
            set { this.countryName = value; }
        }

        public Towns Town
        {
            get { return this.town; }
            set { this.town = value; }
        }

        public int StateID
        {
            get { return this.stateID; }
            set { this.stateID = value; }
        }


        public TaxPayers()
        {
        }

        /// <summary>
        /// Values are assigned through the properties in field order, with City, HashCertificate,
        /// HashKey and PFX left out; because most parameters are strings, two swapped arguments
        /// still compile.
        /// </summary>
        public TaxPayers(string _rfc, string _socialReason, string _web, string _street, string _externalNumber, string _internalNumber, string _neighborhood, int _townID, string _zipCode, string _email, string _phone, string _fax, byte[] _logo, byte[] _seal, string _password, string _certificate, string _privateKey, string _senderSealNumber)
        {
            RFC = _rfc;
            SocialReason = _socialReason;
            Web = _web;
            Street = _street;
            ExternalNumber = _externalNumber;
            InternalNumber = _internalNumber;
            Neighborhood = _neighborhood;
            TownID = _townID;
            ZipCode = _zipCode;
            Email = _email;
            Phone = _phone;
            Fax = _fax;
            Logo = _logo;
            Seal = _seal;
            Password = _password;
            Certificate = _certificate;
            PrivateKey = _privateKey;
            SenderSealNumber = _senderSealNumber;
        }

        public void Dispose()
        { }

        public string RFC
        {
            get { return rfc; }
            set { rfc = value; }
        }

        public string SocialReason
        {
            get { return socialReason; }
            set { socialReason = value; }
        }

        public string Web
        {
            get { return web; }
            set { web = value; }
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

        /// <summary>
        /// City has no constructor parameter; only FillData or a direct assignment sets it.
        /// </summary>
        public string City
        {
            get { return city; }
            set { city = value; }
        }

        public int TownID
        {
            get { return townID; }
            set { townID = value; }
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

        /// <summary>
        /// Logo, Seal and PFX hold raw bytes; the setter stores the array reference as given, so
        /// changes made through another reference show up here.
        /// </summary>
        public byte[] Logo
        {
            get { return logo; }
            set { logo = value; }
        }

        public byte[] Seal
        {
            get { return seal; }
            set { seal = value; }
        }

        public string Password
        {
            get { return password; }
            set { password = value; }
        }

        public string Certificate
        {
            get { return certificate; }
            set { certificate = value; }
        }

        public string PrivateKey
        {
            get { return privateKey; }
            set { privateKey = value; }
        }

        public string SenderSealNumber
        {
            get { return senderSealNumber; }
            set { senderSealNumber = value; }
        }

        public string HashCertificate
        {
            get { return this.hashCertificate; }
            set { this.hashCertificate = value; }
        }

        public string HashKey
        {
            get { return this.hashKey; }
            set { this.hashKey = value; }
        }

        public byte[] PFX
        {
            get { return this.pfx; }
            set { this.pfx = value; }
        }

        public override void FillData(IDataReader readerInfo)
        {
            // A null or closed reader turns the whole method into a no-op, so the caller gets no
            // sign that nothing was loaded.
            if (readerInfo != null && !readerInfo.IsClosed)
            {
                // All twenty-two of these columns are read by name without a presence check, so
                // every query that feeds this method must select them all; text columns map DBNull
                // to an empty string and TownID maps it to 0.
                RFC = readerInfo["RFC"] == System.DBNull.Value ? string.Empty : (string)readerInfo["RFC"];
                SocialReason = readerInfo["SocialReason"] == System.DBNull.Value ? string.Empty : (string)readerInfo["SocialReason"];
                Web = readerInfo["Web"] == System.DBNull.Value ? string.Empty : (string)readerInfo["Web"];
                Street = readerInfo["Street"] == System.DBNull.Value ? string.Empty : (string)readerInfo["Street"];
                ExternalNumber = readerInfo["ExternalNumber"] == System.DBNull.Value ? string.Empty : (string)readerInfo["ExternalNumber"];
                InternalNumber = readerInfo["InternalNumber"] == System.DBNull.Value ? string.Empty : (string)readerInfo["InternalNumber"];
                Neighborhood = readerInfo["Neighborhood"] == System.DBNull.Value ? string.Empty : (string)readerInfo["Neighborhood"];
                City = readerInfo["City"] == System.DBNull.Value ? string.Empty : (string)readerInfo["City"];
                // TownID must arrive as Int32; a smallint or bigint column would make the unboxing
                // cast throw.
                TownID = readerInfo["TownID"] == System.DBNull.Value ? 0 : (int)readerInfo["TownID"];
                ZipCode = readerInfo["ZipCode"] == System.DBNull.Value ? string.Empty : (string)readerInfo["ZipCode"];
                Email = readerInfo["Email"] == System.DBNull.Value ? string.Empty : (string)readerInfo["Email"];
                Phone = readerInfo["Phone"] == System.DBNull.Value ? string.Empty : (string)readerInfo["Phone"];
                Fax = readerInfo["Fax"] == System.DBNull.Value ? string.Empty : (string)readerInfo["Fax"];
                // Binary columns map DBNull to null rather than to an empty array, so code that
                // uses Logo, Seal and PFX must test for null first; a non-null value must be a
                // byte array for the cast to succeed.
                Logo = readerInfo["Logo"] == System.DBNull.Value ? null : (byte[])readerInfo["Logo"];
                Seal = readerInfo["Seal"] == System.DBNull.Value ? null : (byte[])readerInfo["Seal"];
                // Password, Certificate, PrivateKey and SenderSealNumber are copied as text
                // exactly as stored; no decoding or checking happens here.
                Password = readerInfo["Password"] == System.DBNull.Value ? string.Empty : (string)readerInfo["Password"];
                Certificate = readerInfo["Certificate"] == System.DBNull.Value ? string.Empty : (string)readerInfo["Certificate"];
                PrivateKey = readerInfo["PrivateKey"] == System.DBNull.Value ? string.Empty : (string)readerInfo["PrivateKey"];
                SenderSealNumber = readerInfo["SenderSealNumber"] == System.DBNull.Value ? string.Empty : (string)readerInfo["SenderSealNumber"];
                HashCertificate = readerInfo["HashCertificate"] == System.DBNull.Value ? string.Empty : (string)readerInfo["HashCertificate"];
                HashKey = readerInfo["HashKey"] == System.DBNull.Value ? string.Empty : (string)readerInfo["HashKey"];
                // PFX is read here but has no constructor parameter, so an object built by hand
                // has no PFX until it is set.
                PFX = readerInfo["PFX"] == System.DBNull.Value ? null : (byte[])readerInfo["PFX"];

                // The three name columns are optional; when one is missing from the result set,
                // its property keeps its earlier value instead of being reset, so an instance
                // reused across queries can show stale names.
                if(HasColumn(readerInfo,"TownName"))
                {
                    TownName = readerInfo["TownName"] == System.DBNull.Value ? string.Empty : (string)readerInfo["TownName"];
                }

                if (HasColumn(readerInfo, "StateName"))
                {
                    StateName = readerInfo["StateName"] == System.DBNull.Value ? string.Empty : (string)readerInfo["StateName"];
                }

                if (HasColumn(readerInfo, "CountryName"))
                {
                    CountryName = readerInfo["CountryName"] == System.DBNull.Value ? string.Empty : (string)readerInfo["CountryName"];
                }
            }
        }
    }
}
