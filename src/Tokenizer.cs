/*
 * Splits a line into tokens. Spaces separate words and are dropped, parentheses and commas become
 * one-character tokens, and text inside double quotes becomes one token without its quotes.
 */
using System.Collections.Generic;
using System.Linq;

namespace BelneLia.Adb.CsLayer
{
    internal class Tokenizer
    {
        private static char[] quotes = { '\"' };
        private static char[] delims = { ' ', '(', ')', ',' };
        public static List<string> MySplit(string inputString)
        {
            List<string> toks = new List<string>();

            // quoteBegin holds the index of an open quote or -1, and index holds where the current
            // unquoted word began or -1.
            int quoteBegin = -1;
            int index = -1;

            for (int i = 0; i < inputString.Length; i++)
            {
                // An opening quote first ends any word in progress, so abc"x y" gives abc and then
                // x y.
                if (inputString[i] == '\"')
                {
                    if (quoteBegin == -1)
                    {
                        quoteBegin = i;
                        if (index != -1)
                        {
                            toks.Add(inputString.Substring(index, i - index));
                            index = -1;
                        }
                    }
                    else
                    {
                        // Empty quotes produce an empty token. Delimiters inside quotes are kept,
                        // because the delimiter branch runs only outside quotes.
                        toks.Add(inputString.Substring(quoteBegin + 1, i - quoteBegin - 1));
                        quoteBegin = -1;
                    }
                }
                else if (quoteBegin == -1)
                {
                    if (delims.Contains(inputString[i]) == true)
                    {
                        if (index != -1)
                        {
                            toks.Add(inputString.Substring(index, i - index));
                            index = -1;
                        }
                        // For example, f(a, b) gives f, (, a, the comma, b and ).
                        if (inputString[i] != ' ')
                        {
                            toks.Add(inputString[i].ToString());
                        }
                    }
                    else
                    {
                        if (index == -1)
                            index = i;
                    }
                }
            }

            // Flushes a trailing word. An unclosed quote is dropped together with everything after
            // it, since nothing inside it has been added.
            if (index != -1)
            {
                toks.Add(inputString.Substring(index));
            }

            return toks;
        }
    };
}
