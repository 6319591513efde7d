/*
 * Covers XML-valued variables: XNODE and XVALUE selections, MultipleKeyDictionary parsed from
 * entry XML, LOOKUP over it, and XmlVariableContainer building variables from column definitions.
 * Prices mixes a Key attribute with nested Key elements, and its Shipping value is itself a
 * placeholder evaluated on lookup.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Xunit;
using MultipleKeyDictionary = System.FunctionParser.MultipleKeyDictionary;

namespace FunctionParser.Tests
{
    /// <summary>
    /// XML variables, the multiple key dictionary and the XML variable container.
    /// </summary>
    public class XmlTests
    {
        private const string Prices =
            "<Dictionary>" +
            "<Entry Key=\"Book\" Value=\"10.00\" />" +
            "<Entry Value=\"12.50\"><Key>Book</Key><Key>Hardcover</Key></Entry>" +
            "<Entry Key=\"Shipping\" Value=\"{SUM([Weight], 1)}\" />" +
            "</Dictionary>";

        [Fact]
        public void XNodeAndXValueSelectFromAnXmlVariable()
        {
            var variables = new Dictionary<string, object>
            {
                { "Order", XDocument.Parse("<Order><Item Id=\"1\"><Name>Pen</Name></Item><Item Id=\"2\"><Name>Paper</Name></Item></Order>") },
                { "ItemId", "2" }
            };
            var parser = new System.FunctionParser(variables);

            // #ItemId inside the XPath is replaced by the ItemId variable, so the Item with Id 2
            // is selected.
            var item = Assert.IsType<XElement>(parser.Evaluate(@"{XNODE([Order], 'Item[@Id=""#ItemId""]')}"));
            Assert.Equal("Paper", item.Element("Name").Value);
            // Several matches render as {Pen,Paper}; a third argument joins them with that
            // separator instead.
            Assert.Equal("{Pen,Paper}", parser.Parse("{XVALUE([Order], 'Order/Item/Name/text()')}"));
            Assert.Equal("Pen, Paper", parser.Parse("{XVALUE([Order], 'Order/Item/Name/text()', ', ')}"));
            // XVALUE also accepts the nodes that XNODE returns and takes a value from each.
            Assert.Equal("{Pen,Paper}", parser.Parse("{XVALUE(XNODE([Order], 'Item'), 'Name/text()')}"));
        }

        [Fact]
        public void MultipleKeyDictionaryFindsTheBestMatchAndReadsBackItsXml()
        {
            var dictionary = MultipleKeyDictionary.Parse(Prices);
            // The dictionary is written to XML and parsed again, and both copies must answer
            // alike.
            var readBack = MultipleKeyDictionary.Parse(dictionary.WriteXml());

            foreach (var prices in new[] { dictionary, readBack })
            {
                Assert.Equal("10.00", prices["Book"]);
                Assert.Equal("12.50", prices["Book", "Hardcover"]);
                // An unknown extra key still picks the Book and Hardcover entry, but Hardcover
                // without Book finds nothing.
                Assert.Equal("12.50", prices["Book", "Paperback"]);
                Assert.Null(prices["Hardcover"]);
            }

            var variables = new Dictionary<string, object> { { "Prices", readBack }, { "Weight", 2 } };
            // Shipping's {SUM([Weight], 1)} is evaluated with the caller's variables, giving 2 + 1
            // = 3.
            Assert.Equal("3", System.FunctionParser.Parse("{LOOKUP([Prices], 'Shipping')}", variables));
        }

        [Fact]
        public void LookupReadsADictionaryVariable()
        {
            var variables = new Dictionary<string, object>
            {
                { "Prices", MultipleKeyDictionary.Parse(Prices) },
                { "Weight", 2 }
            };

            // Keys given in the opposite order to the entry still find 12.50.
            Assert.Equal("12.50 3", System.FunctionParser.Parse("{LOOKUP([Prices], 'Hardcover', 'Book')} {LOOKUP([Prices], 'Shipping')}", variables));
        }

        [Fact]
        public void ContainerAddsTextXmlAndDictionaryColumns()
        {
            const string definition =
                "<Root><Variables>" +
                "<Column Id=\"Name\">Jane</Column>" +
                "<Column Id=\"Order\" Type=\"xml\"><Order><Item>Pen</Item></Order></Column>" +
                "<Column Id=\"Prices\" Type=\"Dictionary\"><Entry Key=\"Book\" Value=\"10.00\" /></Column>" +
                "</Variables></Root>";
            var container = new XmlVariableContainer();

            // Type xml gives an XDocument, Type Dictionary a MultipleKeyDictionary, and no Type
            // plain text.
            container.AddColumns(definition, "//Variables/Column", false);

            Assert.Equal("Jane", container.GetValue("Name"));
            Assert.Equal("Pen", Assert.IsType<XDocument>(container.GetValue("Order")).Root.Value);
            Assert.Equal("10.00", Assert.IsType<MultipleKeyDictionary>(container.GetValue("Prices"))["Book"]);
            // Adding the same Ids again throws ArgumentException; SetValue then replaces an
            // existing value.
            Assert.Throws<ArgumentException>(() => container.AddColumns(definition, "//Variables/Column", false));

            container.SetValue("Name", "John");
            Assert.Equal("John", container.GetValue("Name"));
        }

        [Fact]
        public void ContainerNamesColumnsAfterTheirParent()
        {
            // With true, each name is parent.child, and a Key attribute on the parent replaces its
            // element name; Count 2 matches the two Name elements the pattern selects.
            var container = new XmlVariableContainer(
                "<Data><Sender><Name>Shop</Name></Sender><Record Key=\"Customer\"><Name>Jane</Name></Record></Data>", "Data//*//*", true);

            Assert.Equal("Shop", container.GetValue("Sender.Name"));
            Assert.Equal("Jane", container.GetValue("Customer.Name"));
            Assert.Equal(2, container.Count);
        }
    }
}
