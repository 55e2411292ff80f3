/*
 * Evaluates one formula by recursive descent: Run parses the whole uppercased text through Add (+
 * and -), Multiply (* and /) and Atom (signs, parentheses, names, numbers), all sharing the cursor
 * pos. Cell names are resolved through the supplied callback and converted by Number. Every
 * failure is thrown as an exception whose message is the error code. Atom counts its own nesting
 * in depth, so deeply nested input stops with #DEPTH! before it can exhaust the stack.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

public class Expression
{
    private string text;
    private int pos;
    private int depth;
    private Func<string, object> read;
    public Expression(string s, Func<string, object> r) { text = s.ToUpperInvariant(); read = r; }
    private void Space() { while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++; }
    private bool Eat(char c) { Space(); if (pos < text.Length && text[pos] == c) { pos++; return true; } else return false; }
    private string Name()
    {
        Space();
        int a = pos;
        while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '$')) pos++;
        return text.Substring(a, pos - a);
    }
    private static double Number(object x)
    {
        string s = Convert.ToString(x, CultureInfo.InvariantCulture);
        // An empty cell value counts as 0 instead of failing to parse.
        if (s == "") return 0;
        double v;
        if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) throw new Exception("#VALUE!");
        return v;
    }
    public double Run()
    {
        double v = Add();
        Space();
        // Text left over after the expression, as in "1 2", is rejected, as is a NaN or infinite
        // result.
        if (pos != text.Length || double.IsNaN(v) || double.IsInfinity(v)) throw new Exception("#ERROR!");
        return v;
    }
    private double Add()
    {
        double v = Multiply();
        while (true)
        {
            if (Eat('+')) v += Multiply();
            else if (Eat('-')) v -= Multiply();
            else return v;
        }
    }
    private double Multiply()
    {
        double v = Atom();
        while (true)
        {
            if (Eat('*')) v *= Atom();
            else if (Eat('/')) { double d = Atom(); if (d == 0) throw new Exception("#DIV/0!"); v /= d; }
            else return v;
        }
    }
    private double Atom()
    {
        // The finally block restores depth on every exit, including thrown errors, so the counter
        // reflects only the current nesting.
        if (++depth > 128) throw new Exception("#DEPTH!");
        try { return AtomCore(); }
        finally { depth--; }
    }
    private double AtomCore()
    {
        Space();
        if (Eat('+')) return Atom();
        if (Eat('-')) return -Atom();
        if (Eat('('))
        {
            double v = Add();
            if (!Eat(')')) throw new Exception("#ERROR!");
            return v;
        }
        if (pos < text.Length && (char.IsLetter(text[pos]) || text[pos] == '$'))
        {
            string name = Name();
            double d;
            // A name not followed by '(' is treated as a cell reference and read through the
            // callback.
            if (!Eat('(')) return Number(read(name));
            if (!new[] { "SUM", "AVERAGE", "MIN", "MAX", "COUNT" }.Contains(name)) throw new Exception("#NAME?");
            List<double> xs = new List<double>();
            if (!Eat(')'))
            {
                do
                {
                    Space();
                    int p = pos;
                    string first = Name();
                    // A range starts only when a cell-shaped name is followed by ':'. Otherwise
                    // pos is rewound to p and the argument is parsed as a full expression, so
                    // "A1+1" still works.
                    if (Regex.IsMatch(first, @"^\$?[A-Z]+\$?[1-9][0-9]*$") && Eat(':'))
                    {
                        string second = Name();
                        int fromRow, fromCol, toRow, toCol;
                        Sheet.Reference(first, out fromRow, out fromCol);
                        Sheet.Reference(second, out toRow, out toCol);
                        // Row indexes of 10000 or more and column indexes of 100 or more give
                        // #REF!.
                        if (fromRow >= 10000 || toRow >= 10000 || fromCol >= 100 || toCol >= 100) throw new Exception("#REF!");
                        for (int r = Math.Min(fromRow, toRow); r <= Math.Max(fromRow, toRow); r++)
                            for (int c = Math.Min(fromCol, toCol); c <= Math.Max(fromCol, toCol); c++)
                            {
                                string letters = "";
                                // Turns the zero-based column c back into letters; for c=27, q=28
                                // gives 'B', then q=1 gives 'A', so the result is "AB". The row is
                                // written as r+1.
                                for (int q = c + 1; q > 0; q = (q - 1) / 26)
                                    letters = (char)('A' + (q - 1) % 26) + letters;
                                // Cells in a range that are empty or not numeric are skipped,
                                // whereas a direct argument would throw #VALUE!.
                                if (double.TryParse(Convert.ToString(read(letters + (r + 1)), CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) xs.Add(d);
                            }
                    }
                    else { pos = p; xs.Add(Add()); }
                }
                while (Eat(','));
                if (!Eat(')')) throw new Exception("#ERROR!");
            }
            if (name == "SUM") return xs.Sum();
            if (name == "COUNT") return xs.Count;
            // With no values, AVERAGE reports #DIV/0!, while MIN and MAX return 0.
            if (xs.Count == 0) { if (name == "AVERAGE") throw new Exception("#DIV/0!"); return 0; }
            return name == "AVERAGE" ? xs.Average() : name == "MIN" ? xs.Min() : xs.Max();
        }
        // A numeric literal is read as digits and dots only, so "1.2.3" fails TryParse and gives
        // #ERROR!.
        Space(); int start = pos;
        while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.')) pos++;
        double number;
        if (start == pos || !double.TryParse(text.Substring(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out number)) throw new Exception("#ERROR!");
        return number;
    }
}
