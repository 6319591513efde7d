/*
 * Tests whole-template filling, single-value evaluation and the variable buffer of the static
 * Parse overloads.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace FunctionParser.Tests
{
    /// <summary>
    /// Filling templates and evaluating single placeholders.
    /// </summary>
    public class TemplateTests
    {
        /// <summary>
        /// The trailing CSS braces are not a placeholder and must come out unchanged; the list
        /// variable renders as {x,y}.
        /// </summary>
        private const string Template = "{$SUM([a], 2)} and {CONCAT([name], '!')} are {[list]}; body { color: red; }";

        [Fact]
        public void ParseFillsPlaceholdersFromADictionaryOrADelegate()
        {
            var variables = new Dictionary<string, object>
            {
                { "a", 1d },
                { "name", "Jane" },
                { "list", new object[] { "x", "y" } }
            };
            const string expected = "3 and Jane! are {x,y}; body { color: red; }";

            Assert.Equal(expected, System.FunctionParser.Parse(Template, variables));
            Assert.Equal(expected, System.FunctionParser.Parse(Template, key => variables.ContainsKey(key) ? variables[key] : null));
        }

        [Fact]
        public void EvaluateReturnsTheRawValueOrTheTextItself()
        {
            var parser = new System.FunctionParser();

            // Evaluate keeps the raw result type, here a double, and returns text without braces
            // as it is.
            Assert.Equal(3d, Assert.IsType<double>(parser.Evaluate("{SUM(1, 2)}")));
            Assert.Equal("no placeholder", parser.Evaluate("no placeholder"));
        }

        [Fact]
        public void StaticOverloadsBufferATemplateVariable()
        {
            // The value is itself a placeholder, which Parse evaluates to 3 wherever Total is
            // used.
            var variables = new Dictionary<string, object> { { "Total", "{SUM(1,2)}" } };
            var reads = 0;
            System.FunctionParser.GetValueDelegate getValue = key =>
            {
                reads++;
                return key == "Total" ? "{SUM(1,2)}" : null;
            };

            Assert.Equal("3 3", System.FunctionParser.Parse("{[Total]} {[Total]}", variables));
            Assert.Equal("3 3", System.FunctionParser.Parse("{[Total]} {[Total]}", getValue));
            // The delegate overload buffers by default, so two uses of Total read it once; passing
            // false reads it on each use, raising the count from 1 to 3.
            Assert.Equal(1, reads);

            Assert.Equal("3 3", System.FunctionParser.Parse("{[Total]} {[Total]}", getValue, false));
            Assert.Equal(3, reads);
        }
    }
}
