/*
 * Maps one row, an int key plus code and name strings, onto a serializable entity. FillData copies
 * the named columns from an open reader's current row and turns DBNull into 0 or String.Empty, so
 * a loaded instance has no null strings. The full constructor stores whatever it is given, null
 * included.
 */
using System;
using System.Data;

namespace Stamping.Common.Entities
{
    [Serializable]
    public class Countries : EntityBase
    {
        #region Private Variables

        private int countryID;
        private string code;
        private string name;

        #endregion

        #region Contructors

        /// <summary>
        /// Basic Constructor  
        /// </summary>
        public Countries() { }

        /// <summary>
        /// Constructor whith all relevant field to the database table.
        /// </summary>
        public Countries(int _countryID, string _code, string _name)
        {
            this.CountryID = _countryID;
            this.Code = _code;
            this.Name = _name;
        }

        #endregion

        #region Public Methods

        public void Dispose()
        {
        }

        #endregion

        #region Public Properties

        public int CountryID
        {
            get { return countryID; }
            set { countryID = value; }
        }

        public string Code
        {
            get { return code; }
            set { code = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Fills the data.
        /// </summary>
        /// <param name="readerInfo">The reader info.</param>
        public override void FillData(IDataReader readerInfo)
        {
            // Does nothing on a null or closed reader, so the instance keeps its previous values.
            // The reader must already be on a row.
            if (readerInfo != null && !readerInfo.IsClosed)
            {
                // A non-null CountryID must come back as a boxed Int32; a bigint or smallint
                // column would fail the unboxing cast.
                this.CountryID = (DBNull.Value == readerInfo["CountryID"]) ? 0 : (int)readerInfo["CountryID"];
                this.Code = (DBNull.Value == readerInfo["Code"]) ? String.Empty : (string)readerInfo["Code"];
                this.Name = (DBNull.Value == readerInfo["Name"]) ? String.Empty : (string)readerInfo["Name"];

            }
        }

        #endregion

    }
}
