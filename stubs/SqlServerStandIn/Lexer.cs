/*
 * STAND-IN for Microsoft SQL Server: splits T-SQL text into tokens (words, [bracketed] and "quoted"
 * names, N'strings', numbers, @variables, @@system variables, punctuation), skipping comments, and
 * keeps each token's place in the text.
 */
using System.Collections.Generic;
using System.Text;

namespace SqlServerStandIn
{
    public enum Kind { Word, Name, Str, Num, Var, SysVar, Punct }

    public class Token
    {
        public Kind Kind;
        public string Text;
        public int Start, End;
        public string Upper { get { return Kind == Kind.Word ? Text.ToUpperInvariant() : null; } }
        public bool Is(string word) { return Kind == Kind.Word && string.Equals(Text, word, System.StringComparison.OrdinalIgnoreCase); }
        public bool IsP(string p) { return Kind == Kind.Punct && Text == p; }
        /// <summary>A word or a bracketed name, compared without case.</summary>
        public bool IsName(string name) { return (Kind == Kind.Word || Kind == Kind.Name) && string.Equals(Text, name, System.StringComparison.OrdinalIgnoreCase); }
        public override string ToString() { return Text; }
    }

    public static class Lexer
    {
        public static List<Token> Tokenize(string s)
        {
            var list = new List<Token>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < s.Length && s[i + 1] == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
                if (c == '/' && i + 1 < s.Length && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2); i = e < 0 ? s.Length : e + 2; continue; }
                int start = i;
                var t = new Token { Start = start };
                if ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\'') { i++; c = '\''; }
                if (c == '\'' || c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : c;
                    var sb = new StringBuilder();
                    i++;
                    while (i < s.Length)
                    {
                        if (s[i] == close)
                        {
                            if (i + 1 < s.Length && s[i + 1] == close) { sb.Append(close); i += 2; continue; }
                            i++; break;
                        }
                        sb.Append(s[i++]);
                    }
                    // Double-quoted text is always a name here; SQL Server reads it as a string
                    // when QUOTED_IDENTIFIER is OFF.
                    t.Kind = c == '\'' ? Kind.Str : Kind.Name; t.Text = sb.ToString();
                }
                else if (c == '@')
                {
                    i++;
                    bool sys = i < s.Length && s[i] == '@';
                    if (sys) i++;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '#' || s[i] == '$')) i++;
                    t.Kind = sys ? Kind.SysVar : Kind.Var; t.Text = s.Substring(start, i - start).ToLowerInvariant();
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
                {
                    // An exponent, as in 1.5E10, splits into number 1.5 and word E10; SQL Server
                    // reads one float constant.
                    if (c == '0' && i + 1 < s.Length && (s[i + 1] == 'x' || s[i + 1] == 'X')) { i += 2; while (i < s.Length && char.IsLetterOrDigit(s[i])) i++; }
                    else while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    t.Kind = Kind.Num; t.Text = s.Substring(start, i - start);
                }
                else if (char.IsLetter(c) || c == '_' || c == '#')
                {
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '$' || s[i] == '#')) i++;
                    t.Kind = Kind.Word; t.Text = s.Substring(start, i - start);
                }
                else
                {
                    string two = i + 1 < s.Length ? s.Substring(i, 2) : "";
                    // SQL Server's !< and !> become two tokens here.
                    i += two == "<=" || two == ">=" || two == "<>" || two == "!=" ? 2 : 1;
                    t.Kind = Kind.Punct; t.Text = s.Substring(start, i - start);
                }
                t.End = i;
                list.Add(t);
            }
            return list;
        }
    }
}
