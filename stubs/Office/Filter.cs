// Stand-in for Microsoft Outlook's Items.Find / Items.Restrict filter language
// (Microsoft.Office.Interop.Outlook), written for the GaldeBex add-in's tests and host: the
// "[Property] op value" conditions the add-in builds, joined with AND, OR, NOT and parentheses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// Turns a filter such as <c>[Start] >= '1/2/2024 9:00 AM' AND [Sync] = False</c> into a test
    /// on an item. A name is an item property (Modified, Created and Received stand for
    /// LastModificationTime, CreationTime and ReceivedTime) or else a user property; an item with
    /// neither does not match. Dates are read in the current culture and compared to the minute,
    /// text without regard to case. A filter that does not parse throws, as Outlook does.
    /// </summary>
    internal static class Filter
    {
        private enum Kind { Name, Text, Number, Word, Op, Open, Close, End }

        private struct Token
        {
            public Kind Kind;
            public string Text;
        }

        internal static Func<OutlookItem, bool> Parse(string filter)
        {
            Parser parser = new Parser(Tokenize(filter ?? ""), filter);
            Func<OutlookItem, bool> test = parser.Or();
            parser.Expect(Kind.End);
            return test;
        }

        private static List<Token> Tokenize(string s)
        {
            List<Token> tokens = new List<Token>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '[')
                {
                    int end = s.IndexOf(']', i);
                    if (end < 0) throw Invalid(s);
                    tokens.Add(new Token { Kind = Kind.Name, Text = s.Substring(i + 1, end - i - 1).Trim() });
                    i = end + 1;
                }
                else if (c == '\'' || c == '"')
                {
                    StringBuilder text = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= s.Length) throw Invalid(s);
                        if (s[i] == c)
                        {
                            if (i + 1 < s.Length && s[i + 1] == c) { text.Append(c); i += 2; continue; }
                            i++;
                            break;
                        }
                        text.Append(s[i++]);
                    }
                    tokens.Add(new Token { Kind = Kind.Text, Text = text.ToString() });
                }
                else if (c == '(') { tokens.Add(new Token { Kind = Kind.Open }); i++; }
                else if (c == ')') { tokens.Add(new Token { Kind = Kind.Close }); i++; }
                else if (c == '=' || c == '<' || c == '>')
                {
                    string op = c.ToString();
                    if (i + 1 < s.Length && (s[i + 1] == '=' || (c == '<' && s[i + 1] == '>'))) op += s[i + 1];
                    tokens.Add(new Token { Kind = Kind.Op, Text = op });
                    i += op.Length;
                }
                else if (char.IsDigit(c) || c == '-' || c == '.')
                {
                    int start = i++;
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    tokens.Add(new Token { Kind = Kind.Number, Text = s.Substring(start, i - start) });
                }
                else if (char.IsLetter(c))
                {
                    int start = i;
                    while (i < s.Length && char.IsLetter(s[i])) i++;
                    tokens.Add(new Token { Kind = Kind.Word, Text = s.Substring(start, i - start).ToUpperInvariant() });
                }
                else throw Invalid(s);
            }
            tokens.Add(new Token { Kind = Kind.End });
            return tokens;
        }

        private static COMException Invalid(string filter)
        {
            return new COMException("Cannot parse condition. Error at \"" + filter + "\".");
        }

        private class Parser
        {
            private readonly List<Token> _tokens;
            private readonly string _filter;
            private int _pos;

            public Parser(List<Token> tokens, string filter)
            {
                _tokens = tokens;
                _filter = filter;
            }

            private Token Peek { get { return _tokens[_pos]; } }

            private bool IsWord(string word)
            {
                return Peek.Kind == Kind.Word && Peek.Text == word;
            }

            public Token Expect(Kind kind)
            {
                if (Peek.Kind != kind) throw Invalid(_filter);
                return _tokens[_pos++];
            }

            public Func<OutlookItem, bool> Or()
            {
                Func<OutlookItem, bool> left = And();
                while (IsWord("OR"))
                {
                    _pos++;
                    Func<OutlookItem, bool> a = left, b = And();
                    left = item => a(item) || b(item);
                }
                return left;
            }

            private Func<OutlookItem, bool> And()
            {
                Func<OutlookItem, bool> left = Not();
                while (IsWord("AND"))
                {
                    _pos++;
                    Func<OutlookItem, bool> a = left, b = Not();
                    left = item => a(item) && b(item);
                }
                return left;
            }

            private Func<OutlookItem, bool> Not()
            {
                if (IsWord("NOT"))
                {
                    _pos++;
                    Func<OutlookItem, bool> inner = Not();
                    return item => !inner(item);
                }
                if (Peek.Kind == Kind.Open)
                {
                    _pos++;
                    Func<OutlookItem, bool> inner = Or();
                    Expect(Kind.Close);
                    return inner;
                }
                string name = Expect(Kind.Name).Text;
                string op = Expect(Kind.Op).Text;
                Token literal = _tokens[_pos++];
                object value;
                if (literal.Kind == Kind.Text) value = literal.Text;
                else if (literal.Kind == Kind.Number) value = double.Parse(literal.Text, CultureInfo.InvariantCulture);
                else if (literal.Kind == Kind.Word && (literal.Text == "TRUE" || literal.Text == "FALSE")) value = literal.Text == "TRUE";
                else throw Invalid(_filter);
                string filter = _filter;
                return item => Matches(item, name, op, value, filter);
            }
        }

        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Modified", "LastModificationTime" }, { "Created", "CreationTime" }, { "Received", "ReceivedTime" }
        };

        private static bool Matches(OutlookItem item, string name, string op, object literal, string filter)
        {
            object actual;
            if (!TryGetValue(item, name, out actual)) return false;

            int cmp;
            if (actual is DateTime)
            {
                DateTime when;
                if (!(literal is string) || !DateTime.TryParse((string)literal, CultureInfo.CurrentCulture, DateTimeStyles.None, out when))
                    throw Invalid(filter);
                DateTime a = (DateTime)actual;
                a = new DateTime(a.Year, a.Month, a.Day, a.Hour, a.Minute, 0);
                cmp = a.CompareTo(new DateTime(when.Year, when.Month, when.Day, when.Hour, when.Minute, 0));
            }
            else if (actual is bool)
            {
                bool b;
                if (literal is bool) b = (bool)literal;
                else if (literal is double) b = (double)literal != 0;
                else if (!bool.TryParse((string)literal, out b)) return false;
                cmp = ((bool)actual).CompareTo(b);
            }
            else if (actual != null && (actual is Enum || actual is int || actual is long || actual is double || actual is float || actual is decimal))
            {
                double number;
                if (literal is double) number = (double)literal;
                else if (literal is bool) number = (bool)literal ? 1 : 0;
                else if (!double.TryParse((string)literal, NumberStyles.Float, CultureInfo.CurrentCulture, out number)) return false;
                cmp = Convert.ToDouble(actual, CultureInfo.InvariantCulture).CompareTo(number);
            }
            else
            {
                string text = literal is double ? ((double)literal).ToString(CultureInfo.CurrentCulture) : literal.ToString();
                cmp = string.Compare(Convert.ToString(actual, CultureInfo.CurrentCulture) ?? "", text, StringComparison.CurrentCultureIgnoreCase);
            }

            switch (op)
            {
                case "=": return cmp == 0;
                case "<>": return cmp != 0;
                case ">": return cmp > 0;
                case ">=": return cmp >= 0;
                case "<": return cmp < 0;
                case "<=": return cmp <= 0;
                default: throw Invalid(filter);
            }
        }

        private static bool TryGetValue(OutlookItem item, string name, out object value)
        {
            string alias;
            string propertyName = Aliases.TryGetValue(name, out alias) ? alias : name;
            // Any public, non-indexed string, DateTime, bool, int or enum property of the item is
            // accepted here. Outlook refuses some properties in Items.Restrict, Body among them,
            // and raises an error for them. If the item type has such a property, this stub reads
            // it and compares it instead of throwing.
            PropertyInfo property = item.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase)
                    && p.GetIndexParameters().Length == 0
                    && (p.PropertyType == typeof(string) || p.PropertyType == typeof(DateTime) || p.PropertyType == typeof(bool)
                        || p.PropertyType == typeof(int) || p.PropertyType.IsEnum));
            if (property != null)
            {
                value = property.GetValue(item, null);
                return true;
            }
            UserProperty userProperty = item.UserProperties.Find(name);
            value = userProperty != null ? (object)userProperty.Value : null;
            return userProperty != null;
        }
    }
}
