/*
 * Holds one town row with an integer TownID, a Description and an integer StateID; TaxPayers keeps
 * one in its Town property, and FillData copies the three columns from the current record of an
 * open reader.
 */
using System;
using System.Data;

namespace Stamping.Common.Entities
{
    [Serializable]
    public class Towns : EntityBase
    {
        private int townID;
        private string description;
        private int stateID;

        public Towns()
        {
        }

        public Towns(int _townID, string _description, int _stateID)
        {
            TownID = _townID;
            Description = _description;
            StateID = _stateID;
        }


        public void Dispose()
        { }

        public int TownID
        {
            get { return townID; }
            set { townID = value; }
        }

        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        public int StateID
        {
            get { return stateID; }
            set { stateID = value; }
        }

        public override void FillData(IDataReader readerInfo)
        {
            if (readerInfo != null && !readerInfo.IsClosed)
            {
                // TownID and StateID must arrive as Int32 for the unboxing casts; DBNull turns
                // into 0 and a null description into an empty string.
                TownID = readerInfo["TownID"] == System.DBNull.Value ? 0 : (int)readerInfo["TownID"];
                Description = readerInfo["Description"] == System.DBNull.Value ? string.Empty : (string)readerInfo["Description"];
                StateID = readerInfo["StateID"] == System.DBNull.Value ? 0 : (int)readerInfo["StateID"];
            }
        }
    }
}
