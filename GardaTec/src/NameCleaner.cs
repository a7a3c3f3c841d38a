/*
 * Removes a trailing parenthesized argument list, or every angle-bracket type-argument block, from
 * a name string; the two static methods are independent and return null unchanged.
 */
using System;

internal class NameCleaner
{
    public static string StripArgumentList(string name)
    {
        if (name == null)
        {
            return name;
        }

        name = name.Trim();
        if (!name.EndsWith(")"))
        {
            return name;
        }

        var parenCount = 0;
        // Scanning backward and counting parentheses finds the '(' that matches the final ')', so
        // "Foo(a(b))" yields "Foo"; if none balances, the trimmed name is returned.
        for (var i = name.Length - 1; i >= 0; i--)
        {
            if (name[i] == ')')
            {
                parenCount++;
            }
            else if (name[i] == '(')
            {
                parenCount--;

                if (parenCount == 0)
                {
                    return name.Substring(0, i).Trim();
                }
            }
        }

        return name;
    }

    internal static string StripTypeArguments(string name)
    {
        if (name == null)
        {
            return null;
        }

        var sb = new System.Text.StringBuilder();

        var angleDepth = 0;
        // Brackets and any text at nesting depth above zero are dropped, so
        // "List<Dictionary<K,V>>" becomes "List".
        foreach (var c in name)
        {
            if (c == '<')
            {
                angleDepth++;
            }
            else if (c == '>')
            {
                angleDepth--;
            }
            else if (angleDepth == 0)
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }
}
