/*
 * Runs DBTools against an in-process TdsServer, covering the catalog choice, GetFelderIndex and
 * every DBGet... reader on a two-row table whose second row holds no values. ReadKunden rebuilds
 * that table on each call and returns an open reader whose connection closes with it, so each test
 * can hold it in a using. The server keeps one in-memory database per catalog for the whole run,
 * so tables written in one test stay visible to the others.
 */
using System;
using System.Collections.Generic;
using System.Data;
using De.TaltaVik;
using Microsoft.Data.SqlClient;
using SqlServerStandIn;
using Xunit;

namespace De.TaltaVik.Tests
{
    /// <summary>
    /// Every test that reads or sets DBTools.IP_MSSQLSERVER stays in this class, since xunit
    /// runs test classes in parallel. It points the library at an in-process SQL Server stand-in.
    /// </summary>
    public class DbServerTests
    {
        /// <summary>
        /// Port 0 lets the system pick a free port; the server is static, so it starts once and is
        /// shared by every test in the class.
        /// </summary>
        private static readonly TdsServer Server = new TdsServer(0);
        private static readonly DateTime Datum = new DateTime(2021, 3, 5, 14, 7, 9);

        public DbServerTests()
        {
            // xunit builds a new instance for each test, so the address is set again before every
            // one.
            DBTools.IP_MSSQLSERVER = "127.0.0.1," + Server.Port;
        }

        // Fills the table Kunde in AGENT2 with one row of values and one of NULLs, and reads both, in that order.
        private static SqlDataReader ReadKunden()
        {
            SqlConnection connection = DBTools.GetConnectionPortal("kunden");
            new SqlCommand("DROP TABLE IF EXISTS Kunde; CREATE TABLE Kunde (Name CHAR(10), Vorname NVARCHAR(50), Betrag DECIMAL(12,4), Faktor FLOAT, "
                + "Anzahl INT, Klein SMALLINT, Stufe TINYINT, Gross BIGINT, Datum DATETIME, Aktiv BIT)", connection).ExecuteNonQuery();
            // The second row starts as ten nulls and then gets a two-blank Name, which the tests
            // expect EmptyZuDBNull to store as NULL.
            object?[][] rows = { new object?[] { "Müller", "Anna", 9876.5432m, 2.5, 42, (short)-7, (byte)200, 9000000000L, Datum, true }, new object?[10] };
            rows[1][0] = "  ";
            foreach (object?[] row in rows)
            {
                SqlCommand insert = new SqlCommand("INSERT INTO Kunde VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)", connection);
                for (int index = 0; index < row.Length; index++)
                {
                    // The first two columns are text and go through EmptyZuDBNull; the cast lets
                    // the nulls of the second row through as null strings.
                    insert.Parameters.AddWithValue("@p" + index, index < 2 ? DBTools.EmptyZuDBNull((string?)row[index]) : DBTools.NullZuDBNull(row[index]));
                }
                insert.ExecuteNonQuery();
            }
            // Sorting by Anzahl descending puts 42 before NULL, because NULL sorts lowest, which
            // fixes the row order the tests rely on.
            return new SqlCommand("SELECT * FROM Kunde ORDER BY Anzahl DESC", connection).ExecuteReader(CommandBehavior.CloseConnection);
        }

        [Fact]
        public void KassenSystemCatalogFollowsTheLocation()
        {
            // Locations 0 and 1 share a catalog, 2 and 3 get a number suffix and 9 gets the test
            // catalog.
            foreach ((int standort, string catalog) in new[] { (0, "KassenSystem"), (1, "KassenSystem"), (2, "KassenSystem2"), (3, "KassenSystem3"), (9, "KassenSystemTest") })
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(DBTools.ConnectionStringKassenSystem(standort));
                Assert.Equal(catalog, builder.InitialCatalog);
                Assert.Equal(DBTools.IP_MSSQLSERVER, builder.DataSource);
            }
        }

        [Fact]
        public void GetConnectionPortalOpensTheDatabaseOfTheFormSuffix()
        {
            // No suffix opens AGENT2, _ic opens AGENT3 and any other suffix opens AGENT_TEST,
            // while the bare name ic throws.
            foreach ((string formName, string catalog) in new[] { ("kunden", "AGENT2"), ("kunden_ic", "AGENT3"), ("kunden_xx", "AGENT_TEST") })
            {
                using SqlConnection connection = DBTools.GetConnectionPortal(formName);
                Assert.Equal(ConnectionState.Open, connection.State);
                Assert.Equal(catalog, connection.Database);
            }
            Assert.Throws<ArgumentOutOfRangeException>(() => DBTools.GetConnectionPortal("ic"));
        }

        [Fact]
        public void GetFelderIndexMapsEachNameAndThrowsOnADuplicate()
        {
            using SqlConnection connection = DBTools.GetConnectionPortal("kunden");
            using (SqlDataReader reader = new SqlCommand("SELECT 1 AS Nr, 'x' AS Name", connection).ExecuteReader())
            {
                Assert.Equal(new Dictionary<string, int> { ["Nr"] = 0, ["Name"] = 1 }, DBTools.GetFelderIndex(reader));
            }
            using (SqlDataReader reader = new SqlCommand("SELECT 1 AS Nr, 2 AS Nr", connection).ExecuteReader())
            {
                // Two columns named Nr must make GetFelderIndex throw rather than keep one of
                // them.
                Assert.Throws<ArgumentException>(() => DBTools.GetFelderIndex(reader));
            }
        }

        [Fact]
        public void TextReadersTrimOrKeepPaddingAndFallBackOnNull()
        {
            using SqlDataReader reader = ReadKunden();
            Dictionary<string, int> felder = DBTools.GetFelderIndex(reader);
            reader.Read();
            Assert.Equal("Müller", DBTools.DBGetString(reader, felder["Name"]));
            // Name is CHAR(10), so the untrimmed read keeps four padding blanks after the six
            // letters of Müller.
            Assert.Equal("Müller    ", DBTools.DBGetStringUnTrimmed(reader, felder["Name"]));
            Assert.Equal('A', DBTools.DBGetChar(reader, felder["Vorname"]));
            reader.Read();
            // The blank Name was stored as NULL, so DBGetString without a fallback gives null and
            // DBGetChar gives a space.
            Assert.Null(DBTools.DBGetString(reader, felder["Name"]));
            Assert.Equal("-", DBTools.DBGetStringUnTrimmed(reader, felder["Vorname"], "-"));
            Assert.Equal(' ', DBTools.DBGetChar(reader, felder["Vorname"]));
        }

        [Fact]
        public void NumberReadersReadEachColumnTypeAndFallBackOnNull()
        {
            using SqlDataReader reader = ReadKunden();
            Dictionary<string, int> felder = DBTools.GetFelderIndex(reader);
            reader.Read();
            // DECIMAL(12,4) holds 9876.5432 exactly, so the double, Dezimal and decimal readers
            // all give that value.
            Assert.Equal(9876.5432, DBTools.DBGetDouble(reader, felder["Betrag"]));
            Assert.Equal(9876.5432, DBTools.DBGetDezimal(reader, felder["Betrag"]));
            Assert.Equal(9876.5432m, DBTools.DBGetRealDezimal(reader, felder["Betrag"]));
            Assert.Equal(2.5, DBTools.DBGetRealDouble(reader, felder["Faktor"]));
            Assert.Equal(42, DBTools.DBGetInt(reader, felder["Anzahl"]));
            Assert.Equal(-7, DBTools.DBGetShort(reader, felder["Klein"]));
            Assert.Equal(200, DBTools.DBGetByteAsInt(reader, felder["Stufe"]));
            // 9000000000 is beyond int.MaxValue, which is why Gross is BIGINT and is read with
            // DBGetLong.
            Assert.Equal(9000000000L, DBTools.DBGetLong(reader, felder["Gross"]));
            reader.Read();
            // The last argument is the value given for NULL; without it, the number readers give
            // 0.
            Assert.Equal(-1, DBTools.DBGetDouble(reader, felder["Betrag"], -1));
            Assert.Equal(0, DBTools.DBGetDezimal(reader, felder["Betrag"]));
            Assert.Equal(0m, DBTools.DBGetRealDezimal(reader, felder["Betrag"]));
            Assert.Equal(0, DBTools.DBGetRealDouble(reader, felder["Faktor"]));
            Assert.Equal(0, DBTools.DBGetInt(reader, felder["Anzahl"]));
            Assert.Equal(0, DBTools.DBGetShort(reader, felder["Klein"]));
            Assert.Equal(0, DBTools.DBGetByteAsInt(reader, felder["Stufe"]));
            Assert.Equal(0, DBTools.DBGetLong(reader, felder["Gross"]));
        }

        [Fact]
        public void DateReadersGiveGermanFormatsAndFallBackOnNull()
        {
            using SqlDataReader reader = ReadKunden();
            int datum = DBTools.GetFelderIndex(reader)["Datum"];
            reader.Read();
            Assert.Equal(Datum, DBTools.DBGetDate(reader, datum));
            // Mode 1 gives the short German date and mode 2 the long one with weekday; on NULL
            // both give an empty string, while the plain call gives DateTime.MinValue.
            Assert.Equal("05.03.2021", DBTools.DBGetDate(reader, datum, 1));
            Assert.Equal("Freitag, 5. März 2021", DBTools.DBGetDate(reader, datum, 2));
            Assert.Equal(Datum, DBTools.DBGetDateNullIfMin(reader, datum));
            Assert.Equal(Datum.ToShortDateString(), DBTools.DBGetDateEmptyIfMin(reader, datum));
            Assert.Equal(Datum, DBTools.DBGetTimeStamp(reader, datum));
            reader.Read();
            Assert.Equal(DateTime.MinValue, DBTools.DBGetDate(reader, datum));
            Assert.Equal("", DBTools.DBGetDate(reader, datum, 1));
            Assert.Null(DBTools.DBGetDateNullIfMin(reader, datum));
            Assert.Equal("", DBTools.DBGetDateEmptyIfMin(reader, datum));
            Assert.Equal(DateTime.MinValue, DBTools.DBGetTimeStamp(reader, datum));
        }

        [Fact]
        public void BoolReaderReadsBitAndGivesFalseOnNull()
        {
            using SqlDataReader reader = ReadKunden();
            int aktiv = DBTools.GetFelderIndex(reader)["Aktiv"];
            reader.Read();
            Assert.True(DBTools.DBGetBool(reader, aktiv));
            reader.Read();
            Assert.False(DBTools.DBGetBool(reader, aktiv));
        }

        [Fact]
        public void ReadersThrowOnAFloatForADecimalAndOnEmptyText()
        {
            using SqlConnection connection = DBTools.GetConnectionPortal("kunden");
            using SqlDataReader reader = new SqlCommand("SELECT 2.5E0 AS Faktor, '' AS Leer", connection).ExecuteReader();
            reader.Read();
            // 2.5E0 is a float, not a decimal, so DBGetDouble fails with InvalidCastException;
            // DBGetChar on an empty string fails with IndexOutOfRangeException.
            Assert.Throws<InvalidCastException>(() => DBTools.DBGetDouble(reader, 0));
            Assert.Throws<IndexOutOfRangeException>(() => DBTools.DBGetChar(reader, 1));
        }
    }
}
