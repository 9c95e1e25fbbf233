/*
 * Inserts three customers, passing each parameter value through EmptyZuDBNull or NullZuDBNull. It
 * then reads the customers back in Nr order, looking up each column's ordinal once through
 * GetFelderIndex and reading it with the DBGet... call that fits its type. The address from the
 * command line is put on DBTools before any connection is opened.
 */
using System;
using System.Collections.Generic;
using De.TaltaVik;
using Microsoft.Data.SqlClient;

namespace De.TaltaVik.Example
{
    /// <summary>
    /// Writes a few customers through the portal connection, reads them back with the DBGet... calls
    /// and prints the SQL literals that DBTools makes of one of them.
    /// Usage: dotnet run --project example/DBToolsExample -- 127.0.0.1,14330
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            DBTools.IP_MSSQLSERVER = args[0];
            using SqlConnection connection = DBTools.GetConnectionPortal("Kunden");
            // Dropping and recreating the table lets each run start empty; each column type
            // matches the reader used on it below: CHAR(6) for the padded code, DECIMAL for
            // DBGetRealDezimal, FLOAT for DBGetRealDouble and BIT for DBGetBool.
            new SqlCommand("DROP TABLE IF EXISTS Kunde; CREATE TABLE Kunde (Nr INT, Kuerzel CHAR(6), Name NVARCHAR(50), "
                + "Umsatz DECIMAL(12,2), Rabatt FLOAT, Seit DATETIME, Aktiv BIT)", connection).ExecuteNonQuery();

            // The third customer has a blank code and null in every other nullable field, so the
            // loop below prints what each reader gives for missing values.
            var kunden = new (int Nr, string? Kuerzel, string? Name, decimal? Umsatz, double? Rabatt, DateTime? Seit, bool? Aktiv)[]
            {
                (1, "MUE", "Müller GmbH", 12500.75m, 0.05, new DateTime(2019, 4, 1, 9, 30, 0), true),
                (2, "OBR", "O'Brien & Co ", 980.1m, 0.1, new DateTime(2021, 3, 5, 14, 7, 9), false),
                (3, " ", null, null, null, null, null),
            };
            foreach (var kunde in kunden)
            {
                SqlCommand insert = new SqlCommand("INSERT INTO Kunde VALUES (@Nr, @Kuerzel, @Name, @Umsatz, @Rabatt, @Seit, @Aktiv)", connection);
                insert.Parameters.AddWithValue("@Nr", kunde.Nr);
                // Every nullable value goes through EmptyZuDBNull or NullZuDBNull because a
                // parameter whose value is a plain null is not sent at all.
                insert.Parameters.AddWithValue("@Kuerzel", DBTools.EmptyZuDBNull(kunde.Kuerzel));
                insert.Parameters.AddWithValue("@Name", DBTools.EmptyZuDBNull(kunde.Name));
                insert.Parameters.AddWithValue("@Umsatz", DBTools.NullZuDBNull(kunde.Umsatz));
                insert.Parameters.AddWithValue("@Rabatt", DBTools.NullZuDBNull(kunde.Rabatt));
                insert.Parameters.AddWithValue("@Seit", DBTools.NullZuDBNull(kunde.Seit));
                insert.Parameters.AddWithValue("@Aktiv", DBTools.NullZuDBNull(kunde.Aktiv));
                insert.ExecuteNonQuery();
            }

            using (SqlDataReader reader = new SqlCommand("SELECT * FROM Kunde ORDER BY Nr", connection).ExecuteReader())
            {
                Dictionary<string, int> felder = DBTools.GetFelderIndex(reader);
                while (reader.Read())
                {
                    // The Kuerzel column is read twice: untrimmed, which keeps the CHAR(6) padding
                    // such as 'MUE   ', and as a single character.
                    Console.WriteLine(DBTools.DBGetInt(reader, felder["Nr"])
                        + " | Kürzel '" + DBTools.DBGetStringUnTrimmed(reader, felder["Kuerzel"]) + "' (" + DBTools.DBGetChar(reader, felder["Kuerzel"]) + ")"
                        + " | Name '" + DBTools.DBGetString(reader, felder["Name"], "(kein Name)") + "'"
                        + " | Umsatz " + DBTools.DBGetRealDezimal(reader, felder["Umsatz"])
                        + " | Rabatt " + DBTools.DBGetRealDouble(reader, felder["Rabatt"])
                        + " | Kunde seit '" + DBTools.DBGetDate(reader, felder["Seit"], 1) + "'"
                        + " | aktiv " + DBTools.DBGetBool(reader, felder["Aktiv"]));
                }
            }

            var zweiter = kunden[1];
            // The null-forgiving operators rely on the second customer having every field set.
            Console.WriteLine("Txt:      " + DBTools.Txt(zweiter.Name!));
            Console.WriteLine("Dat:      " + DBTools.Dat(zweiter.Seit!.Value));
            Console.WriteLine("DatTime:  " + DBTools.DatTime(zweiter.Seit.Value));
            Console.WriteLine("Dbl:      " + DBTools.Dbl(zweiter.Rabatt!.Value));
            Console.WriteLine("MakeDate(\"20210305\"): " + DBTools.MakeDate("20210305").ToString("d", DBTools.GermanCultureInfo));
        }
    }
}
