using System.Globalization;
using System.Text;

namespace Sideload.Script;

/// <summary>Pieces of hand-built JSON, for state that is sent as text to a page.</summary>
internal static class Json
{
    /// <summary>
    /// A JSON string literal, or null for a null string; quotes, backslashes and control
    /// characters are escaped, so no text from a script or a save can break the document.
    /// </summary>
    internal static void Str(StringBuilder sb, string text)
    {
        if (text == null)
        {
            sb.Append("null");
            return;
        }
        sb.Append('"');
        foreach (var c in text)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < ' ')
                        sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else
                        sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }
}
