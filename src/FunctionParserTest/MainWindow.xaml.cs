/*
 * On load, the window fills four demo panels by running FunctionParser over inline text, an XML
 * example file, an HTML form letter and a reference XML file. Variable values come either from a
 * plain dictionary or from an XmlVariableContainer, whose GetValue is handed to the parser as the
 * lookup delegate. Each XML editor gets folding only after its text is set. All file paths are
 * relative to the process working directory.
 */
using System;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Windows;
using ICSharpCode.AvalonEdit.Folding;
using ICSharpCode.AvalonEdit.Indentation;
using System.IO;
using System.Xml.XPath;
using System.Text.RegularExpressions;

namespace FunctionParserTest
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // Setup waits for Loaded so that the named controls created by InitializeComponent
            // exist before their text is set.
            this.Loaded += MainWindow_Loaded;
        }

        private void InitializeFunctionReferences() {

            // File.ReadAllText throws if this relative path does not resolve from the current
            // working directory.
            const string filename = @"Debug\Examples.xml";

            var definition = File.ReadAllText(filename);
            var container = new XmlVariableContainer();

            /* We add all known columns */
            container.AddColumns(definition, "//Variables/Column", false);

            /* We gether the example values */
            var parser = new FunctionParser(container.GetValue) { UseVariableBuffer = true };
            // The parser's output is fed to XDocument.Parse, so the parsed definition must still
            // be well-formed XML.
            var resultDocument = XDocument.Parse(parser.Parse(definition));

            /* Get the Samples and fix the dummy tabs, also reverse the replacement of < and >*/
            textEditorReferenceResults.Text = Regex.Replace(XDocument.Parse(resultDocument.XPathSelectElement("//Samples").ToString()).ToString(), "\t|&gt;|&lt;", m => {
                // The regex matches only these three tokens, so the default branch is never
                // reached. Entities are turned back into literal angle brackets so that the sample
                // expressions read as written. Tabs become two spaces.
                switch (m.Value) {
                    case "\t": return "  ";
                    case "&gt;": return ">";
                    case "&lt;": return "<";
                    default: return m.Value;
                }
            });
            // The variables panel is built from the unparsed definition, so it shows the source
            // columns rather than parser output.
            textEditorReferenceVariables.Text = XDocument.Parse(definition).XPathSelectElement("//Variables").ToString().Replace("\t", "  ");

            /* Add XmlFolding */
            InitializeXmlEditor(textEditorReferenceResults);
            // Foldings are computed once from the text just assigned, so later edits to either
            // editor do not refresh them.
            InitializeXmlEditor(textEditorReferenceVariables);
        }

        private void InitializeFormLetter()
        {

            const string templateFile = @"Debug\Form Letter Example\SampleLetter.html";
            const string dataFile = @"Debug\Form Letter Example\Data2.xml";
            const string targetFile = @"Debug\Form Letter Example\SampleLetterResult.html";

            var letter = File.ReadAllText(templateFile);
            var data = File.ReadAllText(dataFile);

            // With useParentIdentifier set to true, each key is the parent's Key attribute (or the
            // parent element name), a dot, then the column's Id attribute (or its element name).
            // For example, element FirstName under Person becomes Person.FirstName. A duplicate
            // key throws ArgumentException.
            var container = new XmlVariableContainer();

            /* We add all known columns */
            container.AddColumns(data, "Data//*//*", true);

            /* We gether the "Sample Letter" */
            var parser = new FunctionParser(container.GetValue) { UseVariableBuffer = false };

            /* Write the sample letter */
            File.WriteAllText(targetFile, parser.Parse(letter));

            /* Show the data */
            textEditorFormLetterVariables.Text = XDocument.Parse(data).ToString().Replace("\t", "  ");

            /* Show the sample letter */
            formLetterBrowserSource.Navigate(Path.GetFullPath(templateFile));

            /* Show the reult letter */
            formLetterBrowserTarget.Navigate(Path.GetFullPath(targetFile));

            /* Add XmlFolding */
            InitializeXmlEditor(textEditorFormLetterVariables);
        }
        private void InitializeStringExamples()
        {

            // emptyVar holds null so that the ISEMPTY call in the source text has an empty value
            // to test.
            var dictionary = new Dictionary<String, Object>();
            dictionary.Add("emptyVar", null);
            dictionary.Add("boolVar1", true);
            dictionary.Add("boolVar2", false);
            dictionary.Add("doubleVar1", 3d);
            dictionary.Add("doubleVar2", 7.5d);
            dictionary.Add("stringVar", "Hello World");

            var sourceString = 
                "The sum of [doubleVar1] and [doubleVar2] is {SUM([doubleVar1], [doubleVar2])}\n" +
                "The first word of \"{[stringVar]}\" is \"{SUBSTRING([stringVar], 1, 5)}\"\n" + 
                "Because the [boolVar1] is true, we will write \"{IIF([boolVar1], 'True', 'False')}\"\n" + 
                "Because the [boolVar2] is true, we will write \"{IIF([boolVar2], 'True', 'False')}\"\n"+
                "Is there a new ISEMPTY Function? Let's try: \"{ISEMPTY([emptyVar])}\"\n";
            
            // The raw template and its parsed result are shown side by side.
            TextBlockStringExamplesSource.Text = sourceString;
            // This uses the static Parse overload that reads variables straight from the
            // dictionary, with no container.
            TextBlockStringExamplesTarget.Text = FunctionParser.Parse(sourceString, dictionary);
        }
        private void InitializeXmlExample()
        {

            const string filename = @"Debug\XmlTestData.xml";

            var definition = File.ReadAllText(filename);
            // Columns marked Type="xml" are stored as XDocument values, and the XVALUE calls below
            // run their XPath against them. A path ending in [2] yields one string, while the
            // others yield every match.
            var container = new XmlVariableContainer();

            /* We add all known columns */
            container.AddColumns(definition, "//Variables/Column", false);

            /* Get the Samples and fix the dummy tabs */
            textEditorXmlExampleVariables.Text = XDocument.Parse(definition).ToString().Replace("\t", "  ");

            /* Add XmlFolding */
            InitializeXmlEditor(textEditorXmlExampleVariables);

            /* We gether the example values */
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
          
            // This uses the static Parse overload that takes the lookup delegate rather than a
            // dictionary.
            textBlockXmlExampleResults.Text = FunctionParser.Parse(example, container.GetValue);
        }
        private void InitializeXmlEditor(ICSharpCode.AvalonEdit.TextEditor editor)
        {
            var foldingManager = FoldingManager.Install(editor.TextArea);
            var foldingStrategy = new ICSharpCode.AvalonEdit.Folding.XmlFoldingStrategy();
            // Folded elements keep their attributes visible on the collapsed line.
            foldingStrategy.ShowAttributesWhenFolded = true;

            editor.TextArea.IndentationStrategy = new ICSharpCode.AvalonEdit.Indentation.DefaultIndentationStrategy();

            // Foldings are built from the document's current content.
            foldingStrategy.UpdateFoldings(foldingManager, editor.Document);
        }


        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // These run in sequence, so an exception from one (for example, a missing file) stops
            // the ones after it.
            InitializeStringExamples();
            InitializeXmlExample();
            InitializeFormLetter();
            InitializeFunctionReferences();
        }


        
    }
}
