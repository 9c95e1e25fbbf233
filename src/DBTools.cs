/*
 * Static helpers for talking to SQL Server through SqlClient: they turn values into SQL literal
 * text for command strings built by concatenation, read typed column values from a SqlDataReader
 * with a fixed fallback for NULL, and build connection strings for several catalogs and locations.
 * The class holds no instance state. The shared state is the server host field, the location codes
 * and one cached de-DE culture. Every connection string method rebuilds its string from the host
 * field on each call. GetConnectionPortal picks one of the portal strings by a suffix of the form
 * name and hands back a connection that is already open.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.Text;

namespace De.TaltaVik
{
    public class DBTools
    {
        #region Felder
        
        /// <summary>
        /// Location codes read by StandortOhne0 and ConnectionStringKassenSystem. They are writable
        /// static fields, not constants. Aachen and Würselen share the value 1, so comparing a code
        /// against either one matches both.
        /// </summary>
        public static int STANDORT_UNBEKANNT = 0;
        public static int STANDORT_AACHEN = 1;
        public static int STANDORT_WUERSELEN = 1;
        public static int STANDORT_NEU_ULM = 2;
        public static int STANDORT_LADBERGEN = 3;
        
        /// <summary>
        /// Host used in most connection strings below. Because each method concatenates it at call
        /// time, assigning a new value affects every connection string built afterward.
        /// </summary>
        public static string IP_MSSQLSERVER = "sql01.intra.example";
        #endregion
        #region Properties
        
        /// <summary>
        /// Exposes the same de-DE culture that the format overload of DBGetDate uses.
        /// </summary>
        public static System.Globalization.CultureInfo GermanCultureInfo
        {
            get { return germanCultureInfo; }
        }
        #endregion
        #region SQLBefehle vorbereiten
        
        /// <summary>
        /// Doubles each single quote before trimming and then wraps the result in quotes, so "
        /// O'Neil " becomes 'O''Neil' with the doubled quote inside. Null or empty input yields a
        /// pair of quotes with nothing between them. The result already carries its quotes, so
        /// callers must not add their own.
        /// </summary>
        public static string Txt(string text)
        {
            System.Text.StringBuilder ausgabe = new System.Text.StringBuilder("'");
            if (!string.IsNullOrEmpty(text))
            {
                text = text.Replace("'", "''");
                ausgabe.Append(text.Trim());
            }
            ausgabe.Append("'");

            return ausgabe.ToString();
        }
        /// <summary>
        /// Maps each column name of the current result set to its ordinal, for use with the
        /// index-based DBGet helpers. The dictionary uses the default case-sensitive comparer. Two
        /// columns with the same name make Add throw an ArgumentException.
        /// </summary>
        public static Dictionary<string, int> GetFelderIndex(SqlDataReader reader)
        {
            Dictionary<string, int> felder = new Dictionary<string, int>();
            for (int index = 0; index < reader.FieldCount; index++)
            {
                string? feldName = reader.GetName(index);
                felder.Add(feldName, index);
            }
            return felder;
        }
        /// <summary>
        /// Works like Txt, but every character outside the range '!' to '}' is replaced by an
        /// underscore first. Spaces, tabs, '~' and letters such as umlauts are all replaced.
        /// </summary>
        public static string TxtRemoveSpecialCharsForSQL(string text)
        {
            System.Text.StringBuilder ausgabe = new System.Text.StringBuilder("'");
            if (!string.IsNullOrEmpty(text))
            {
                text = text.Replace("'", "''");
                System.Text.StringBuilder zw = new System.Text.StringBuilder();
                for (int index = 0; index < text.Length; index++)
                {
                    char zeichen = text[index];
                    // Example: "a b~" becomes "a_b_". Spaces have already turned into underscores
                    // here, so the later Trim only removes nothing or other whitespace. The
                    // apostrophe lies inside the range, so the doubled quotes survive.
                    if (zeichen < '!' || zeichen > '}')
                    {
                        zeichen = '_';
                    }
                    zw.Append(zeichen);
                }

                ausgabe.Append(zw.ToString().Trim());
            }
            ausgabe.Append("'");

            return ausgabe.ToString();
        }
        /// <summary>
        /// Produces a quoted day-month-year literal with a four-digit year. In .NET custom formats
        /// the dashes are literal characters, so the current culture's date separator does not
        /// change them.
        /// </summary>
        public static string Dat(System.DateTime date)
        {
            System.Text.StringBuilder ausgabe = new System.Text.StringBuilder("'");
            ausgabe.Append(date.ToString("dd-MM-yyyy"));
            ausgabe.Append("'");
            return ausgabe.ToString();
        }
        /// <summary>
        /// Same shape as Dat, with a 24-hour time appended because of HH.
        /// </summary>
        public static string DatTime(System.DateTime date)
        {
            System.Text.StringBuilder ausgabe = new System.Text.StringBuilder("'");
            ausgabe.Append(date.ToString("dd-MM-yyyy HH:mm:ss"));
            ausgabe.Append("'");
            return ausgabe.ToString();
        }
        /// <summary>
        /// ToString uses the current culture. Swapping the comma for a dot gives a SQL-style
        /// decimal point, so 3.5 under a German culture turns "3,5" into "3.5". No quotes are
        /// added, so the value goes into the statement as a bare number.
        /// </summary>
        public static string Dbl(double zahl)
        {
            System.Text.StringBuilder ausgabe = new System.Text.StringBuilder();
            string strZahl = zahl.ToString();
            strZahl = strZahl.Replace(',', '.');
            ausgabe.Append(strZahl);
            return ausgabe.ToString();
        }
        /// <summary>
        /// Parses the text with the current culture and then formats it like the double overload.
        /// Null text converts to 0. Any parse failure is caught and also leaves 0, so "abc" and "0"
        /// give the same output.
        /// </summary>
        public static string Dbl(string text)
        {
            double zahl = 0;
            try
            {
                zahl = Convert.ToDouble(text);
            }
            catch (Exception ex)
            {
            }
            System.Text.StringBuilder ausgabe = new System.Text.StringBuilder();
            string strZahl = zahl.ToString();
            strZahl = strZahl.Replace(',', '.');
            ausgabe.Append(strZahl);
            return ausgabe.ToString();
        }
        #endregion
        #region SQLBefehle auslesen
        
        /// <summary>
        /// Returns the trimmed column text, or nullValue when the column is DB NULL, which is null
        /// unless the caller passes something else. GetString requires a character column.
        /// </summary>
        public static string DBGetString(SqlDataReader reader, int index, string? nullValue = null)
        {
            string ausgabe = nullValue;
            if (!reader.IsDBNull(index))
            {
                ausgabe = reader.GetString(index).Trim();
            }

            return ausgabe;
        }
        /// <summary>
        /// Same as DBGetString but keeps leading and trailing whitespace.
        /// </summary>
        public static string DBGetStringUnTrimmed(SqlDataReader reader, int index, string? nullValue = null)
        {
            string ausgabe = nullValue;
            if (!reader.IsDBNull(index))
            {
                ausgabe = reader.GetString(index);
            }

            return ausgabe;
        }
        /// <summary>
        /// Returns the first character of a string column, or a space when the column is NULL.
        /// </summary>
        public static char DBGetChar(SqlDataReader reader, int index)
        {
            char ausgabe = ' ';
            if (!reader.IsDBNull(index))
            {
                string zw = reader.GetString(index);
                ausgabe = zw.ToCharArray()[0];
            }

            return ausgabe;
        }
        /// <summary>
        /// Reads the column with GetDecimal, so it must be decimal, numeric or money. The value is
        /// then converted to double, which can lose digits. DBGetDezimal below does exactly the
        /// same.
        /// </summary>
        public static double DBGetDouble(SqlDataReader reader, int index, double nullValue = 0)
        {
            double ausgabe = nullValue;
            if (!reader.IsDBNull(index))
            {
                ausgabe = Convert.ToDouble(reader.GetDecimal(index));
            }
            return ausgabe;
        }
        public static double DBGetDezimal(SqlDataReader reader, int index, double nullValue = 0)
        {
            double ausgabe = nullValue;
            if (!reader.IsDBNull(index))
            {
                ausgabe = Convert.ToDouble(reader.GetDecimal(index));
            }
            return ausgabe;
        }
        /// <summary>
        /// Keeps the full decimal value, with no conversion to double.
        /// </summary>
        public static decimal DBGetRealDezimal(SqlDataReader reader, int index, decimal nullValue = 0)
        {
            decimal ausgabe = nullValue;
            if (!reader.IsDBNull(index))
            {
                ausgabe = reader.GetDecimal(index);
            }
            return ausgabe;
        }
        /// <summary>
        /// Uses GetDouble, so the column must be a SQL float. A decimal column throws
        /// InvalidCastException here; use DBGetDouble for those.
        /// </summary>
        public static double DBGetRealDouble(SqlDataReader reader, int index, double nullValue = 0)
        {
            double ausgabe = nullValue;
            if (!reader.IsDBNull(index))
            {
                ausgabe = reader.GetDouble(index);
            }
            return ausgabe;
        }
        /// <summary>
        /// Expects an int column; NULL gives nullValue, which is 0 by default.
        /// </summary>
        public static int DBGetInt(SqlDataReader reader, int index, int nullValue = 0)
        {
            int ausgabe = nullValue;
            if (!reader.IsDBNull(index))
            {
                ausgabe = reader.GetInt32(index);
            }
            return ausgabe;
        }
        /// <summary>
        /// Reads a smallint and widens it to int.
        /// </summary>
        public static int DBGetShort(SqlDataReader reader, int index, int nullValue = 0)
        {
            int ausgabe = nullValue;
            if (!reader.IsDBNull(index))
            {
                ausgabe = reader.GetInt16(index);
            }
            return ausgabe;
        }
        /// <summary>
        /// Reads a tinyint as int. NULL always yields 0, with no override.
        /// </summary>
        public static int DBGetByteAsInt(SqlDataReader reader, int index)
        {
            int ausgabe = 0;
            if (!reader.IsDBNull(index))
            {
                ausgabe = reader.GetByte(index);
            }
            return ausgabe;
        }
        /// <summary>
        /// Expects a bigint column.
        /// </summary>
        public static long DBGetLong(SqlDataReader reader, int index, long nullValue = 0)
        {
            long ausgabe = nullValue;
            if (!reader.IsDBNull(index))
            {
                ausgabe = reader.GetInt64(index);
            }
            return ausgabe;
        }
        /// <summary>
        /// Returns DateTime.MinValue for NULL, so callers test against MinValue rather than null.
        /// </summary>
        public static DateTime DBGetDate(SqlDataReader reader, int index)
        {
            DateTime ausgabe = DateTime.MinValue;
            if (!reader.IsDBNull(index))
            {
                ausgabe = reader.GetDateTime(index);
            }
            return ausgabe;
        }
        /// <summary>
        /// Returns null for DB NULL and a boxed DateTime otherwise. The value is never compared
        /// with MinValue.
        /// </summary>
        public static object? DBGetDateNullIfMin(SqlDataReader reader, int index)
        {
            object? ausgabe = null;
            if (!reader.IsDBNull(index))
            {
                ausgabe = reader.GetDateTime(index);
            }
            return ausgabe;
        }
        /// <summary>
        /// Empty string for NULL. Otherwise ToShortDateString formats with the thread's current
        /// culture, not the German one.
        /// </summary>
        public static string DBGetDateEmptyIfMin(SqlDataReader reader, int index)
        {
            string ausgabe = "";
            if (!reader.IsDBNull(index))
            {
                ausgabe = reader.GetDateTime(index).ToShortDateString();
            }
            return ausgabe;
        }
        /// <summary>
        /// dateFormat 1 gives the German short pattern (dd.MM.yyyy). Any other value gives the long
        /// pattern with weekday and month name. NULL yields an empty string.
        /// </summary>
        public static string DBGetDate(SqlDataReader reader, int index, int dateFormat)
        {
            string ausgabe = "";
            if (!reader.IsDBNull(index))
            {
                DateTime zwDate = reader.GetDateTime(index);
                switch (dateFormat)
                {
                    case 1:
                        ausgabe = zwDate.ToString("d", germanCultureInfo);
                        break;
                    default:
                        ausgabe = zwDate.ToString("D", germanCultureInfo);
                        break;
                }
            }
            return ausgabe;
        }
        /// <summary>
        /// Behaves the same as the two-argument DBGetDate.
        /// </summary>
        public static DateTime DBGetTimeStamp(SqlDataReader reader, int index)
        {
            DateTime ausgabe = DateTime.MinValue;
            if (!reader.IsDBNull(index))
            {
                ausgabe = reader.GetDateTime(index);
            }
            return ausgabe;
        }
        /// <summary>
        /// Reads a bit column; NULL counts as false.
        /// </summary>
        public static bool DBGetBool(SqlDataReader reader, int index)
        {
            bool ausgabe = false;
            if (!reader.IsDBNull(index))
            {
                ausgabe = reader.GetBoolean(index);
            }
            return ausgabe;
        }
        /// <summary>
        /// Takes the year from characters 0 to 3, the month from 4 to 5 and the day from 6 to 7.
        /// Characters after the eighth are ignored. Null, short or non-numeric input, or an
        /// impossible date such as month 13, lands in the catch and returns DateTime.MinValue.
        /// </summary>
        public static DateTime MakeDate(string YYYYMMDD)
        {
            DateTime ausgabe = new DateTime();
            try
            {
                int year = Convert.ToInt32(YYYYMMDD.Substring(0, 4));
                int month = Convert.ToInt32(YYYYMMDD.Substring(4, 2));
                int day = Convert.ToInt32(YYYYMMDD.Substring(6, 2));
                ausgabe = new DateTime(year, month, day);
            }
            catch (Exception ex)
            {
                ausgabe = DateTime.MinValue;
            }
            return ausgabe;
        }
        #endregion
        #region SQLConnection herstellung
        
        /// <summary>
        /// Returns the same string as ConnectionStringPortal.
        /// </summary>
        public static string ConnectionStringAnmeldung()
        {
            string ausgabe = "Data Source=" + IP_MSSQLSERVER + ";Initial Catalog=AGENT2;User Id=LA;Password=<password>;";
            return ausgabe;
        }
        public static string ConnectionStringAS400()
        {
            string ausgabe = "DataSource=172.16.4.1;userid=PMMVIEWS;password=<password>;LibraryList=YLBZPR.V3";
            return ausgabe;
        }
        public static string ConnectionStringAS400ODBC()
        {
            string ausgabe = "DSN=CyvatiaStammdatenODBC;Uid=PMMVIEWS;Pwd=<password>;";
            return ausgabe;
        }
        public static string ConnectionStringPortal()
        {
            string ausgabe = "Data Source=" + IP_MSSQLSERVER + ";Initial Catalog=AGENT2;User Id=LA;Password=<password>;";
            return ausgabe;
        }
        /// <summary>
        /// Maps location 0 to 1 and passes every other value through unchanged.
        /// </summary>
        public static int StandortOhne0(int standort)
        {
            if (standort == 0)
            {
                standort = 1;
            }
            return standort;
        }
        /// <summary>
        /// Picks the catalog by location code. 0 is first mapped to 1. Codes 2 and 3 have their own
        /// catalogs and 9 selects a test catalog. Every other code, including 1 and negatives,
        /// falls to the default catalog. In these strings Connection Timeout is counted in seconds.
        /// </summary>
        public static string ConnectionStringKassenSystem(int standort)
        {
            string ausgabe = null;
            if (standort == 0)
            {
                standort = StandortOhne0(standort);
            }
            switch (standort)
            {
                case 2:
                    ausgabe = "Data Source=" + IP_MSSQLSERVER + ";Initial Catalog=KassenSystem2;User Id=KassenManager;Password=<password>;Max Pool Size=600;Connection Timeout=3000;encrypt=false;";
                    break;
                case 3:
                    ausgabe = "Data Source=" + IP_MSSQLSERVER + ";Initial Catalog=KassenSystem3;User Id=KassenManager;Password=<password>;Max Pool Size=600;Connection Timeout=3000;encrypt=false;";
                    break;
                case 9:
                    ausgabe = "Data Source=" + IP_MSSQLSERVER + ";Initial Catalog=KassenSystemTest;User Id=KassenManager;Password=<password>;Max Pool Size=600;Connection Timeout=3000;encrypt=false;";
                    break;
                default:
                    ausgabe = "Data Source=" + IP_MSSQLSERVER + ";Initial Catalog=KassenSystem;User Id=KassenManager;Password=<password>;Max Pool Size=600;Connection Timeout=3000;encrypt=false;";
                    break;
            }
            return ausgabe;
        }
        public static string ConnectionStringKassenSystemUniversal()
        {
            string ausgabe = "Data Source=" + IP_MSSQLSERVER + ";Initial Catalog=KassenSystemUniversal;User Id=KassenManager;Password=<password>;encrypt=false;";
            return ausgabe;
        }
        public static string ConnectionStringZenmeniaMail()
        {
            string ausgabe = "Data Source=" + IP_MSSQLSERVER + ";Initial Catalog=ZenmeniaMail;User Id=ZenmeniaMail;Password=<password>;";
            return ausgabe;
        }
        public static string ConnectionStringPortal_IC()
        {
            string ausgabe = "Data Source=" + IP_MSSQLSERVER + ";Initial Catalog=AGENT3;User Id=LA;Password=<password>;encrypt=false;";
            return ausgabe;
        }
        public static string ConnectionStringPortal_TEST()
        {
            string ausgabe = "Data Source=" + IP_MSSQLSERVER + ";Initial Catalog=AGENT_TEST;User Id=sa;Password=<password>;encrypt=false;";
            return ausgabe;
        }
        public static string ConnectionStringODAL()
        {
            string ausgabe = "Data Source=" + IP_MSSQLSERVER + ";Initial Catalog=ODAL;User Id=ODAL;Password=<password>;MultipleActiveResultSets=true;encrypt=false;";
            return ausgabe;
        }
        public static string ConnectionStringBILDDATEN()
        {
            string ausgabe = "Data Source=" + IP_MSSQLSERVER + ";Initial Catalog=Bilddaten;User Id=LA;Password=<password>;MultipleActiveResultSets=true;encrypt=false;";
            return ausgabe;
        }
        public static string ConnectionStringZENMENIA()
        {
            string ausgabe = "Data Source=" + IP_MSSQLSERVER + ";Initial Catalog=Zenmenia;User Id=LA;Password=<password>;MultipleActiveResultSets=true;Connection Timeout=6000;encrypt=false;";
            return ausgabe;
        }
        public static string ConnectionStringPROJEKTVERWALTUNG()
        {
            string ausgabe = "Data Source=" + IP_MSSQLSERVER + ";Initial Catalog=EVTANORProjektVerwaltung;User Id=EVTANORUser;Password=<password>;MultipleActiveResultSets=true;Connection Timeout=6000;encrypt=false;";
            return ausgabe;
        }
        public static string ConnectionStringGRS()
        {
            string ausgabe = "Data Source=" + IP_MSSQLSERVER + ";Initial Catalog=GRS-SIGNUM;User Id=EVTANORUser;Password=<password>;MultipleActiveResultSets=true;Connection Timeout=6000;encrypt=false;";
            return ausgabe;
        }
        public static string ConnectionStringEnaioZenmenia()
        {
            string ausgabe = "Data Source=" + IP_MSSQLSERVER + ";Initial Catalog=EnaioZenmenia;User Id=EnaioUser;Password=<password>;MultipleActiveResultSets=true;Connection Timeout=6000;encrypt=false;";
            return ausgabe;
        }
        public static string ConnectionStringDocuWareTest()
        {
            string ausgabe = "Data Source=app14.example;Initial Catalog=Zenmenia;User Id=DocuWare;Password=<password>;MultipleActiveResultSets=true;Connection Timeout=6000;encrypt=false;";
            return ausgabe;
        }
        public static string ConnectionStringDocuWare()
        {
            string ausgabe = "Data Source=app14.example;Initial Catalog=Zenmenia;User Id=DocuWare;Password=<password>;MultipleActiveResultSets=true;Connection Timeout=6000;encrypt=false;";
            return ausgabe;
        }
        public static string ConnectionStringDocuWareErweiterteRechte()
        {
            string ausgabe = "Data Source=app14.example;Initial Catalog=dwsystem;User Id=sa;Password=<password>;MultipleActiveResultSets=true;Connection Timeout=6000;encrypt=false;";
            return ausgabe;
        }
        /// <summary>
        /// The caller owns the returned connection and must close or dispose it, since it is opened
        /// before return.
        /// </summary>
        public static SqlConnection GetConnectionPortal(string formName)
        {
            System.Diagnostics.Debug.WriteLine(formName);
            SqlConnection ausgabe = new SqlConnection();
            // The last three characters pick the target, so "kunden_ic" selects the _IC string. A
            // name shorter than three characters makes Substring throw, and null throws before
            // that.
            string formIndicator = formName.Substring(formName.Length - 3, 3);
            switch (formIndicator)
            {
                case "_ic":
                    ausgabe.ConnectionString = ConnectionStringPortal_IC();
                    break;
                case "_xx":
                    ausgabe.ConnectionString = ConnectionStringPortal_TEST();
                    break;
                default:
                    ausgabe.ConnectionString = ConnectionStringPortal();
                    break;
            }

            ausgabe.Open();
            System.Diagnostics.Debug.WriteLine(ausgabe.ConnectionString);
            return ausgabe;
        }
        #endregion
        /// <summary>
        /// Converts null to DBNull.Value so the result can be assigned to a SqlParameter value.
        /// Non-null values pass through unchanged.
        /// </summary>
        public static object NullZuDBNull(object? wert)
        {
            if (wert == null) return System.DBNull.Value;
            else return wert;
        }
        /// <summary>
        /// Null, empty and whitespace-only strings become DBNull.Value. Other strings are returned
        /// untrimmed.
        /// </summary>
        public static object EmptyZuDBNull(string? value)
        {
            if (System.String.IsNullOrWhiteSpace(value))
            {
                return System.DBNull.Value;
            }
            else
            {
                return value;
            }
        }

        /// <summary>
        /// Created once when the class is first used and shared by DBGetDate and the
        /// GermanCultureInfo property.
        /// </summary>
        private static System.Globalization.CultureInfo germanCultureInfo = new System.Globalization.CultureInfo("de-DE");
    }
}
