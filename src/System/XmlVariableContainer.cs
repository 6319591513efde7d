using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace System {
    /// <summary>
    /// A collection of variables read from Xml column definitions.
    /// </summary>
    public class XmlVariableContainer {

        /// <summary>
        /// Specifies the allowable values of the column types.
        /// </summary>
        public enum ColumnTypes {
            /// <summary>
            /// Xml Node
            /// </summary>
            Xml,
            /// <summary>
            /// Text node or attribute value
            /// </summary>
            String
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XmlVariableContainer"/> class.
        /// </summary>
        public XmlVariableContainer() {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="XmlVariableContainer"/> class.
        /// </summary>
        /// <param name="xmlDefinition">The Xml istelf.</param>
        /// <param name="nodePath">The node path.</param>
        /// <param name="useParentIdentifier">if set to <c>true</c> use the parent's name as path prefix.</param>
        public XmlVariableContainer(string xmlDefinition, string nodePath, bool useParentIdentifier) {
            AddColumns(xmlDefinition, nodePath, useParentIdentifier);
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="XmlVariableContainer"/> class.
        /// </summary>
        /// <param name="document">The <see cref="XDocument"/>.</param>
        /// <param name="nodePath">The node path.</param>
        /// <param name="useParentIdentifier">if set to <c>true</c> use the parent's name as path prefix.</param>
        public XmlVariableContainer(XDocument document, string nodePath, bool useParentIdentifier) {
            AddColumns(document, nodePath, useParentIdentifier);
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="XmlVariableContainer"/> class.
        /// </summary>
        /// <param name="columns">List of columns to add <see cref="XElement"></see>.</param>
        /// <param name="useParentIdentifier">if set to <c>true</c> use the parent's name as path prefix.</param>
        public XmlVariableContainer(IEnumerable<XElement> columns, bool useParentIdentifier) {
            AddColumns(columns, useParentIdentifier);
        }
        /// <summary>
        /// Gets the total number of columns in this instance of <see cref="XmlVariableContainer"/>.
        /// </summary>
        /// <value>
        /// The number of columns in this <see cref="XmlVariableContainer"/>.
        /// </value>
        public int Count { get { return Variables.Count; } }

        /// <summary>
        /// Gets the variables.
        /// </summary>
        /// <value>
        /// The variables.
        /// </value>
        public Dictionary<String, Object> Variables {
            get { return variables; }
        }

        /// <summary>
        /// The collection of variables
        /// </summary>
        private Dictionary<String, Object> variables = new Dictionary<string, object>();

        /// <summary>
        /// Adds the columns.
        /// </summary>
        /// <param name="xmlDefinition">The Xml istelf.</param>
        /// <param name="nodePath">The node path.</param>
        /// <param name="useParentIdentifier">if set to <c>true</c> use the parent's name as path prefix.</param>
        public void AddColumns(string xmlDefinition, string nodePath, bool useParentIdentifier) {

            // Throws on malformed XML before any column is added, so a bad definition leaves the
            // container unchanged.
            XDocument xdoc = XDocument.Parse(xmlDefinition);
            /* We add all known columns */
            AddColumns(xdoc.XPathSelectElements(nodePath), useParentIdentifier);

        }
        /// <summary>
        /// Adds the columns.
        /// </summary>
        /// <param name="document">The <see cref="XDocument"/>.</param>
        /// <param name="nodePath">The node path.</param>
        /// <param name="useParentIdentifier">if set to <c>true</c> use the parent's name as path prefix.</param>
        public void AddColumns(XDocument document, string nodePath, bool useParentIdentifier) {

            /* We add all known columns */
            AddColumns(document.XPathSelectElements(nodePath), useParentIdentifier);

        }
        /// <summary>
        /// Adds the columns.
        /// </summary>
        /// <param name="columns">The columns to add <see cref="XElement"></see>.</param>
        /// <param name="useParentIdentifier">if set to <c>true</c> use the parent's name as path prefix.</param>
        /// <exception cref="System.ArgumentException">A variable with the specified key is already contained in the collection.</exception>
        public void AddColumns(IEnumerable<XElement> columns, bool useParentIdentifier) {

            // Declared outside the loop, so when useParentIdentifier is false the prefix stays
            // null and is never read.
            String parentIdentifier = null;
            String nodeIdentifier = null;

            XAttribute parentKeyAttribute;

            /* We add all known columns */
            foreach (var column in columns) {

                /* We try to get the Id from the parent*/
                if (useParentIdentifier) {
                    // Assumes every selected column has a parent element; a node path that selects
                    // the root element gives a null Parent here.
                    parentKeyAttribute = column.Parent.Attribute("Key");

                    if (parentKeyAttribute != null) {
                        parentIdentifier = parentKeyAttribute.Value;
                    } else {
                        // Falls back to the parent's element name when it has no Key attribute, so
                        // a parent Customer with column Id="Name" yields "Customer.Name".
                        parentIdentifier = column.Parent.Name.ToString();
                    }
                }

                /* We get the node "key" */
                nodeIdentifier = (useParentIdentifier ? parentIdentifier + '.' : string.Empty) + (column.Attribute("Id") != null ? column.Attribute("Id").Value : column.Name);

                /* If not already defined we add the variable */
                if (!Variables.ContainsKey(nodeIdentifier)) {

                    // Only the three cases below are recognised; a Type attribute with any other
                    // value adds nothing and raises no error.
                    var specialType = column.Attribute("Type");

                    /* If there is no special type we assume that this column only contains some text*/
                    if (specialType == null) {

                        // Value concatenates all descendant text, so a column with nested elements
                        // becomes one joined string.
                        Variables.Add(nodeIdentifier, column.Value);

                    }
                    /* We handle a node column */
                    else if (specialType.Value.ToLower() == "xml") {

                        // Takes the first descendant node, which may be whitespace text rather
                        // than an element; the column then holds a document built from that node.
                        var firstChild = column.DescendantNodes().FirstOrDefault();

                        // An empty xml column adds no variable, so GetValue later returns null for
                        // its key.
                        if (firstChild != null) {
                            using (var reader = firstChild.CreateReader()) {
                                reader.MoveToContent();
                                // The variable holds a new XDocument rooted at the first child,
                                // detached from the source tree, so later edits to the source do
                                // not show through.
                                Variables.Add(nodeIdentifier, XDocument.Load(reader));
                                reader.Close();
                            }
                        }
                    }

                        /* We handle a dictionary column */
                    else if (specialType.Value.ToLower() == "dictionary") {

                        // Any failure while reading or parsing the dictionary skips just this
                        // column; the loop goes on with the next one.
                        try {
                            var output = String.Empty;
                            using (var reader = column.CreateReader()) {
                                reader.MoveToContent();

                                /* Sadly I didn't find a working example on some faster way to parse the xml, so we will do it this way */
                                output = "<Dictionary>" + reader.ReadInnerXml() + "</Dictionary>";

                                reader.Close();
                            }

                            var dictionary = FunctionParser.MultipleKeyDictionary.Parse(output);

                            Variables.Add(nodeIdentifier, dictionary);
                        } catch {

                            /* Continue without this dictionary */
                            continue;
                        }
                    }

                }
                    /* If already defined throw an exception */
                else {
                    // Keys must be unique across every AddColumns call on this instance, so
                    // loading the same definition twice throws on the first repeated key.
                    throw new ArgumentException(string.Format("The variable with the key {0} has already been added to the collection.", nodeIdentifier), "Key");
                }

            }
        }
        /// <summary>
        /// Sets the selected value at the specified key if already exists. If not new entry is created.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        public void SetValue(string key, Object value) {

            /* Set value if exists */
            if (Variables.ContainsKey(key)) {
                // Unlike AddColumns, this overwrites an existing key instead of throwing.
                Variables[key] = value;
            } else {
                Variables.Add(key, value);
            }
        }

        /// <summary>
        /// Removes all items from the <see cref="XmlVariableContainer"/>.
        /// </summary>
        public void Clear() {
            Variables.Clear();
        }

        /// <summary>
        /// Gets the value for key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>The value if found otherwise null</returns>
        public object GetValue(string key) {

            if (Variables.ContainsKey(key)) {
                return Variables[key];
            }
            // A missing key and a key stored with a null value both return null here, so callers
            // cannot tell them apart.
            return null;
        }
    }
}
