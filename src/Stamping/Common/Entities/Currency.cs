/*
 * Represents a row with an int key, a name and a Siglas string, loaded either through the full
 * constructor or by FillData from a data reader. Reading turns DBNull into 0 or String.Empty, so
 * only the constructor path can leave the strings null.
 */
using System;
using System.Data;

namespace Stamping.Common.Entities
{
    [Serializable]
    public class Currency : EntityBase
    {
        #region Private Variables

        private int currencyID;
        private string name;
        private string siglas;


        #endregion

        #region Contructors

        /// <summary>
        /// Basic Constructor  
        /// </summary>
        public Currency() { }

        /// <summary>
        /// Constructor whith all relevant field to the database table.
        /// </summary>
        public Currency(int _currencyID, string _name, string _siglas)
        {
            this.CurrencyID = _currencyID;
            this.Name = _name;
            this.Siglas = _siglas;
        }

        #endregion

        #region Public Methods

        public void Dispose()
        {
        }

        #endregion

        #region Public Properties

        public int CurrencyID
        {
            get { return currencyID; }
            set { currencyID = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string Siglas
        {
            get { return siglas; }
            set { siglas = value; }
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Fills the data.
        /// </summary>
        /// <param name="readerInfo">The reader info.</param>
        public override void FillData(IDataReader readerInfo)
        {
            // A null or closed reader makes FillData a no-op. It never calls Read itself, so the
            // caller must advance the reader before each call.
            if (readerInfo != null && !readerInfo.IsClosed)
            {
                // All three columns are needed by name, and a missing one makes the indexer throw.
                // CurrencyID unboxes only from an Int32 value, and DBNull gives 0.
                this.CurrencyID = (DBNull.Value == readerInfo["CurrencyID"]) ? 0 : (int)readerInfo["CurrencyID"];
                this.Name = (DBNull.Value == readerInfo["Name"]) ? String.Empty : (string)readerInfo["Name"];
                this.Siglas = (DBNull.Value == readerInfo["Siglas"]) ? String.Empty : (string)readerInfo["Siglas"];

            }
        }

        #endregion

    }
}
