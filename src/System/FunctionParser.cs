/*
 * Expands brace-delimited expressions inside text into computed values. Parse makes two regex
 * passes, first over "{$...}" spans and then over any "{...}" span, and hands each captured body
 * to Expression.Parse. That method rewrites square-bracket names into VAR(...) calls and then
 * tries, in order, a function call, a "c ? a : b" conditional, a binary comparison, a comma list
 * and finally a plain parameter. Evaluation is recursive: a Function evaluates its parameters
 * first, then dispatches by name to a public method marked with ParserFunctionAttribute. Variables
 * come from fixed date names, a dictionary copied at construction or a GetValueDelegate, and with
 * UseVariableBuffer the values VAR resolves are written back into that dictionary.
 * MultipleKeyDictionary, read from XML, lets LOOKUP pick a value by the best match on several
 * keys.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Xml.Linq;

namespace System
{
    /// <summary>
    /// Parser class for mathematical and logical expressions
    /// </summary>
    /// <example>
    /// { PARSER FUNCTION [ (PARAM1,NESTES_PARSER_FUNCTION([PARAM2]))] }
    /// </example>
    public class FunctionParser
    {
        /// <summary>
        /// Delegate that resolves the value of a key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        public delegate object GetValueDelegate(string key);

        /// <summary>
        /// Gets or sets the get value function.
        /// </summary>
        /// <value>
        /// The get value function.
        /// </value>
        private GetValueDelegate getValueFunction = null;

        /// <summary>
        /// Gets the variables.
        /// </summary>
        /// <value>
        /// The variables.
        /// </value>
        private Dictionary<string, object> variables = new Dictionary<string, object>();

        /// <summary>
        /// Initializes a new instance of the <see cref="FunctionParser"/> class.
        /// </summary>
        public FunctionParser()
        {
            // With this constructor the variable dictionary starts empty and no delegate is set,
            // so GetValue can resolve only the fixed date names until VAR buffers values into the
            // dictionary.
            this.Initialize();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FunctionParser"/> class.
        /// </summary>
        /// <param name="getValueFunction">The get value function.</param>
        public FunctionParser(GetValueDelegate getValueFunction)
        {
            // The delegate is asked only for keys that are not in the variable dictionary, so once
            // a key has been buffered, later lookups of it no longer reach the delegate.
            this.getValueFunction = getValueFunction;
            this.Initialize();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FunctionParser"/> class.
        /// </summary>
        /// <param name="variables">The variables.</param>
        public FunctionParser(IDictionary<string, object> variables)
        {
            // Entries are copied into a new dictionary with the default ordinal, case-sensitive
            // comparer, so lookups are case-sensitive whatever comparer the caller's dictionary
            // uses, and buffering later writes to this copy rather than to the caller's object.
            foreach (var item in variables)
            {
                this.variables.Add(item.Key, item.Value);
            }

            this.Initialize();
        }

        /// <summary>
        /// The expression patterns
        /// </summary>
        private static readonly string[] expressionPatterns = new[] { @"\{\$([^\}]+)\}", @"\{([^\}]+)\}" };

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        private void Initialize()
        {
        }

        /// <summary>
        /// Gets or sets a value indicating whether [use variable buffer].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [use variable buffer]; otherwise, <c>false</c>.
        /// </value>
        public bool UseVariableBuffer
        {
            // Instances built with a constructor start with false, while the static Parse
            // overloads without a flag pass true. The flag decides whether VAR stores what it
            // resolves and whether DictionaryEntry.ValueObject caches its expanded text.
            get;
            set;
        }

        /// <summary>
        /// Parses the specified text.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns></returns>
        public string Parse(string text)
        {
            // Null or empty input skips the whole replacement and is returned as given.
            var result = text;

            if (!string.IsNullOrEmpty(text))
            {
                // The evaluator is created once on first use and reused for the second pattern, so
                // both passes share the same lambda over this parser.
                MatchEvaluator matchEvaluator = null;

                foreach (var expressionPattern in expressionPatterns)
                {
                    // The second pass runs over the output of the first, so a value the first pass
                    // renders in braces, such as a list shown as "{1,2}", can be matched again by
                    // the second pattern and parsed as an expression.
                    result = Regex.Replace(result, expressionPattern,
                        matchEvaluator ?? (matchEvaluator = (m) =>
                        {
                            // The captured group excludes the braces (and the dollar sign for the
                            // first pattern). The boolean returned by Evaluate is ignored; only
                            // expression.Value is used below.
                            var expression = Expression.Parse(this, m.Groups[1].Value);
                            expression.Evaluate();

                            // Only Function results are substituted, and the conditional and
                            // comparison parsers also build Function objects. A plain word such as
                            // "{Hello}" parses as a Parameter, so the match is returned unchanged
                            // with its braces, whereas "{[Price]}" is rewritten to VAR(Price) and
                            // replaced by the value.
                            if (expression is Function)
                            {
                                var o = expression.Value;
                                // A null value renders as an empty string, and conversion uses the
                                // en-US culture, so a double of 1.5 becomes "1.5" whatever the
                                // thread culture.
                                var s = Convert.ToString(o ?? string.Empty, Expression.DefaultCulture);

                                // Strings are enumerable over their characters, so they are
                                // excluded here and keep the plain conversion above.
                                if (!(o is string) && o is IEnumerable)
                                {
                                    s = string.Empty;
                                    var items = o as IEnumerable;

                                    // The first string, primitive or null element switches to the
                                    // list form: all items are joined with commas inside braces
                                    // and anything appended so far is dropped. Example: a double
                                    // array of 1 and 2 gives "{1,2}". When elements are other
                                    // objects, such as XElement or DateTime, their ToString
                                    // results are concatenated with no separator.
                                    foreach (var item in items)
                                    {
                                        var itemValue = item ?? string.Empty;

                                        if (itemValue is string || itemValue.GetType().IsPrimitive)
                                        {
                                            s = "{" + string.Join(",", items.OfType<object>().Select(i => Convert.ToString(i ?? string.Empty, Expression.DefaultCulture)).ToArray()) + "}";
                                            break;
                                        }
                                        else
                                        {
                                            s += itemValue.ToString();
                                        }
                                    }
                                }

                                return s;
                            }
                            else
                            {
                                // m.Value is the whole match including the braces (and the dollar
                                // sign), so non-function expressions stay in the text as written.
                                return m.Value;
                            }
                        }));
                }
            }

            return result;
        }

        /// <summary>
        /// Evaluates the specified text.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns></returns>
        public object Evaluate(string text)
        {
            // Unlike Parse, this returns the raw object of only the first matching span and drops
            // the surrounding text. Example: "Total: {SUM(1,2)}" returns the double 3, not a
            // string.
            if (!string.IsNullOrEmpty(text))
            {
                // A "{$...}" span anywhere in the text is preferred over an earlier plain "{...}"
                // span, because the first pattern is tried over the whole text before the second.
                foreach (var expressionPattern in expressionPatterns)
                {
                    var m = Regex.Match(text, expressionPattern);

                    if (m.Success)
                    {
                        var expression = Expression.Parse(this, m.Groups[1].Value);
                        expression.Evaluate();

                        if (expression is Function)
                        {
                            return (expression as Function).Value;
                        }
                        else
                        {
                            // Non-function expressions return the matched text with its braces,
                            // and a text with no match at all is returned unchanged below.
                            return m.Value;
                        }
                    }
                }
            }

            return text;
        }

        /// <summary>
        /// Adds the variable value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        private void AddVariableValue(string key, object value)
        {
            // Without the buffer nothing is stored, so each VAR resolves its key again and
            // re-evaluates any expression text the key holds.
            if (UseVariableBuffer)
            {
                // The evaluated value replaces any entry under the key, including one passed to
                // the constructor.
                variables[key] = value;
            }
        }

        /// <summary>
        /// Gets the get value function.
        /// </summary>
        /// <value>
        /// The get value function.
        /// </value>
        private GetValueDelegate GetValueFunction
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        private object GetValue(string key)
        {
            // Resolves a key against, in order, the fixed date names, the variable dictionary and
            // the delegate. An optional format follows a colon, so "Price:N2" looks up "Price" and
            // formats the result with "N2".
            object result = null;
            // Starting with no keys lets the fixed date names, which return early, and an empty
            // key skip the formatting step at the end.
            string[] keys = new string[0];

            // The fixed names are matched against the whole key, so they cannot be overridden by a
            // variable of the same name. "Now:HH" does not hit the "Now" case; it goes to the
            // default branch and looks up "Now" among the variables and the delegate.
            switch (key)
            {
                case "Now":
                    return DateTime.Now;

                case "Today":
                    return DateTime.Today;

                case "CurrentYear":
                    return DateTime.Today.Year;

                case "CurrentMonth":
                    return DateTime.Today.Month;

                case "CurrentDay":
                    return DateTime.Today.Day;

                case "EndOfCurrentMonth":
                    // The first day of next month minus one day is the last day of this month; in
                    // a leap-year February this gives the 29th.
                    return new DateTime(DateTime.Today.AddMonths(1).Year, DateTime.Today.AddMonths(1).Month, 1).AddDays(-1);

                case "StartOfCurrentMonth":
                    return new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

                case "LastDayOfCurrentMonth":
                    // Same computation as EndOfCurrentMonth but returns only the day number, for
                    // example 30 in a 30-day month.
                    return new DateTime(DateTime.Today.AddMonths(1).Year, DateTime.Today.AddMonths(1).Month, 1).AddDays(-1).Day;

                default:
                    if (!string.IsNullOrEmpty(key))
                    {
                        // Only the text between the first and second colon is used as the format,
                        // so "Time:HH:mm" formats with "HH" alone.
                        keys = key.Split(':');

                        // The variable dictionary takes precedence over the delegate; a key
                        // present in the dictionary with a null value still returns null without
                        // asking the delegate.
                        if (variables.ContainsKey(keys[0]))
                        {
                            result = variables[keys[0]];
                        }
                        else
                        {
                            // With no delegate an unknown key resolves to null.
                            result = getValueFunction != null ? getValueFunction(keys[0]) : null;
                        }
                    }
                    break;
            }

            if (keys.Length > 1)
            {
                // The formatted result is always a string, made with the current thread culture
                // rather than en-US, and a null result formats to an empty string.
                result = string.Format("{0:" + keys[1] + "}", result);
            }

            return result;
        }
        #region Static Functions

        /// <summary>
        /// Parses the specified text.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="variables">The variables.</param>
        /// <returns></returns>
        public static string Parse(string text, IDictionary<string, object> variables)
            => FunctionParser.Parse(text, variables, true);

        /// <summary>
        /// Parses the specified text.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="variables">The variables.</param>
        /// <returns></returns>
        public static string Parse(string text, IDictionary<string, object> variables, bool useVariableBuffer)
        {
            // A new parser is built for every call, so buffered values last only for the duration
            // of this single parse.
            var parser = new FunctionParser(variables) { UseVariableBuffer = useVariableBuffer };
            return parser.Parse(text);
        }

        /// <summary>
        /// Parses the specified text.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="getValueFunction">The get value function.</param>
        /// <returns></returns>
        public static string Parse(string text, GetValueDelegate getValueFunction)
            => FunctionParser.Parse(text, getValueFunction, true);


        /// <summary>
        /// Parses the specified text.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="getValueFunction">The get value function.</param>
        /// <returns></returns>
        public static string Parse(string text, GetValueDelegate getValueFunction, bool useVariableBuffer)
        {
            var parser = new FunctionParser(getValueFunction) { UseVariableBuffer = useVariableBuffer };
            return parser.Parse(text);
        }
        #endregion

        /// <summary>
        /// XML-serialisable list of entries, each holding one or more keys and a value text. The
        /// indexer returns the value of the entry that best matches the requested keys, and
        /// assigning Parser passes the parser to every entry so their value text can be expanded as
        /// an expression.
        /// </summary>
        [XmlType("Dictionary")]
        public class MultipleKeyDictionary
        {
            private FunctionParser parser;
            private List<DictionaryEntry> entries = new List<DictionaryEntry>();
            protected readonly static XmlSerializerNamespaces xmlNamespace = new XmlSerializerNamespaces();

            /// <summary>
            /// Gets the entries.
            /// </summary>
            /// <value>
            /// The entries.
            /// </value>
            [XmlElement("Entry")]
            public List<DictionaryEntry> Entries
            {
                get
                {
                    return this.entries;
                }
            }

            /// <summary>
            /// Gets the <see cref="Object"/> with the specified keys.
            /// </summary>
            /// <value>
            /// The <see cref="Object"/>.
            /// </value>
            /// <param name="keys">The keys.</param>
            /// <returns></returns>
            public object this[params string[] keys]
            {
                // Entries are ranked by Match score; OrderByDescending is stable, so among equal
                // scores the earliest entry wins. Example: asking for ("A","B") where the entries
                // carry keys [A,B,C] and [A,B] scores them 2/3 and 1, and the second entry's value
                // is returned.
                get
                {
                    if (keys != null && keys.Length > 0)
                    {
                        var entry = Entries.OrderByDescending(e => e.Match(keys)).FirstOrDefault();

                        // A top score of zero means no entry matched, so the indexer returns null,
                        // as it does for null or empty keys.
                        if (entry != null && entry.Match(keys) > 0f)
                        {
                            return entry.ValueObject;
                        }
                    }

                    return null;
                }
            }

            /// <summary>
            /// Gets or sets the parser.
            /// </summary>
            /// <value>
            /// The parser.
            /// </value>
            internal FunctionParser Parser
            {
                get
                {
                    return parser;
                }

                // Reassigning the same parser does nothing; a different one is pushed down to the
                // existing entries.
                set
                {
                    if (parser != value)
                    {
                        parser = value;
                        this.OnParserChanged();
                    }
                }
            }

            /// <summary>
            /// Writes this dictionary in the same element layout that Parse reads.
            /// </summary>
            public string WriteXml()
            {
                return WriteXml(this);
            }

            #region Protected

            /// <summary>
            /// Called when [parser changed].
            /// </summary>
            protected virtual void OnParserChanged()
            {
                // Only entries already in the list receive the parser, and setting Parser to null
                // leaves each entry's previous parser in place.
                if (this.Parser != null)
                {
                    foreach (var entry in Entries)
                    {
                        entry.Parser = this.Parser;
                    }
                }
            }

            /// <summary>
            /// Parses the specified text.
            /// </summary>
            /// <param name="text">The text.</param>
            /// <returns></returns>
            public static MultipleKeyDictionary Parse(string text)
            {
                // Empty or null text yields null rather than an empty dictionary.
                MultipleKeyDictionary result = null;

                if (!string.IsNullOrEmpty(text))
                {
                    using (StringReader sr = new StringReader(text))
                    using (XmlReader reader = XmlReader.Create(sr, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                    {
                        var serializer = new XmlSerializer(typeof(MultipleKeyDictionary));
                        result = serializer.Deserialize(reader) as MultipleKeyDictionary;
                        sr.Close();
                    }
                }

                return result;
            }

            /// <summary>
            /// Writes the XML.
            /// </summary>
            /// <param name="item">The item.</param>
            /// <returns></returns>
            protected static string WriteXml(MultipleKeyDictionary item)
            {
                // The serializer is created on each call and its output is returned as a string.
                using (StringWriter sw = new StringWriter())
                {
                    var xmlSerializer = new XmlSerializer(typeof(MultipleKeyDictionary));
                    xmlSerializer.Serialize(sw, item, xmlNamespace);
                    return sw.ToString();
                }
            }

            #endregion

            /// <summary>
            /// One dictionary entry. Its keys can be given as a Key attribute, as Key elements or
            /// both; every source appends to the same Keys list.
            /// </summary>
            [XmlType("Entry")]
            public class DictionaryEntry
            {
                /// <summary>
                /// Cached key ids, filled on the first Match call; keys added after that are not
                /// seen by Match.
                /// </summary>
                private string[] keyStrings;
                /// <summary>
                /// Holds either a value set directly or the cached expansion of ValueString.
                /// </summary>
                private object valueObject;
                private List<DictionaryKey> keys = new List<DictionaryKey>();

                /// <summary>
                /// Gets or sets the value string.
                /// </summary>
                /// <value>
                /// The value string.
                /// </value>
                [XmlAttribute("Value")]
                public string ValueString { get; set; }

                /// <summary>
                /// Gets or sets the key.
                /// </summary>
                /// <value>
                /// The key.
                /// </value>
                [XmlAttribute("Key")]
                public string Key
                {
                    get
                    {
                        // Returns a value only when there is exactly one key, so XmlSerializer
                        // omits the attribute for zero or several keys; ShouldSerializeKeys covers
                        // the other cases with elements.
                        return this.Keys.Count == 1 ? this.Keys[0].Id : null;
                    }

                    set
                    {
                        // The setter appends rather than replaces, and empty text adds nothing.
                        if (!string.IsNullOrEmpty(value))
                        {
                            this.Keys.Add(new DictionaryKey() { Id = value });
                        }
                    }
                }

                /// <summary>
                /// Gets the keys.
                /// </summary>
                /// <value>
                /// The keys.
                /// </value>
                [XmlElement("Key")]
                public List<DictionaryKey> Keys
                {
                    get
                    {
                        return this.keys;
                    }
                }

                /// <summary>
                /// Writes the Key elements only when the single key is not already written as the
                /// Key attribute, so that WriteXml read back by Parse gives the same keys.
                /// </summary>
                /// <returns></returns>
                public bool ShouldSerializeKeys()
                {
                    return this.Keys.Count != 1;
                }

                /// <summary>
                /// Reading with a parser assigned expands ValueString through Parser.Parse; without
                /// a parser, or with an empty ValueString, the raw ValueString is returned.
                /// </summary>
                [XmlIgnore]
                public object ValueObject
                {
                    get
                    {
                        if (this.valueObject == null && this.Parser != null && !string.IsNullOrEmpty(ValueString))
                        {
                            if (this.Parser.UseVariableBuffer)
                            {
                                // With the buffer on, the expansion is cached, so later reads
                                // return the same string even if variables change.
                                this.valueObject = this.Parser.Parse(ValueString);
                            }
                            else
                            {
                                // Without the buffer nothing is cached, so every read expands the
                                // text again against the parser's current variables.
                                return this.Parser.Parse(ValueString);
                            }
                        }

                        // A value assigned through the setter is returned as is and never
                        // expanded.
                        return this.valueObject ?? this.ValueString;
                    }

                    set
                    {
                        this.valueObject = value;
                    }
                }

                /// <summary>
                /// Gets or sets the parser.
                /// </summary>
                /// <value>
                /// The parser.
                /// </value>
                [XmlIgnore]
                internal FunctionParser Parser
                {
                    // Set by the owning dictionary when its parser changes; excluded from XML.
                    get;
                    set;
                }

                /// <summary>
                /// Match
                /// </summary>
                /// <param name="keys"></param>
                /// <returns></returns>
                public float Match(params string[] keys)
                {
                    // Scores how well the requested keys cover this entry: entry keys are checked
                    // in their own order, counting stops at the first one not requested, and the
                    // count is divided by the number of entry keys.
                    float result = 0f;
                    int keysFound = 0;

                    // A request with more keys than the entry scores zero, so ("A","B") never
                    // matches an entry that has only [A].
                    if (keys != null && keys.Length > 0 && keys.Length <= this.Keys.Count)
                    {
                        if (this.keyStrings == null)
                        {
                            this.keyStrings = Keys.Select(k => k.Id).ToArray();
                        }

                        // Order matters on the entry side only: for an entry [C,A,B] and a request
                        // ("A","B","X"), C is missing, counting stops at once and the score is 0,
                        // although A and B are present.
                        foreach (var key in keyStrings)
                        {
                            if (!keys.Contains(key))
                            {
                                break;
                            }
                            else
                            {
                                keysFound++;
                            }
                        }

                        // Example: entry [A,B,C] and request ("B","A") gives A found, B found, C
                        // missing, so 2 / 3 = 0.667.
                        result = 1f * keysFound / Keys.Count;
                    }

                    return result;
                }

                /// <summary>
                /// Returns a string that represents the current object.
                /// </summary>
                /// <returns>
                /// A string that represents the current object.
                /// </returns>
                public override string ToString()
                {
                    // Shows the keys joined by commas and the raw ValueString, not the expanded
                    // value.
                    return string.Format("Keys=\"{0}\" Value=\"{1}\"", string.Join(",", this.Keys.Select(k => k.Id).ToArray()), this.ValueString);
                }
            }

            /// <summary>
            /// One key of an entry. The id can be written either as the Id attribute or as the
            /// element text, since both properties read and write the same Id.
            /// </summary>
            [XmlType("Key")]
            public class DictionaryKey
            {
                /// <summary>
                /// Gets or sets the identifier.
                /// </summary>
                /// <value>
                /// The identifier.
                /// </value>
                [XmlAttribute("Id")]
                public string Id { get; set; }

                /// <summary>
                /// Gets or sets the identifier value.
                /// </summary>
                /// <value>
                /// The identifier value.
                /// </value>
                [XmlText]
                public string IdValue
                {
                    get
                    {
                        return Id;
                    }

                    set
                    {
                        Id = value;
                    }
                }

                /// <summary>
                /// Returns a string that represents the current object.
                /// </summary>
                /// <returns>
                /// A string that represents the current object.
                /// </returns>
                public override string ToString()
                {
                    return Id;
                }
            }
        }

        /// <summary>
        /// Base of the expression tree. Parse is the single entry point that picks the concrete
        /// node; Evaluate fills Value, and callers read Value rather than relying on the boolean
        /// result.
        /// </summary>
        private abstract class Expression
        {
            /// <summary>
            /// The opening squar bracket
            /// </summary>
            public const char OpeningSquarBracket = '[';

            /// <summary>
            /// The closing squar bracket
            /// </summary>
            public const char ClosingSquarBracket = ']';

            /// <summary>
            /// The left paranthesis
            /// </summary>
            public const char LeftParanthesis = '(';

            /// <summary>
            /// The right paranthesis
            /// </summary>
            public const char RightParanthesis = ')';

            /// <summary>
            /// The string delimiters
            /// </summary>
            public readonly static char[] StringDelimiters = new char[] { '\"', '\'' };

            /// <summary>
            /// The default culture
            /// </summary>
            public readonly static IFormatProvider DefaultCulture = new CultureInfo("en-Us");

            /// <summary>
            /// Gets the value.
            /// </summary>
            /// <value>
            /// The value.
            /// </value>
            public object Value
            {
                get;
                // Set only by Evaluate in the node types; it stays null until then.
                protected set;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="Expression"/> class.
            /// </summary>
            /// <param name="parser">The parser.</param>
            /// <param name="expression">The expression.</param>
            public Expression(FunctionParser parser, string expression)
            {
                this.Parser = parser;
                this.Text = expression;
            }

            /// <summary>
            /// Gets the parser.
            /// </summary>
            /// <value>
            /// The parser.
            /// </value>
            public FunctionParser Parser
            {
                get;
                private set;
            }

            /// <summary>
            /// Gets the text.
            /// </summary>
            /// <value>
            /// The text.
            /// </value>
            public string Text
            {
                get;
                private set;
            }

            /// <summary>
            /// Gets the string value.
            /// </summary>
            /// <value>
            /// The string value.
            /// </value>
            public string StringValue
            {
                get
                {
                    // A null value gives an empty string; other values use the en-US culture, so
                    // 0.5 gives "0.5" and a bool gives "True".
                    return this.Value != null ? Convert.ToString(this.Value, Expression.DefaultCulture) : string.Empty;
                }
            }

            /// <summary>
            /// Evaluates this instance.
            /// </summary>
            public virtual bool Evaluate()
            {
                // Base nodes produce no value and leave Value null.
                return false;
            }

            /// <summary>
            /// Parses this instance.
            /// </summary>
            public static Expression Parse(FunctionParser parser, string text)
            {
                // StringRecognition records quoted spans and square-bracket pairs outside quotes,
                // so a bracket inside '...' or "..." is left as literal text.
                var stringRecognition = new StringRecognition(text);
                string squarBracketExpression = null;

                // Each "[name]" becomes "VAR(name)" before parsing, so "[Price]" resolves through
                // the variable lookup. The replacement is textual and affects every occurrence of
                // the same bracket text. Ranges are recorded as their closing bracket is seen, so
                // inner brackets are rewritten before outer ones, and an outer range is found in
                // the text with its inner brackets already rewritten.
                var rewritten = new List<string>();

                foreach (var squarBracketRange in stringRecognition.SquareBracketRanges)
                {
                    // Example for "[x[y]]": the ranges arrive as "[y]" then "[x[y]]". The first
                    // pass turns the text into "[xVAR(y)]". The second pass rewrites the outer
                    // range's inner text "x[y]" with the earlier result into "[xVAR(y)]", which
                    // now matches the current text, giving "VAR(xVAR(y))".
                    squarBracketExpression = OpeningSquarBracket + rewritten.Aggregate(squarBracketRange.Text.Substring(1, squarBracketRange.Text.Length - 2),
                        (t, r) => t.Replace(r, "VAR(" + r.Substring(1, r.Length - 2) + ")")) + ClosingSquarBracket;
                    rewritten.Add(squarBracketExpression);
                    // String.Replace changes every occurrence, so "[a] = [a]" becomes "VAR(a) =
                    // VAR(a)" in the first pass, and the second range then finds nothing left to
                    // replace.
                    text = text.Replace(squarBracketExpression, "VAR(" + squarBracketExpression.Substring(1, squarBracketExpression.Length - 2) + ")");
                }

                // One enclosing pair of parentheses is removed, so "(x = 1 ? 'a' : 'b')" is parsed
                // as a conditional and "(1,2)" as a list.
                text = Expression.GetValue(text);

                Expression result = null;

                // The order matters. A whole "NAME(...)" text is taken as a call before commas or
                // operators are considered. The conditional is tried before the comparison, so in
                // "a = b ? c : d" the condition "a = b" is parsed recursively. The comparison is
                // tried before the list, so "x = 1, 2" becomes a comparison of x with the list (1,
                // 2).
                result = Function.Parse(parser, text);
                result = result ?? ConditionalOperator.Parse(parser, text);
                result = result ?? BinaryOperator.Parse(parser, text);
                result = result ?? Array.Parse(parser, text);
                // Parameter.Parse always returns a node, so the result of this method is never
                // null.
                result = result ?? Parameter.Parse(parser, text);

                return result;
            }

            /// <summary>
            /// Splits the specified text.
            /// </summary>
            /// <param name="text">The text.</param>
            /// <param name="delimiter">The delimiter.</param>
            /// <returns></returns>
            public static string[] Split(string text, string delimiter)
                => Split(text, new string[] { delimiter }, false);

            /// <summary>
            /// Splits the specified text.
            /// </summary>
            /// <param name="text">The text.</param>
            /// <param name="delimiters">The delimiters.</param>
            /// <returns></returns>
            public static string[] Split(string text, string[] delimiters, bool includeDelimiter)
            {
                // Null becomes empty and outer whitespace is trimmed. An empty text with
                // delimiters produces an empty array, which is how "F()" gets no parameters.
                text = (text ?? string.Empty).Trim();

                List<string> result = new List<string>();
                StringBuilder currentText = new StringBuilder();
                StringRecognition stringRecognition = new StringRecognition(text);
                // Depth of parentheses outside quoted spans; delimiters count only at depth zero
                // or below.
                int parantheseCount = 0;
                string delimiter = null;

                if (delimiters != null && delimiters.Length > 0)
                {
                    for (int i = 0; i < text.Length; i++)
                    {
                        // Parentheses inside quotes do not change the depth, so in "f(')', 1)" the
                        // quoted ")" does not close the call.
                        if (!stringRecognition.IsInString(i))
                        {
                            switch (text[i])
                            {
                                case Expression.LeftParanthesis:
                                    parantheseCount++;
                                    break;

                                case Expression.RightParanthesis:
                                    parantheseCount--;
                                    break;
                            }
                        }

                        // The delimiter is looked for at every index, including inside strings;
                        // the condition below discards matches inside quotes or parentheses.
                        delimiter = MatchDelimiter(text, i, delimiters);

                        // The last character always ends the current item, and it is appended
                        // first so it is not lost. Example: "a(1,2),b" split on "," yields
                        // "a(1,2)" and "b", because the first two commas lie at depth one.
                        if ((!stringRecognition.IsInString(i) && parantheseCount <= 0 && delimiter != null) || i == text.Length - 1)
                        {
                            if (i == text.Length - 1)
                                currentText.Append(text[i]);

                            // Items are trimmed and can be empty: "a,,b" gives "a", "" and "b".
                            result.Add(currentText.ToString().Trim());

                            if (delimiter != null)
                            {
                                // The conditional and comparison parsers ask for the delimiters to
                                // be returned, so they can check which operator sits between the
                                // operands.
                                if (includeDelimiter)
                                    result.Add(delimiter);

                                // Skips the rest of a multi-character delimiter, so "==" is
                                // consumed as one operator and its second "=" is not matched
                                // again.
                                i += delimiter.Length - 1;
                            }

                            currentText = new StringBuilder();
                        }
                        else
                        {
                            currentText.Append(text[i]);
                        }
                    }
                }
                else
                {
                    // Without delimiters the trimmed text is returned as the only item.
                    result.Add(text);
                }

                return result.ToArray();
            }

            /// <summary>
            /// Matches the delimiter.
            /// </summary>
            /// <param name="text">The text.</param>
            /// <param name="position">The position.</param>
            /// <param name="delimiters">The delimiters.</param>
            /// <returns></returns>
            public static string MatchDelimiter(string text, int position, string[] delimiters)
            {
                // The first delimiter in array order that matches wins, so where one delimiter is
                // a prefix of another, the longer one must come earlier to be found.
                for (int i = 0; i < delimiters.Length; i++)
                {
                    // At least one character must follow the delimiter, so a delimiter ending at
                    // the last character is never matched: "a," gives no match at its final comma,
                    // while "a,b" matches at index 1 because 3 >= 1 + 1 + 1.
                    if (text.Length >= position + 1 + delimiters[i].Length)
                    {
                        if (text.Substring(position, delimiters[i].Length) == delimiters[i])
                            return delimiters[i];
                    }
                }

                return null;
            }

            /// <summary>
            /// Gets the value by cutting only the leading and trailing paranthese, 
            /// Example (((Paranthse))) it will remove only the outter ones
            /// </summary>
            /// <param name="expression"></param>
            /// <returns>
            /// The value.
            /// </returns>
            public static string GetValue(string expression)
            {
                // Outer whitespace is trimmed before checking, so " (x) " also becomes "x".
                expression = (expression ?? string.Empty).Trim();

                return expression.Length >= 2
                    && expression[0] == LeftParanthesis
                    && expression[expression.Length - 1] == RightParanthesis
                    ? expression.Substring(1, expression.Length - 2) : expression;
            }

            /// <summary>
            /// Gets the string without the delimiters.
            /// </summary>
            /// <param name="expression">The expression.</param>
            /// <returns></returns>
            public static string GetString(string expression)
            {
                // Removes one pair of matching quotes: "'abc'" gives "abc", while "'abc\"" is
                // returned unchanged because its ends differ. A backslash inside the text stays in
                // the result.
                expression = (expression ?? string.Empty).Trim();

                return expression.Length >= 2
                    && expression[0] == expression[expression.Length - 1]
                    && Expression.StringDelimiters.Contains(expression[0])
                    ? expression.Substring(1, expression.Length - 2) : expression;
            }

            /// <summary>
            /// Returns a <see cref="System.String" /> that represents this instance.
            /// </summary>
            /// <returns>
            /// A <see cref="System.String" /> that represents this instance.
            /// </returns>
            public override string ToString()
            {
                return this.Text;
            }

            /// <summary>
            /// Scans the text once in the constructor, recording quoted spans and square-bracket
            /// pairs found outside quotes; later queries only read those lists.
            /// </summary>
            public class StringRecognition
            {
                /// <summary>
                /// Index range within the scanned text, with both Start and End inclusive. End
                /// stays 0 until it is set when the closing character is found.
                /// </summary>
                public class Range
                {
                    /// <summary>
                    /// The text
                    /// </summary>
                    private string text;

                    /// <summary>
                    /// Initializes a new instance of the <see cref="Range"/> class.
                    /// </summary>
                    /// <param name="text">The text.</param>
                    /// <param name="start">The start.</param>
                    public Range(string text, int start)
                    {
                        this.text = text;
                        this.Start = start;
                    }

                    /// <summary>
                    /// Gets or sets the start.
                    /// </summary>
                    /// <value>
                    /// The start.
                    /// </value>
                    public int Start
                    {
                        get;
                        set;
                    }

                    /// <summary>
                    /// Gets or sets the end.
                    /// </summary>
                    /// <value>
                    /// The end.
                    /// </value>
                    public int End
                    {
                        get;
                        set;
                    }

                    /// <summary>
                    /// Gets the text.
                    /// </summary>
                    /// <value>
                    /// The text.
                    /// </value>
                    public string Text
                    {
                        get
                        {
                            // Example: in "ab[c]d" a range with Start 2 and End 4 gives "[c]"; an
                            // End before Start gives an empty string.
                            return this.Start <= this.End ? this.text.Substring(this.Start, this.End - this.Start + 1) : string.Empty;
                        }
                    }

                    /// <summary>
                    /// Contains
                    /// </summary>
                    /// <param name="index"></param>
                    /// <returns></returns>
                    public bool Contains(int index)
                    {
                        return index >= this.Start && index <= this.End;
                    }

                    /// <summary>
                    /// Returns a <see cref="System.String" /> that represents this instance.
                    /// </summary>
                    /// <returns>
                    /// A <see cref="System.String" /> that represents this instance.
                    /// </returns>
                    public override string ToString()
                    {
                        return string.Format("{0},{1}", this.Start, this.End);
                    }
                }

                /// <summary>
                /// The text
                /// </summary>
                private string text;

                /// <summary>
                /// The string delimiter ranges
                /// </summary>
                private List<Range> stringDelimiterRanges = new List<Range>();

                /// <summary>
                /// The square bracket ranges
                /// </summary>
                private List<Range> squareBracketRanges = new List<Range>();

                /// <summary>
                /// Initializes a new instance of the <see cref="StringRecognition"/> class.
                /// </summary>
                /// <param name="text">The text.</param>
                public StringRecognition(string text)
                {
                    // A null text is treated as empty. The loop below reads the text parameter
                    // itself, so it relies on that parameter being non-null.
                    this.text = text ?? string.Empty;

                    // Remembering the previous character lets a quote preceded by a backslash
                    // count as text, so 'it\'s' stays one quoted span.
                    char previousCharacter = '\0';
                    char stringDelimiter = '\0';
                    Range stringDelimiterRange = null;

                    Range squareBracketRange = null;
                    List<Range> squareBracketRangeStack = new List<Range>();

                    for (int i = 0; i < this.text.Length; i++)
                    {
                        // Only the quote kind that opened a span can close it, so an apostrophe
                        // inside a double-quoted span is ordinary text.
                        if (Expression.StringDelimiters.Contains(text[i]) && previousCharacter != '\\')
                        {
                            if (stringDelimiter == 0)
                            {
                                stringDelimiter = text[i];
                                // An opening quote with no closing partner is never added to the
                                // string ranges, so IsInString reports its text as outside a
                                // string, while the bracket scan below still skips everything
                                // after it.
                                stringDelimiterRange = new Range(text, i);
                            }
                            else if (stringDelimiter == text[i])
                            {
                                stringDelimiter = '\0';

                                if (stringDelimiterRange != null)
                                {
                                    stringDelimiterRange.End = i;
                                    this.stringDelimiterRanges.Add(stringDelimiterRange);
                                    stringDelimiterRange = null;
                                }
                            }
                        }

                        // Brackets are tracked only outside quoted spans. At an opening quote the
                        // range has just been created, so that character is already skipped.
                        if (stringDelimiterRange == null)
                        {
                            if (text[i] == Expression.OpeningSquarBracket)
                            {
                                // Open brackets are pushed onto a stack, and a range is recorded
                                // only when it closes, so inner pairs are listed before outer
                                // ones: "[a[b]]" records "[b]" first, then "[a[b]]".
                                squareBracketRangeStack.Add(squareBracketRange = new Range(text, i));
                            }
                            else if (text[i] == Expression.ClosingSquarBracket)
                            {
                                // A closing bracket with no open bracket is ignored, and an
                                // opening bracket that is never closed is never recorded.
                                if (squareBracketRange != null)
                                {
                                    squareBracketRange.End = i;
                                    this.squareBracketRanges.Add(squareBracketRange);
                                    squareBracketRangeStack.Remove(squareBracketRange);
                                    // After closing, the innermost still-open bracket becomes
                                    // current again.
                                    squareBracketRange = squareBracketRangeStack.Count > 0 ? squareBracketRangeStack.Last() : null;
                                }
                            }
                        }

                        previousCharacter = text[i];
                    }
                }

                /// <summary>
                /// Gets the strings.
                /// </summary>
                /// <value>
                /// The strings.
                /// </value>
                public string[] Strings
                {
                    get
                    {
                        // Returns the quoted spans with their quote characters included.
                        return this.stringDelimiterRanges.Select(r => this.text.Substring(r.Start, r.End - r.Start + 1)).ToArray();
                    }
                }

                /// <summary>
                /// Gets the residual text.
                /// </summary>
                /// <value>
                /// The residual text.
                /// </value>
                public string ResidualText
                {
                    get
                    {
                        // The text with every quoted span removed, quotes included: f("(", x)
                        // gives f(, x).
                        StringBuilder sb = new StringBuilder();

                        for (int i = 0; i < this.text.Length; i++)
                        {
                            if (!this.IsInString(i))
                            {
                                sb.Append(this.text[i]);
                            }
                        }

                        return sb.ToString();
                    }
                }

                /// <summary>
                /// Gets the open paranthesis count.
                /// </summary>
                /// <value>
                /// The open paranthesis count.
                /// </value>
                public int OpenParanthesisCount
                {
                    // Net number of unclosed left parentheses outside quotes.
                    get
                    {
                        string value = this.ResidualText;
                        int paranthesisCount = 0;

                        for (int i = 0; i < value.Length; i++)
                        {
                            switch (value[i])
                            {
                                case Expression.LeftParanthesis:
                                    paranthesisCount++;
                                    break;

                                case Expression.RightParanthesis:
                                    paranthesisCount--;
                                    break;
                            }

                            // The count is clamped at zero whenever it goes negative, so ")("
                            // gives 1 and "())" gives 0.
                            if (paranthesisCount < 0)
                                paranthesisCount = 0;
                        }

                        return paranthesisCount;
                    }
                }

                /// <summary>
                /// Gets the square bracket ranges.
                /// </summary>
                /// <value>
                /// The square bracket ranges.
                /// </value>
                public IEnumerable<Range> SquareBracketRanges
                {
                    get
                    {
                        return this.squareBracketRanges;
                    }
                }

                /// <summary>
                /// Determines whether the specified index is in string.
                /// </summary>
                /// <param name="index">The index.</param>
                /// <returns>
                ///   <c>true</c> if the specified index is in string; otherwise, <c>false</c>.
                /// </returns>
                public bool IsInString(int index)
                {
                    // Linear scan over all recorded spans; Split calls this for each character,
                    // once or twice.
                    foreach (var delimiterRange in this.stringDelimiterRanges)
                    {
                        if (delimiterRange.Contains(index))
                        {
                            return true;
                        }
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Comma-separated list; its value is an object array of the element values, in order.
        /// </summary>
        private class Array : Expression
        {
            /// <summary>
            /// The values
            /// </summary>
            private Expression[] values;

            /// <summary>
            /// Initializes a new instance of the <see cref="Array"/> class.
            /// </summary>
            /// <param name="parser">The parser.</param>
            /// <param name="text">The text.</param>
            /// <param name="values">The values.</param>
            private Array(FunctionParser parser, string text, Expression[] values)
                : base(parser, text)
            {
                this.Values = values;
            }

            /// <summary>
            /// Sets the values.
            /// </summary>
            /// <value>
            /// The values.
            /// </value>
            public Expression[] Values
            {
                get
                {
                    // Never returns null, so Evaluate can loop without a check.
                    return this.values ?? new Expression[0];
                }

                set
                {
                    this.values = value;
                }
            }

            /// <summary>
            /// Evaluates this instance.
            /// </summary>
            public override bool Evaluate()
            {
                var values = new List<object>();

                foreach (var expression in this.Values)
                {
                    // Each element is evaluated and its Value added, including a null from an
                    // element that produced nothing, so positions stay aligned with the text.
                    expression.Evaluate();
                    values.Add(expression.Value);
                }

                this.Value = values.ToArray();

                return true;
            }

            /// <summary>
            /// Parses the specified expression.
            /// </summary>
            /// <param name="text">The expression.</param>
            /// <returns></returns>
            public static Array Parse(FunctionParser parser, string text)
            {
                // Commas inside quotes or parentheses do not split, so "'a,b'" stays one item.
                // Fewer than two items means the text is not a list.
                var items = Expression.Split(text, ",");

                if (items.Length > 1)
                {
                    return new Array(parser, text, items.Select(s => Expression.Parse(parser, s)).ToArray());
                }

                return null;
            }
        }

        /// <summary>
        /// Never instantiated itself; Parse turns "c ? a : b" into an IIF function node.
        /// </summary>
        private class ConditionalOperator : Expression
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="ConditionalOperator"/> class.
            /// </summary>
            /// <param name="parser">The parser.</param>
            /// <param name="text">The text.</param>
            private ConditionalOperator(FunctionParser parser, string text)
                : base(parser, text)
            {
            }

            /// <summary>
            /// Parses the specified expression.
            /// </summary>
            /// <param name="text">The expression.</param>
            /// <returns></returns>
            public static Function Parse(FunctionParser parser, string text)
            {
                // Example: "x ? 1 : 2" splits into x, "?", 1, ":" and 2. A nested conditional in a
                // branch gives more than five items unless it is wrapped in parentheses, as in "a
                // ? (b ? c : d) : e". A bracket name with a format, such as "[P:N2]", is already
                // inside VAR(...) here, so its colon is ignored by the split.
                var items = Expression.Split(text, new string[] { "?", ":" }, true);

                if (items.Length == 5 && items[1] == "?" && items[3] == ":")
                {
                    // The condition must evaluate to a bool for IIF to choose a branch. Example:
                    // "[Qty] = 0 ? 'none' : [Qty]" with Qty resolving to the int 0 compares "0"
                    // with "0" as strings, which is true, and yields "none".
                    return new Function(parser, text, "IIF",
                         new Expression[] {
                             Expression.Parse(parser, items[0]),
                             Expression.Parse(parser, items[2]),
                             Expression.Parse(parser, items[4])
                         });
                }

                return null;
            }
        }

        /// <summary>
        /// Turns one top-level comparison operator into the matching comparison function node.
        /// </summary>
        private class BinaryOperator : Expression
        {
            /// <summary>
            /// The operators
            /// </summary>
            private readonly static Dictionary<string, string> Operators;

            /// <summary>
            /// Initializes the <see cref="BinaryOperator"/> class.
            /// </summary>
            static BinaryOperator()
            {
                // Maps operator text to a function name. Split matches delimiters in the key order
                // of this dictionary, so "==" must be found before "=", or it would split into "="
                // and a leftover "=" at the start of the right operand.
                BinaryOperator.Operators = new Dictionary<string, string>();
                BinaryOperator.Operators.Add("==", "ISEQUAL");
                BinaryOperator.Operators.Add("=", "ISEQUAL");
                BinaryOperator.Operators.Add("!=", "ISUNEQUAL");
                BinaryOperator.Operators.Add("<>", "ISUNEQUAL");
                BinaryOperator.Operators.Add("~=", "LIKE");
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="BinaryOperator"/> class.
            /// </summary>
            /// <param name="parser">The parser.</param>
            /// <param name="text">The text.</param>
            private BinaryOperator(FunctionParser parser, string text)
                : base(parser, text)
            {
            }

            /// <summary>
            /// Parses the specified expression.
            /// </summary>
            /// <param name="text">The expression.</param>
            /// <returns></returns>
            public static Function Parse(FunctionParser parser, string text)
            {
                // Exactly three items, operand, operator and operand, are required; "a = b = c"
                // gives five items and is rejected here.
                var items = Expression.Split(text, BinaryOperator.Operators.Keys.ToArray(), true);

                if (items.Length == 3)
                {
                    // The operator text returned by Split is one of the keys, so the lookup
                    // succeeds and the Function dispatches to ISEQUAL, ISUNEQUAL or LIKE.
                    return new Function(parser, text, BinaryOperator.Operators[items[1]],
                         new Expression[] {
                            Expression.Parse(parser, items[0]),
                            Expression.Parse(parser, items[2])
                         });
                }

                return null;
            }
        }

        /// <summary>
        /// Named function call. Evaluate evaluates all parameters, then calls the method whose name
        /// equals Name, and that method sets Value.
        /// </summary>
        private class Function : Expression
        {
            /// <summary>
            /// Marks the public methods that can be called by name from expression text.
            /// </summary>
            private class ParserFunctionAttribute : Attribute { }

            /// <summary>
            /// Delegate that is represented by a ParserFunction
            /// </summary>
            /// <returns></returns>
            private delegate bool ParserFunction();

            /// <summary>
            /// The method infos
            /// </summary>
            private readonly static Dictionary<string, MethodInfo> methodInfos;

            /// <summary>
            /// The default function name
            /// </summary>
            private readonly static string defaultFunctionName;

            /// <summary>
            /// The delegates
            /// </summary>
            private readonly Dictionary<string, ParserFunction> delegates = new Dictionary<string, ParserFunction>();

            /// <summary>
            /// The vector operation types
            /// </summary>
            private enum VectorOperationTypes
            {
                /// <summary>
                /// The multiplication
                /// </summary>
                Multiplication = 0,

                /// <summary>
                /// The summation
                /// </summary>
                Summation,

                /// <summary>
                /// The division
                /// </summary>
                Division
            };

            /// <summary>
            /// Initializes the <see cref="Function"/> class.
            /// </summary>
            static Function()
            {
                // Built once per process by reflection, so adding a public instance method with
                // the attribute makes it callable with no other registration.
                Function.methodInfos = new Dictionary<string, MethodInfo>();
                // Unknown names fall back to this name. No marked method carries it, so Evaluate
                // returns false and leaves Value null, and Parse then substitutes an empty string:
                // "{foo(1)}" renders as nothing.
                Function.defaultFunctionName = "EVAL";

                // Only the first custom attribute is checked, so a method must carry
                // ParserFunctionAttribute first. The private helpers are not public and are not
                // registered.
                foreach (var methodInfo in typeof(Function).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(mi => mi.GetCustomAttributes(false).FirstOrDefault() is ParserFunctionAttribute))
                {
                    Function.methodInfos.Add(methodInfo.Name, methodInfo);
                }
            }

            /// <summary>
            /// Gets the name.
            /// </summary>
            /// <value>
            /// The name.
            /// </value>
            public string Name
            {
                get
                {
                    return this.name;
                }

                private set
                {
                    // The lookup is case-sensitive, so "sum(1,2)" is given the fallback name, not
                    // SUM.
                    this.name = !string.IsNullOrEmpty(value) && Function.methodInfos.ContainsKey(value)
                        ? value : Function.defaultFunctionName;
                }
            }

            /// <summary>
            /// The name
            /// </summary>
            private string name;

            /// <summary>
            /// Gets the parameters.
            /// </summary>
            /// <value>
            /// The parameters.
            /// </value>
            public Expression[] Parameters
            {
                get
                {
                    // Never returns null, so functions can test Length directly.
                    return this.parameters ?? new Expression[0];
                }

                private set
                {
                    this.parameters = value;
                }
            }

            /// <summary>
            /// The parameters.
            /// </summary>
            private Expression[] parameters;

            /// <summary>
            /// Initializes a new instance of the <see cref="Function"/> class.
            /// </summary>
            /// <param name="parser">The parser.</param>
            /// <param name="text">The text.</param>
            /// <param name="name">The name.</param>
            /// <param name="parameters">The parameters.</param>
            public Function(FunctionParser parser, string text, string name, IEnumerable<Expression> parameters)
                : base(parser, text)
            {
                this.Name = name;
                // Parameters are materialised once here, so a deferred Select from Parse runs its
                // Expression.Parse calls at construction.
                this.Parameters = parameters != null ? parameters.ToArray() : new Expression[0];
            }

            /// <summary>
            /// Initializes the specified expression.
            /// </summary>
            /// <param name="text">The text.</param>
            /// <param name="name">The name.</param>
            /// <param name="type">The type.</param>
            /// <param name="parameters">The parameters.</param>
            private void Initialize(string text, string name, string type, IEnumerable<Expression> parameters)
            {

            }

            /// <summary>
            /// Parses this instance.
            /// </summary>
            public static Function Parse(FunctionParser parser, string text)
            {
                if (!string.IsNullOrEmpty(text))
                {
                    // The whole text must be letters followed by a parenthesised tail. Names may
                    // not contain digits or underscores, and the greedy ".*" means the tail runs
                    // to the last ")".
                    var match = Regex.Match(text, @"^(?<name>[A-Za-z]+)\s*\((?<params>.*)\)$");

                    if (match.Success)
                    {
                        var sr = new StringRecognition(match.Groups["params"].Value);

                        // Rejects texts where the greedy match spans two calls: "SUM(1) = SUM(2)"
                        // captures "1) = SUM(2"; the leading ")" is clamped to 0 and "(" leaves 1
                        // open, so the text is left for the comparison parser.
                        if (sr.OpenParanthesisCount == 0)
                        {
                            // Parameters are split on commas at depth zero, and each is parsed
                            // recursively, so parameters can be calls, lists or conditionals.
                            return new Function(parser, text, match.Groups["name"].Value, Expression.Split(match.Groups["params"].Value, ",").Select(s => Expression.Parse(parser, s)));
                        }

                        return null;
                    }
                }

                return null;
            }

            /// <summary>
            /// Evaluates this instance.
            /// </summary>
            public override bool Evaluate()
            {
                // A non-null Value means the node was already evaluated, so it returns true
                // without recomputing. Functions that leave Value null run again on each call.
                if (this.Value == null)
                {
                    ParserFunction parserFunction = null;

                    // All parameters are evaluated before the function runs, so IIF evaluates both
                    // branches.
                    foreach (var parameter in Parameters)
                    {
                        parameter.Evaluate();
                    }

                    // The delegate cache is per instance because each delegate is bound to this
                    // node.
                    if (delegates.ContainsKey(Name))
                    {
                        parserFunction = delegates[Name];
                    }
                    else if (methodInfos.ContainsKey(Name))
                    {
                        // Binds the registered method to this instance, so the method sees this
                        // node's Parameters and Name.
                        parserFunction = Delegate.CreateDelegate(typeof(ParserFunction), this, methodInfos[Name]) as ParserFunction;
                        delegates.Add(Name, parserFunction);
                    }
                    else
                    {
                        return false;
                    }

                    return parserFunction();
                }
                else
                {
                    return true;
                }
            }

            /// <summary>
            /// Returns a <see cref="System.String" /> that represents this instance.
            /// </summary>
            /// <returns>
            /// A <see cref="System.String" /> that represents this instance.
            /// </returns>
            public override string ToString()
            {
                // Shows the resolved name, which may be the fallback name, with the original
                // parameter texts.
                return string.Format("{0}({1})", this.Name, string.Join(",", this.Parameters.Select(p => p.Text).ToArray()));
            }

            #region Functions

            /// <summary>
            /// Compare operators
            /// </summary>
            private bool Compare()
            {
                // Compare serves ISEQUAL, ISUNEQUAL and LIKE and picks the operation from Name.
                Value = false;

                if (Parameters.Length == 2)
                {
                    Value = EvaluateComparisonExpression(Parameters[0], Parameters[1], Name);
                    return true;
                }
                else
                {
                    // With the wrong number of operands the function's own text becomes the value,
                    // so Parse writes it out without braces.
                    Value = this.Text;
                    return false;
                }
            }

            /// <summary>
            /// Evaluates the comparison expression.
            /// </summary>
            /// <param name="leftExpression">The left expression.</param>
            /// <param name="rightExpression">The right expression.</param>
            /// <param name="functionName">Name of the function.</param>
            /// <returns></returns>
            private bool EvaluateComparisonExpression(Expression leftExpression, Expression rightExpression, string functionName)
            {
                // Only values typed as IEnumerable of reference type, such as the object arrays of
                // a list, count as several values. A string, or a double array from VSUM, is
                // treated as a single value.
                var lefts = (leftExpression.Value is IEnumerable<object>
                        ? leftExpression.Value as IEnumerable<object> : new object[] { leftExpression.Value }).ToArray();
                var rights = (rightExpression.Value is IEnumerable<object>
                        ? rightExpression.Value as IEnumerable<object> : new object[] { rightExpression.Value }).ToArray();
                bool result = false;

                // The result is true as soon as any left-right pair satisfies the operation. So "x
                // = 1, 2" is true if x equals either; for ISUNEQUAL it is true if any pair
                // differs, so x = 1 against (1, 2) is unequal because 1 differs from 2.
                foreach (var l in lefts)
                {
                    foreach (var r in rights)
                    {
                        // Null counts as an empty string, so a null variable equals ''.
                        var left = l ?? string.Empty;
                        var right = r ?? string.Empty;

                        // Values of different types are compared as their ToString text, so the
                        // int 5 equals the string "5". Numbers are formatted with the current
                        // culture here, not en-US.
                        if (left.GetType() != right.GetType())
                        {
                            left = left.ToString();
                            right = right.ToString();
                        }

                        switch (functionName)
                        {
                            case "ISEQUAL":
                                result = left.Equals(right);
                                break;

                            case "LIKE":
                                // The right side becomes a regular expression with each % turned
                                // into .*, unanchored: "Hello" ~= "H%o" matches "H.*o", and "abc"
                                // ~= "b" is also true. Other regex characters keep their regex
                                // meaning.
                                result = Regex.Match(left.ToString(), right.ToString().Replace("%", ".*")).Success;
                                break;

                            case "ISUNEQUAL":
                                result = !left.Equals(right);
                                break;
                        }

                        if (result)
                            return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Gets the parameters as array.
            /// </summary>
            /// <typeparam name="TElement"></typeparam>
            /// <param name="startIndex">The start index.</param>
            /// <param name="skipNullOrEmpty">if set to <c>true</c> [skip null or empty].</param>
            /// <returns></returns>
            private IEnumerable<TElement> GetParametersAsArray<TElement>(int startIndex, bool skipNullOrEmpty)
            {
                // Flattens parameters from startIndex on into one sequence; list values contribute
                // each element, and other values contribute their en-US string form.
                for (var i = startIndex; i < Parameters.Length; i++)
                {
                    // Strings are excluded from flattening so that a text is one element, not a
                    // sequence of characters.
                    if (!(Parameters[i].Value is string) && Parameters[i].Value is IEnumerable)
                    {
                        foreach (var value in Parameters[i].Value as IEnumerable)
                        {
                            // When skipping, null and empty values are dropped instead of parsed.
                            // AVG skips, so AVG('', 4, 2) gives 3; SUM does not, so the empty
                            // value counts as 0 and SUM('', 4, 2) gives 6.
                            if (skipNullOrEmpty && (value == null || value as string == string.Empty))
                                continue;

                            // Each element is converted through Parse<TElement>, so for doubles
                            // unreadable text counts as 0.
                            yield return this.Parse<TElement>((value ?? string.Empty).ToString());
                        }
                    }
                    else
                    {
                        if (skipNullOrEmpty && string.IsNullOrEmpty(Parameters[i].StringValue))
                            continue;

                        yield return this.Parse<TElement>(Parameters[i].StringValue);
                    }
                }
            }

            /// <summary>
            /// Converts the expression to Double.
            /// </summary>
            private Double? GetDouble(object expression)
            {
                // Doubles pass through unchanged; anything else is formatted and parsed with the
                // invariant culture and NumberStyles.Any, which accepts thousands separators, so
                // "1,234" gives 1234.
                if (expression is Double)
                {
                    return (Double)expression;
                }
                else
                {
                    var result = Double.NaN;

                    // TryParse leaves 0 in result when the text is not a number, so "abc" or null
                    // yields 0.
                    Double.TryParse(Convert.ToString(expression, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.InvariantInfo, out result);

                    if (result != Double.NaN)
                        return result;

                    return null;
                }
            }

            /// <summary>
            /// Gets the vector for a <paramref name="values" />.
            /// </summary>
            /// <param name="values">The values.</param>
            /// <param name="dimension">The dimension.</param>
            /// <returns></returns>
            private Double[] GetVector(object values, int dimension)
            {
                // A string or single value becomes a one-element sequence; a list value is used
                // element by element.
                var itemCollection = !(values is string) && values is IEnumerable ? values as IEnumerable : new object[] { values };
                // The vector always has the requested length; positions beyond the input stay 0,
                // so the value 5 with dimension 3 gives 5, 0, 0.
                var result = new Double[dimension >= 0 ? dimension : 0];

                int i = 0;

                foreach (var item in itemCollection)
                {
                    var d = this.GetDouble(item);
                    result[i++] = d != null ? d.Value : 0d;
                }

                return result;
            }

            /// <summary>
            /// Gets the XPath expression
            /// </summary>
            /// <param name="text">The text.</param>
            /// <returns></returns>
            private string GetXPath(string text)
            {
                // Replaces each "#name" token, where the name is letters, digits or underscores,
                // with that variable's value before the XPath is used. Example: "item[@id='#Id']"
                // with Id resolving to 7 gives "item[@id='7']".
                if (!string.IsNullOrEmpty(text))
                {
                    return Regex.Replace(text, @"#(?<key>\w+)", (m) =>
                    {
                        var value = Parser.GetValue(m.Groups["key"].Value);

                        if (value != null)
                        {
                            // A string value is itself expanded through Parser.Parse, so a
                            // variable holding brace expressions yields their result. A null or
                            // empty value leaves the "#name" token in place.
                            value = !string.IsNullOrEmpty(value as string) ? Parser.Parse(value as string) : value;
                            return !string.IsNullOrEmpty(value.ToString()) ? value.ToString() : m.Value;
                        }
                        else
                        {
                            return m.Value;
                        }
                    });
                }

                return text;
            }

            /// <summary>
            /// Applies the vector operation element-wise to all of the parameters.
            /// </summary>
            private void ApplyVectorOperation(VectorOperationTypes operationType)
            {
                // Runs only with at least two parameters that are either all single values
                // (string, primitive or null) or all enumerable; otherwise Value stays null.
                if (Parameters.Length > 1 && (
                    Parameters.All(p => (p.Value ?? string.Empty) is string || (p.Value ?? string.Empty).GetType().IsPrimitive) || Parameters.All(p => p.Value is IEnumerable)))
                {
                    // The vector length is the longest parameter, counting a single value as one
                    // element.
                    var dimension = Parameters.Max(p =>
                        ((p.Value ?? string.Empty) is string || (p.Value ?? string.Empty).GetType().IsPrimitive
                            ? new object[] { p.Value }
                            : p.Value as IEnumerable).OfType<object>().Count());

                    if (dimension > 0)
                    {
                        var result = new Double[dimension];
                        // Each parameter becomes a vector of that length, padded with zeros.
                        var itemValues = Parameters.Select(p => this.GetVector(p.Value, dimension)).ToArray();

                        if (itemValues.Length > 1)
                        {
                            // Combines position by position. Example: VSUM((1,2,3),(10,20)) gives
                            // 11, 22, 3, and VMUL of the same gives 10, 40, 0, since the missing
                            // third element of the shorter list is 0.
                            for (int i = 0; i < dimension; i++)
                            {
                                result[i] = itemValues[0][i];

                                for (int j = 1; j < itemValues.Length; j++)
                                {
                                    switch (operationType)
                                    {
                                        case VectorOperationTypes.Multiplication:
                                            result[i] *= itemValues[j][i];
                                            break;

                                        case VectorOperationTypes.Summation:
                                            result[i] += itemValues[j][i];
                                            break;

                                        case VectorOperationTypes.Division:
                                            break;
                                    }
                                }
                            }
                        }

                        this.Value = result;
                    }
                    else
                    {
                        // A length of zero, which happens only when all parameters are empty
                        // lists, yields a one-element vector holding 0.
                        this.Value = new Double[1];
                    }
                }
            }

            /// <summary>
            /// Parse
            /// </summary>
            /// <param name="value"></param>
            /// <returns></returns>
            private TValue Parse<TValue>(string value)
            {
                // Doubles are read with NumberStyles.Float and the en-US culture, so "1.5" gives
                // 1.5, while "1,5" and other unreadable text give 0.
                if (typeof(TValue) == typeof(Double))
                {
                    Double result = 0d;
                    Double.TryParse(value, System.Globalization.NumberStyles.Float, Expression.DefaultCulture, out result);
                    return (TValue)(object)result;
                }
                else if (typeof(TValue) == typeof(string))
                {
                    // Strings pass through; any other target type gets its default value.
                    return (TValue)(object)value;
                }

                return default(TValue);
            }

            [ParserFunction]
            public bool AVG()
            {
                // Average throws on an empty sequence, so AVG() with no usable values raises an
                // InvalidOperationException.
                this.Value = this.GetParametersAsArray<Double>(0, true).Average();
                return true;
            }

            [ParserFunction]
            public bool MAX()
            {
                // Empty values count as 0 here, and Max throws on an empty sequence, as Min does
                // below.
                this.Value = this.GetParametersAsArray<Double>(0, false).Max();
                return true;
            }

            [ParserFunction]
            public bool MIN()
            {
                this.Value = this.GetParametersAsArray<Double>(0, false).Min();
                return true;
            }

            [ParserFunction]
            public bool SUM()
            {
                // Sum of no values is 0.
                this.Value = this.GetParametersAsArray<Double>(0, false).Sum();
                return true;
            }

            [ParserFunction]
            public bool ISEQUAL()
            {
                // Name tells Compare which comparison to apply.
                return this.Compare();
            }

            [ParserFunction]
            public bool ISUNEQUAL()
            {
                return this.Compare();
            }

            [ParserFunction]
            public bool LIKE()
            {
                return this.Compare();
            }

            [ParserFunction]
            public bool COALESCE()
            {
                if (Parameters.Length >= 1)
                {
                    // Returns the first non-empty value in its en-US string form rather than the
                    // original object, or an empty string when all are empty: COALESCE([A],
                    // 'none').
                    this.Value = Parameters.Select(p => p.StringValue).FirstOrDefault(sv => !string.IsNullOrEmpty(sv)) ?? string.Empty;
                    return true;
                }

                return false;
            }

            [ParserFunction]
            public bool IIF()
            {
                // The condition must already be a bool, as produced by a comparison; the string
                // "true" is not accepted and the function's own text becomes the value.
                if (Parameters.Length == 3 && Parameters[0].Value is bool)
                {
                    this.Value = (bool)Parameters[0].Value ? Parameters[1].Value : Parameters[2].Value;
                    return true;
                }
                else
                {
                    this.Value = this.Text;
                    return false;
                }
            }

            [ParserFunction]
            public bool IFEMPTY()
            {
                if (Parameters.Length == 2)
                {
                    // Emptiness is judged on the string form, but the chosen parameter's original
                    // object is returned, not its text.
                    this.Value = !string.IsNullOrEmpty(Parameters[0].StringValue) ? Parameters[0].Value : Parameters[1].Value;
                    return true;
                }

                return false;
            }

            [ParserFunction]
            public bool ISEMPTY()
            {
                if (Parameters.Length == 1)
                {
                    // A null value counts as empty, as in IFEMPTY.
                    this.Value = string.IsNullOrEmpty(Parameters[0].StringValue);
                    return true;
                }

                return false;
            }

            [ParserFunction]
            public bool SWITCH()
            {
                if (Parameters.Length >= 3)
                {
                    // Cases and results alternate after the source: SWITCH([Code], 'A', 'Alpha',
                    // 'B', 'Beta'). Matching uses the source's own Equals, so an int source does
                    // not equal the string "1" that a quoted case produces.
                    var source = Parameters[0].Value ?? string.Empty;

                    for (var i = 1; i < Parameters.Length; i++)
                    {
                        // Only odd positions are tested as cases, and a final case with no result
                        // after it is ignored. With no match Value stays null, so Parse renders an
                        // empty string.
                        if ((i % 2) > 0 && Parameters.Length >= i + 2 && source.Equals(Parameters[i].Value))
                        {
                            this.Value = Parameters[i + 1].Value;
                            return true;
                        }
                    }

                    return false;
                }
                else
                {
                    return false;
                }
            }

            [ParserFunction]
            public bool CONCAT()
            {
                if (Parameters.Length >= 1)
                {
                    // Values use their plain ToString with the current culture, unlike the en-US
                    // StringValue; null becomes empty.
                    this.Value = string.Join(string.Empty, Parameters.Select(e => (e.Value ?? string.Empty).ToString()).ToArray());
                    return true;
                }
                else
                {
                    this.Value = this.Text;
                    return false;
                }
            }

            [ParserFunction]
            public bool JOIN()
            {
                if (Parameters.Length > 1)
                {
                    // The first parameter is the separator and the rest are flattened with empty
                    // values skipped: JOIN(', ', 'a', '', 'b') gives "a, b". The quotes keep the
                    // space of ", " from being trimmed away by Split.
                    this.Value = string.Join(this.Parameters[0].StringValue, this.GetParametersAsArray<string>(1, true).ToArray());
                    return true;
                }
                else
                {
                    this.Value = this.Text;
                    return false;
                }
            }

            [ParserFunction]
            public bool SUBSTRING()
            {
                if (Parameters.Length >= 2 && Parameters.Length <= 3)
                {
                    var source = (Parameters[0].Value ?? string.Empty).ToString();
                    var fromIndex = 0;
                    var toIndex = int.MaxValue;

                    // The start is 1-based: SUBSTRING('abcdef', 2, 3) turns 2 into index 1 and
                    // yields "bcd". Unreadable start text becomes 0 and then -1, which returns the
                    // whole source, as does a start beyond the end.
                    int.TryParse((Parameters[1].Value ?? string.Empty).ToString(), out fromIndex);
                    fromIndex--;

                    if (Parameters.Length == 3)
                    {
                        // Without a third parameter the length stays int.MaxValue and is capped to
                        // the rest of the string; an unreadable third parameter parses to 0 and
                        // gives an empty string.
                        int.TryParse((Parameters[2].Value ?? string.Empty).ToString(), out toIndex);
                    }

                    this.Value = (fromIndex >= 0 && fromIndex < source.Length) ? source.Substring(fromIndex, Math.Min(toIndex, source.Length - fromIndex)) : source;
                    return true;
                }
                else
                {
                    this.Value = this.Text;
                    return false;
                }
            }

            [ParserFunction]
            public bool VSUM()
            {
                // Always reports success, even when the parameters do not qualify and Value stays
                // null.
                this.ApplyVectorOperation(VectorOperationTypes.Summation);
                return true;
            }

            [ParserFunction]
            public bool VMUL()
            {
                this.ApplyVectorOperation(VectorOperationTypes.Multiplication);
                return true;
            }

            [ParserFunction]
            public bool XNODE()
            {
                string xpath = null;
                // Accepts an XElement or an XDocument, using the document's root; any other first
                // value leaves node null.
                var node = Parameters.Length > 0
                    ? Parameters[0].Value as XElement ?? (Parameters[0].Value as XDocument != null
                        ? (Parameters[0].Value as XDocument).Root : null) : null;

                // The XPath is taken from the second parameter after "#name" substitution and must
                // not end up empty.
                if (Parameters.Length == 2 &&
                    node != null &&
                    !string.IsNullOrEmpty(xpath = this.GetXPath(Parameters[1].StringValue)))
                {
                    var xml = node.XPathSelectElements(xpath).ToArray();
                    // One match yields the element, several yield an XElement array that XVALUE
                    // accepts, and none yields null.
                    this.Value = xml.Length == 1 ? xml[0] : (xml.Length > 1 ? xml : null);
                    return true;
                }

                return false;
            }

            [ParserFunction]
            public bool XVALUE()
            {
                // Reads values from the node or nodes in the first parameter with the XPath in the
                // second, optionally joining them with the third.
                if (Parameters.Length >= 2 && !string.IsNullOrEmpty(Parameters[1].StringValue))
                {
                    var xpath = this.GetXPath(Parameters[1].StringValue);
                    // Accepts an XElement array from XNODE or a single node; anything else gives
                    // an empty collection, so the value ends up null.
                    var nodeCollection = Parameters[0].Value is XElement[]
                        ? Parameters[0].Value as XElement[] : (Parameters[0].Value is XNode
                            ? new XNode[] { Parameters[0].Value as XNode } : new XNode[0]);
                    var results = new List<object>();

                    foreach (var node in nodeCollection)
                    {
                        var xpathResult = node.XPathEvaluate(xpath);

                        if (xpathResult is IEnumerable)
                        {
                            var elements = (xpathResult as IEnumerable).Cast<object>().ToArray();

                            for (var i = 0; i < elements.Length; i++)
                            {
                                // Attributes, elements and text nodes are replaced by their string
                                // values; an element contributes all of its descendant text.
                                if (elements[i] is XObject)
                                {
                                    if (elements[i] is XAttribute)
                                    {
                                        elements[i] = (elements[i] as XAttribute).Value;
                                    }
                                    else if (elements[i] is XElement)
                                    {
                                        elements[i] = (elements[i] as XElement).Value;
                                    }
                                    else if (elements[i] is XText)
                                    {
                                        elements[i] = (elements[i] as XText).Value;
                                    }
                                }
                            }

                            if (elements.Length >= 1)
                            {
                                // With a separator every node's values are joined into one string;
                                // otherwise a single value is unwrapped and several stay an array.
                                if (Parameters.Length > 2)
                                {
                                    results.Add(string.Join(Parameters[2].StringValue, elements.Select(o => (o ?? string.Empty).ToString()).ToArray()));
                                }
                                else
                                {
                                    results.Add(elements.Length == 1 ? elements[0] : elements);
                                }
                            }
                        }
                        else
                        {
                            // Scalar XPath results, such as a count or a boolean, are kept as
                            // returned.
                            results.Add(xpathResult);
                        }
                    }

                    // One source node gives its result directly, several give an array of per-node
                    // results, and none gives null.
                    this.Value = results.Count > 0 ? (results.Count > 1 ? results.ToArray() : results[0]) : null;

                    return true;
                }

                return false;
            }

            [ParserFunction]
            public bool LASTDAYOFMONTH()
            {
                // Without a parameter the current month is used.
                var date = DateTime.Today;

                if (Parameters.Length >= 1)
                {
                    if (Parameters[0].Value is DateTime)
                        date = (DateTime)Parameters[0].Value;

                    // A string that cannot be read as a date makes TryParse set DateTime.MinValue,
                    // whose month has 31 days, so the result is 31.
                    if (Parameters[0].Value is string)
                        DateTime.TryParse(Parameters[0].StringValue, out date);
                }

                // Moving to the first day of the next month and stepping back a day gives the last
                // day; Value is the day number.
                date = date.AddMonths(1);
                var newDate = new DateTime(date.Year, date.Month, 1);
                newDate = newDate.AddDays(-1);
                this.Value = newDate.Day;

                return true;
            }

            [ParserFunction]
            public bool LOOKUP()
            {
                if (Parameters.Length >= 2)
                {
                    // The dictionary must arrive as the value of the first parameter, typically
                    // from a variable; the other parameters' string values are the lookup keys.
                    var items = Parameters[0].Value as MultipleKeyDictionary;

                    if (items != null)
                    {
                        // Assigning this parser lets each entry expand its ValueString with this
                        // parser's variables and buffer setting.
                        items.Parser = this.Parser;
                        // The filter compares references, so it drops only the first parameter,
                        // even when a later parameter has the same text.
                        this.Value = items[Parameters.Where(p => Parameters[0] != p).Select(p => p.StringValue).ToArray()];
                    }
                }

                return false;
            }

            [ParserFunction]
            public bool VAR()
            {
                // Only a plain name is accepted, which is what the square-bracket rewrite
                // produces: "[Price]" becomes VAR(Price), whose single parameter is a Parameter
                // with the text "Price".
                if (Parameters.Length == 1 && Parameters[0] is Parameter)
                {
                    // The key can carry a format, so "[Price:N2]" resolves Price and formats it
                    // through GetValue.
                    this.Value = Parser.GetValue(Parameters[0].Value as string);

                    if (!string.IsNullOrEmpty(this.Value as string))
                    {
                        // A string value containing a brace expression is evaluated again, and
                        // only the first matching span counts, so surrounding text is dropped: a
                        // variable holding "{SUM([A],[B])}" yields the sum as a double.
                        foreach (var expressionPattern in expressionPatterns)
                        {
                            var m = Regex.Match(this.Value as string, expressionPattern);

                            if (m.Success)
                            {
                                var expression = Expression.Parse(Parser, m.Groups[1].Value);
                                expression.Evaluate();

                                // The buffer key is the full parameter text, including any
                                // ":format" suffix.
                                Parser.AddVariableValue(Parameters[0].Value as string, expression.Value);
                                this.Value = expression.Value;
                                break;
                            }
                        }

                        return true;
                    }
                }

                // A non-string or empty value still stays in Value; callers in this code read
                // Value without looking at the result.
                return false;
            }
            #endregion
        }

        /// <summary>
        /// Leaf node for literal text and plain names; Parse always succeeds, which makes it the
        /// last resort in Expression.Parse.
        /// </summary>
        private class Parameter : Expression
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="Parameter"/> class.
            /// </summary>
            /// <param name="parser">The parser.</param>
            /// <param name="value">The value.</param>
            public Parameter(FunctionParser parser, string value)
                : base(parser, value)
            {
            }

            /// <summary>
            /// Evaluates this instance.
            /// </summary>
            public override bool Evaluate()
            {
                // One pair of surrounding quotes is removed and no type conversion is done, so 5
                // and '5' both evaluate to the string "5".
                this.Value = Expression.GetString(Text);

                return true;
            }

            /// <summary>
            /// Parses the specified expression.
            /// </summary>
            /// <param name="text">The expression.</param>
            /// <returns></returns>
            public static Parameter Parse(FunctionParser parser, string text)
            {
                return new Parameter(parser, text);
            }
        }
    }
}
