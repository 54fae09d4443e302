/*
 * Holds one state row with an integer StateID, a Clave string, a Description and an integer
 * CountryID, set through the four-argument constructor or copied by FillData from the current
 * record of an open data reader.
 */
using System;
using System.Data;

namespace Stamping.Common.Entities
{
    [Serializable]
    public class States : EntityBase
    {
        private int stateID;
        private string clave;
        private string description;
        private int countryID;

        public States()
        {
        }

        public States(int _stateID,string _clave,string _description,int _countryID)
        {
            StateID = _stateID;
            Clave = _clave;
            Description = _description;
            CountryID = _countryID;
        }


        public void Dispose()
        { }

        public int StateID
        {
            get { return stateID; }
            set { stateID = value; }
        }

        public string Clave
        {
            get { return clave; }
            set { clave = value; }
        }

        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        public int CountryID
        {
            get { return countryID; }
            set { countryID = value; }
        }

        public override void FillData(IDataReader readerInfo)
        {
            // Nothing is read unless the reader is non-null and open; otherwise the object keeps
            // whatever values it already had.
            if (readerInfo != null && !readerInfo.IsClosed)
            {
                // All four columns are read by name without a presence check, so the result set
                // must contain each one; null IDs become 0 and null text becomes an empty string.
                StateID = readerInfo["StateID"] == System.DBNull.Value ? 0 : (int)readerInfo["StateID"];
                Clave = readerInfo["Clave"] == System.DBNull.Value ? string.Empty : (string)readerInfo["Clave"];
                Description = readerInfo["Description"] == System.DBNull.Value ? string.Empty : (string)readerInfo["Description"];
                CountryID = readerInfo["CountryID"] == System.DBNull.Value ? 0 : (int)readerInfo["CountryID"];
            }
        }
    }
}
