/*
 * Checks that entity FillData methods copy one IDataReader row into properties. Each test builds
 * an in-memory DataTable with the expected column names and types, then reads it back through a
 * DataTableReader. The asserts pin down how DBNull and absent columns come out: SocialReason comes
 * back as an empty string, a null byte-array column stays null, and properties with no column at
 * all (TownName, CountryName) stay null.
 */
using System;
using System.Data;
using Stamping.Common.Entities;
using Xunit;

namespace CFDStamp.Tests
{
    public class EntitiesTests
    {
        [Fact]
        public void TaxPayersLoadFromDataReaderWithNullsAndOptionalColumns()
        {
            var table = new DataTable();
            foreach (string c in new[] { "RFC", "SocialReason", "Web", "Street", "ExternalNumber", "InternalNumber", "Neighborhood", "City", "ZipCode",
                "Email", "Phone", "Fax", "Password", "Certificate", "PrivateKey", "SenderSealNumber", "HashCertificate", "HashKey", "StateName" })
                table.Columns.Add(c, typeof(string));
            table.Columns.Add("TownID", typeof(int));
            foreach (string c in new[] { "Logo", "Seal", "PFX" })
                table.Columns.Add(c, typeof(byte[]));
            // Only RFC, TownID, PFX and StateName are set; every other cell stays DBNull, and the
            // empty-string and null asserts below depend on that.
            DataRow row = table.NewRow();
            row["RFC"] = "AAA010101AAA";
            row["TownID"] = 7;
            row["PFX"] = new byte[] { 1, 2, 3 };
            row["StateName"] = "Jalisco";
            table.Rows.Add(row);

            var taxPayer = new TaxPayers();
            using (DataTableReader reader = table.CreateDataReader())
            {
                // FillData reads the current row, so Read must first move the reader onto the
                // single row.
                Assert.True(reader.Read());
                taxPayer.FillData(reader);
            }

            Assert.Equal("AAA010101AAA", taxPayer.RFC);
            Assert.Equal(7, taxPayer.TownID);
            Assert.Equal(new byte[] { 1, 2, 3 }, taxPayer.PFX);
            Assert.Equal(string.Empty, taxPayer.SocialReason);
            Assert.Null(taxPayer.Logo);
            Assert.Equal("Jalisco", taxPayer.StateName);
            Assert.Null(taxPayer.TownName);
        }

        [Fact]
        public void CustomerLoadsWithoutCountryColumns()
        {
            var table = new DataTable();
            table.Columns.Add("CustomerID", typeof(Guid));
            foreach (string c in new[] { "RFCID", "SocialReason", "RFC", "Street", "ExternalNumber", "InternalNumber", "Neighborhood", "ZipCode", "City",
                "Reference", "Phone1", "Phone2", "Phone3", "Email" })
                table.Columns.Add(c, typeof(string));
            table.Columns.Add("Town", typeof(int));
            table.Columns.Add("PriceID", typeof(int));
            table.Columns.Add("Discounts", typeof(decimal));
            table.Columns.Add("Consult", typeof(bool));
            table.Columns.Add("Type", typeof(bool));
            // The row is added empty and filled afterwards; every cell except RFC stays DBNull,
            // including the Guid, int, decimal and bool columns.
            table.Rows.Add(table.NewRow());
            table.Rows[0]["RFC"] = "BBB010101BBB";

            var customer = new Customers("");
            using (DataTableReader reader = table.CreateDataReader())
            {
                Assert.True(reader.Read());
                customer.FillData(reader);
            }

            Assert.Equal("BBB010101BBB", customer.RFC);
            // No country column exists in the table, so FillData has to tolerate the missing
            // column and leave CountryName null.
            Assert.Null(customer.CountryName);
        }
    }
}
