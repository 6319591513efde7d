/*
 * Checks the functions and operators one placeholder at a time through the static Parse with a
 * shared dictionary, whose list mixes numeric text with an empty string and whose empty entry is
 * null. Each case pairs a template with the exact text Parse must return.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace FunctionParser.Tests
{
    /// <summary>
    /// The functions and operators that a placeholder can call.
    /// </summary>
    public class FunctionTests
    {
        private static readonly Dictionary<string, object> Variables = new Dictionary<string, object>
        {
            { "five", 5 },
            { "text", "abcdef" },
            { "empty", null },
            { "list", new object[] { "2", "", "4" } }
        };

        private static string Fill(string text)
        {
            return System.FunctionParser.Parse(text, Variables);
        }

        /// <summary>
        /// SUM expects 1 + 2 + 0 + 4 + 3 = 10, counting the empty item as zero, and MIN's 0 can
        /// only come from that item; AVG's 4 is (2 + 4 + 6) / 3, so the empty item and null are
        /// left out of the average.
        /// </summary>
        [Theory]
        [InlineData("{SUM(1, [list], 3)}", "10")]
        [InlineData("{AVG([list], [empty], 6)}", "4")]
        [InlineData("{MIN([list], 3)}", "0")]
        [InlineData("{MAX([list], 3)}", "4")]
        public void AggregatesCountEachListItem(string text, string expected)
        {
            Assert.Equal(expected, Fill(text));
        }

        /// <summary>
        /// Comparison converts across types, so 5 equals '5'; IIF with a text condition leaves its
        /// placeholder body as written without braces; SWITCH with no matching case gives an empty
        /// string; COALESCE skips both null and the empty string.
        /// </summary>
        [Theory]
        [InlineData("{[five] == '5'}", "True")]
        [InlineData("{[five] != 5}", "False")]
        [InlineData("{[five] <> 6}", "True")]
        [InlineData("{[text] ~= 'cd%f'}", "True")]
        [InlineData("{ISEQUAL([list], 4)}", "True")]
        [InlineData("{ISUNEQUAL([text], 'abcdef')}", "False")]
        [InlineData("{LIKE([text], '^b')}", "False")]
        [InlineData("{IIF([five] == 5, 'yes', 'no')}", "yes")]
        [InlineData("{IIF('true', 'yes', 'no')}", "IIF('true', 'yes', 'no')")]
        [InlineData("{[five] == 4 ? 'yes' : 'no'}", "no")]
        [InlineData("{COALESCE([empty], '', [text])}", "abcdef")]
        [InlineData("{IFEMPTY([empty], 'default')}", "default")]
        [InlineData("{IFEMPTY([text], 'default')}", "abcdef")]
        [InlineData("{SWITCH([text], 'x', 1, 'abcdef', 2)}", "2")]
        [InlineData("{SWITCH([text], 'x', 1)}", "")]
        [InlineData("{ISEMPTY([empty])}", "True")]
        [InlineData("{ISEMPTY([text])}", "False")]
        public void ComparisonsAndConditionsChooseTheRightValue(string text, string expected)
        {
            Assert.Equal(expected, Fill(text));
        }

        /// <summary>
        /// SUBSTRING counts from 1 and the length is optional; a start past the end, as 9 on six
        /// letters, returns the whole text. JOIN drops null and empty items and flattens the list.
        /// </summary>
        [Theory]
        [InlineData("{CONCAT([text], '-', [five])}", "abcdef-5")]
        [InlineData("{JOIN(', ', 'a', [empty], [list])}", "a, 2, 4")]
        [InlineData("{SUBSTRING([text], 2, 3)}", "bcd")]
        [InlineData("{SUBSTRING([text], 4)}", "def")]
        [InlineData("{SUBSTRING([text], 9, 1)}", "abcdef")]
        public void TextFunctionsBuildTheirResult(string text, string expected)
        {
            Assert.Equal(expected, Fill(text));
        }

        /// <summary>
        /// The shorter list is padded with zero, so the last slot is 3 + 0 = 3 and 3 × 0 = 0.
        /// </summary>
        [Theory]
        [InlineData("{VSUM((1, 2, 3), (10, 20))}", "{11,22,3}")]
        [InlineData("{VMUL((1, 2, 3), (10, 20))}", "{10,40,0}")]
        public void VectorFunctionsPadTheShorterList(string text, string expected)
        {
            Assert.Equal(expected, Fill(text));
        }

        [Fact]
        public void DateNamesAndLastDayOfMonthFollowToday()
        {
            // Evaluate returns typed values, so the date names compare as DateTime and int;
            // 2024-02-10 checks a leap-year February of 29 days.
            var parser = new System.FunctionParser();
            var today = DateTime.Today;
            var daysInMonth = DateTime.DaysInMonth(today.Year, today.Month);

            Assert.Equal(today, parser.Evaluate("{[Today]}"));
            Assert.Equal(today.Year, parser.Evaluate("{[CurrentYear]}"));
            Assert.Equal(today.Month, parser.Evaluate("{[CurrentMonth]}"));
            Assert.Equal(today.Day, parser.Evaluate("{[CurrentDay]}"));
            Assert.Equal(new DateTime(today.Year, today.Month, 1), parser.Evaluate("{[StartOfCurrentMonth]}"));
            Assert.Equal(new DateTime(today.Year, today.Month, daysInMonth), parser.Evaluate("{[EndOfCurrentMonth]}"));
            Assert.Equal(daysInMonth, parser.Evaluate("{[LastDayOfCurrentMonth]}"));
            Assert.Equal(daysInMonth, parser.Evaluate("{LASTDAYOFMONTH([Today])}"));
            Assert.Equal(DateTime.DaysInMonth(2024, 2), parser.Evaluate("{LASTDAYOFMONTH('2024-02-10')}"));
        }
    }
}
