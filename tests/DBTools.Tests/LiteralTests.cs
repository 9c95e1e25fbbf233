/*
 * Each test feeds fixed inputs to the static helpers and compares the result with the exact
 * literal or value expected. Only the number test changes shared state, the current culture, and
 * it restores that culture afterwards.
 */
using System;
using System.Globalization;
using De.TaltaVik;
using Xunit;

namespace De.TaltaVik.Tests
{
    /// <summary>
    /// The calls that need no server: SQL literals, MakeDate and the DBNull helpers.
    /// </summary>
    public class LiteralTests
    {
        [Fact]
        public void TextLiteralsDoubleQuotesTrimAndReplaceSpecialChars()
        {
            Assert.Equal("'O''Neil'", DBTools.Txt("O'Neil "));
            Assert.Equal("''", DBTools.Txt(null!));
            // The blank, the tilde and ä each become an underscore.
            Assert.Equal("'a_b__'", DBTools.TxtRemoveSpecialCharsForSQL("a b~ä"));
        }

        [Fact]
        public void DateLiteralsAreDayMonthYear()
        {
            DateTime date = new DateTime(2021, 3, 5, 14, 7, 9);
            Assert.Equal("'05-03-2021'", DBTools.Dat(date));
            Assert.Equal("'05-03-2021 14:07:09'", DBTools.DatTime(date));
        }

        [Fact]
        public void NumberLiteralsUseAPointUnderGermanCulture()
        {
            CultureInfo before = CultureInfo.CurrentCulture;
            // de-DE writes 1.5 as 1,5, so a point in the result shows that Dbl does not follow the
            // current culture; the finally restores the culture for later tests on the thread.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("1.5", DBTools.Dbl(1.5));
                Assert.Equal("1.5", DBTools.Dbl("1,5"));
                Assert.Equal("0", DBTools.Dbl("abc"));
            }
            finally
            {
                CultureInfo.CurrentCulture = before;
            }
        }

        [Fact]
        public void MakeDateParsesYYYYMMDDAndGivesMinValueForImpossibleDates()
        {
            Assert.Equal(new DateTime(1999, 12, 31), DBTools.MakeDate("19991231"));
            // There is no 30 February, so this input gives DateTime.MinValue instead of throwing.
            Assert.Equal(DateTime.MinValue, DBTools.MakeDate("20210230"));
        }

        [Fact]
        public void NullAndBlankBecomeDBNullOtherValuesStay()
        {
            Assert.Same(DBNull.Value, DBTools.NullZuDBNull(null));
            Assert.Same(DBNull.Value, DBTools.EmptyZuDBNull("  "));
            Assert.Equal(5, DBTools.NullZuDBNull(5));
            Assert.Equal(" x ", DBTools.EmptyZuDBNull(" x "));
        }
    }
}
