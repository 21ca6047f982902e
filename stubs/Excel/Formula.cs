// Part of the Excel stand-in: reads a formula of one worksheet function call with constant
// arguments, =Name("text", 12.5, , TRUE), as Excel passes them: numbers as double, text as
// string, an omitted argument as missing.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ExcelDna.Integration;

namespace Excel
{
    public static class Formula
    {
        public static bool TryParse(string formula, out string name, out object[] args)
        {
            args = null;
            var text = formula.Trim().TrimStart('=');
            int open = text.IndexOf('(');
            // Text without a leading = is read as a call as well, where Excel would keep it as
            // text.
            name = open > 0 ? text.Substring(0, open).Trim() : null;
            if (name == null || !text.EndsWith(")"))
                return false;
            var list = new List<object>();
            var current = new StringBuilder();
            bool quoted = false, wasQuoted = false;
            string body = text.Substring(open + 1, text.Length - open - 2);
            for (int i = 0; i < body.Length; i++)
            {
                char c = body[i];
                if (quoted)
                {
                    if (c == '"' && i + 1 < body.Length && body[i + 1] == '"')
                        current.Append(body[++i]);
                    else if (c == '"')
                        quoted = false;
                    else
                        current.Append(c);
                }
                else if (c == '"')
                    quoted = wasQuoted = true;
                else if (c == ',')
                {
                    list.Add(Value(current.ToString(), wasQuoted));
                    current.Clear();
                    wasQuoted = false;
                }
                else
                    current.Append(c);
            }
            if (quoted)
                return false;
            if (list.Count > 0 || wasQuoted || current.ToString().Trim().Length > 0)
                list.Add(Value(current.ToString(), wasQuoted));
            args = list.ToArray();
            return true;
        }

        private static object Value(string text, bool quoted)
        {
            if (quoted)
                return text;
            text = text.Trim();
            if (text.Length == 0)
                return ExcelMissing.Value;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                return number;
            if (text.ToUpperInvariant() == "TRUE" || text.ToUpperInvariant() == "FALSE")
                return text.ToUpperInvariant() == "TRUE";
            // An unquoted word other than a number or TRUE/FALSE passes as text here, while Excel
            // reads it as a name and gives #NAME? if it is undefined.
            return text;
        }
    }
}
