/*
 * Replays the demo's four tabs against the parser: inline text with dictionary variables, XPath
 * selections from a shipped XML file, a form letter filled from XML data, and a reference document
 * that is both variable source and template. Every test except StringExamples reads its shipped
 * file through ReadShipped. The XML tests fill an XmlVariableContainer first and pass its
 * GetValue, so the parser asks the container for each variable by name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using Xunit;

namespace FunctionParser.Tests
{
    /// <summary>
    /// The demo's four tabs, through the calls that MainWindow makes on the files that it ships.
    /// </summary>
    public class DemoTabTests
    {
        /// <summary>
        /// The parts are combined before joining under Debug, so ("Form Letter Example",
        /// "SampleLetter.html") reads Debug/Form Letter Example/SampleLetter.html beside the test
        /// binaries; a missing file throws and fails the test.
        /// </summary>
        private static string ReadShipped(params string[] path)
        {
            return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Debug", Path.Combine(path)));
        }

        [Fact]
        public void StringExamples()
        {
            var dictionary = new Dictionary<String, Object>();
            dictionary.Add("emptyVar", null);
            dictionary.Add("boolVar1", true);
            dictionary.Add("boolVar2", false);
            dictionary.Add("doubleVar1", 3d);
            dictionary.Add("doubleVar2", 7.5d);
            dictionary.Add("stringVar", "Hello World");

            // Only text in braces is evaluated, so bracketed names in the prose, such as
            // [doubleVar1], stay literal. SUM gives 3 + 7.5 = 10.5, and SUBSTRING from 1 with
            // length 5 gives Hello, so positions are 1-based.
            var sourceString =
                "The sum of [doubleVar1] and [doubleVar2] is {SUM([doubleVar1], [doubleVar2])}\n" +
                "The first word of \"{[stringVar]}\" is \"{SUBSTRING([stringVar], 1, 5)}\"\n" +
                "Because the [boolVar1] is true, we will write \"{IIF([boolVar1], 'True', 'False')}\"\n" +
                "Because the [boolVar2] is true, we will write \"{IIF([boolVar2], 'True', 'False')}\"\n" +
                "Is there a new ISEMPTY Function? Let's try: \"{ISEMPTY([emptyVar])}\"\n";

            Assert.Equal(
                "The sum of [doubleVar1] and [doubleVar2] is 10.5\n" +
                "The first word of \"Hello World\" is \"Hello\"\n" +
                "Because the [boolVar1] is true, we will write \"True\"\n" +
                "Because the [boolVar2] is true, we will write \"False\"\n" +
                "Is there a new ISEMPTY Function? Let's try: \"True\"\n",
                System.FunctionParser.Parse(sourceString, dictionary));
        }

        [Fact]
        public void XmlExample()
        {
            var container = new XmlVariableContainer();
            // Each Column becomes a variable named by its Id; false keeps plain names instead of
            // parent-based ones.
            container.AddColumns(ReadShipped("XmlTestData.xml"), "//Variables/Column", false);

            var example = @"using [XmlValue1]:" + "\n\n" +
                          @"parsing the expression XVALUE([XmlValue1], 'Rows/Row/Column[@Id=""FirstName""]/text()')" + "\n" +
                          @"we get an array of strings (the first name entries): {XVALUE([XmlValue1], 'Rows/Row/Column[@Id=""FirstName""]/text()')}" + "\n\n" +
                          @"parsing the expression XVALUE([XmlValue1], '(Rows/Row/Column[@Id=""LastName""]/text())[2]')" + "\n" +
                          @"we get a single string value (the second last name entry): {XVALUE([XmlValue1], '(Rows/Row/Column[@Id=""LastName""]/text())[2]')}" + "\n\n" +
                          @"using [XmlValue2]:" + "\n\n" +
                          @"parsing the expression XVALUE([XmlValue2], 'Rows/Row/Column[@Id=""FirstName""]/text()')" + "\n" +
                          @"we get an array of strings (the first name entries): {XVALUE([XmlValue2], 'Rows/Row/Column[@Id=""FirstName""]/text()')}" + "\n\n" +
                          @"parsing the expression XVALUE([XmlValue2], '(Rows/Row/Column[@Id=""LastName""]/text())[2]')" + "\n" +
                          @"we get a single string value (the second last name entry): {XVALUE([XmlValue2], '(Rows/Row/Column[@Id=""LastName""]/text())[2]')}";

            // Index 3, 6, 11 and 14 are the lines whose braces were evaluated; the lines that only
            // quote an expression have no braces and stay as typed.
            var lines = System.FunctionParser.Parse(example, container.GetValue).Split('\n');

            // Several matches render as comma-joined items in braces, while (…)[2] keeps the
            // second match in document order as one string.
            Assert.Equal("we get an array of strings (the first name entries): {John,Jane,Peter}", lines[3]);
            Assert.Equal("we get a single string value (the second last name entry): Miller", lines[6]);
            Assert.Equal("we get an array of strings (the first name entries): {Anna,Max}", lines[11]);
            Assert.Equal("we get a single string value (the second last name entry): Weber", lines[14]);
        }

        [Fact]
        public void FormLetter()
        {
            var letter = ReadShipped("Form Letter Example", "SampleLetter.html");
            var container = new XmlVariableContainer();
            // true names each column after its parent, as the letter's placeholders expect; the
            // pattern takes elements at least two levels below Data.
            container.AddColumns(ReadShipped("Form Letter Example", "Data2.xml"), "Data//*//*", true);
            var parser = new System.FunctionParser(container.GetValue) { UseVariableBuffer = false };
            var targetFile = Path.GetTempFileName();

            try
            {
                // The finally block deletes the temp file even when an assertion fails.
                File.WriteAllText(targetFile, parser.Parse(letter));
                var result = File.ReadAllText(targetFile);
                var style = new Regex("<style>.*</style>", RegexOptions.Singleline);

                Assert.Contains("Corner Bookshop, 12 Market Street, Springfield", result);
                Assert.Contains("<p>Jane Miller<br />Shelbyville</p>", result);
                // Today's date must appear in en-US format, whatever the machine's culture.
                Assert.Contains("<p>" + Convert.ToString(DateTime.Today, new CultureInfo("en-US")) + "</p>", result);
                Assert.Contains("Dear Mrs Miller,", result);
                Assert.Contains("2 x \"The Art of Parsing\" at 24.90 each", result);
                Assert.Contains("Reference: JM-2026-0815", result);
                // The CSS braces inside style are not placeholders and must come through
                // unchanged.
                Assert.Equal(style.Match(letter).Value, style.Match(result).Value);
                Assert.DoesNotContain("{[", result);
            }
            finally
            {
                File.Delete(targetFile);
            }
        }

        [Fact]
        public void FunctionReference()
        {
            // Examples.xml defines the variables and is also the template, so its placeholders use
            // variables from the same file.
            var definition = ReadShipped("Examples.xml");
            var container = new XmlVariableContainer();
            container.AddColumns(definition, "//Variables/Column", false);
            var parser = new System.FunctionParser(container.GetValue) { UseVariableBuffer = true };

            // The filled text must still be well-formed XML; samples are keyed by Name, and
            // ToDictionary throws if two share a name.
            var samples = XDocument.Parse(parser.Parse(definition)).XPathSelectElement("//Samples").Elements("Sample")
                .ToDictionary(s => s.Attribute("Name").Value, s => s.Element("Result"));

            Assert.Equal("26.9", samples["SUM"].Value);
            Assert.Equal("True", samples["ISEMPTY"].Value);
            Assert.Equal("12.50", samples["LOOKUP"].Value);
            Assert.Equal("Pen, Paper", samples["XVALUE"].Value);
            // XNODE's result is written out as XML markup, so it can be queried again below
            // Result.
            Assert.Equal("Paper", samples["XNODE"].XPathSelectElement("Item[@Id='2']/Name").Value);
            Assert.Equal("pair", samples["? :"].Value);
            Assert.Equal("26.9", samples["Template"].Value);
            Assert.Equal("26.9", samples["Buffered"].Value);
            // N2 uses the current culture, so the expected text follows the machine running the
            // test.
            Assert.Equal(string.Format("{0:N2}", 26.9), samples["Format"].Value);
        }
    }
}
