/*
 * Tests formulas in two ways: through the window, where pasted formulas are shown as results or
 * error codes and recalculate when a referenced cell changes, and directly through Expression.
 * Expression is given a resolver in which A1 holds 2, A2 holds text and every other name is blank.
 * Each error comes back as an exception whose message is the code the grid would show.
 */
using System;
using System.Linq;
using Xunit;

public class FormulaTests
{
    [Fact]
    public void SheetRecalculatesFormulasAndShowsErrors()
    {
        Ui.Window(s =>
        {
            // Column A holds 2, 4, text and a blank. SUM gives 6 and COUNT gives 2 because the
            // text and the blank are skipped, AVERAGE gives 6 / 2 = 3, and the last line gives (2
            // + 4) * 3 - 4 / 4 = 17.
            Ui.Paste(s, 0, 0, "2\n4\nword\n\n=SUM(A1:A4)\n=AVERAGE(A1:A4)\n=MIN(A1:A2)\n=MAX(A1:A2)\n=COUNT(A1:A4)\n=(A1+A2)*3-A2/4");
            // The second line refers to its own cell B2, ZZ1 lies beyond the 26 columns, and
            // adding A1 to the text in A3 fails. A leading apostrophe keeps "=A1" as plain text,
            // and "1 2" is plain text as it does not start with "=".
            Ui.Paste(s, 1, 0, "=1/0\n=B2\n=ZZ1\n=FOO(1)\n=A1+A3\n'=A1\n1 2");
            Assert.Equal(new object[] { 6.0, 3.0, 2.0, 4.0, 2.0, 17.0 }, Enumerable.Range(4, 6).Select(r => Ui.Value(s, 0, r)));
            Assert.Equal(new object[] { "#DIV/0!", "#CYCLE!", "#REF!", "#NAME?", "#VALUE!", "=A1", "1 2" }, Enumerable.Range(0, 7).Select(r => Ui.Value(s, 1, r)));
            // A chain of references deeper than 128 cells stops with #DEPTH!.
            Ui.Paste(s, 2, 0, string.Join("\n", Enumerable.Range(2, 130).Select(r => "=C" + r)) + "\n0");
            Assert.Equal("#DEPTH!", Ui.Value(s, 2, 0));
            // Rows 0 to 129 hold =C2 to =C131, and row 130 holds 0, so the cell next to the end
            // resolves to 0 while the top cell is more than 128 links deep.
            Assert.Equal(0.0, Ui.Value(s, 2, 129));
            // Editing a referenced cell recalculates the formulas that read it.
            Ui.Paste(s, 0, 0, "10");
            // SUM(A1:A4) becomes 10 + 4 = 14.
            Assert.Equal(14.0, Ui.Value(s, 0, 4));
        });
    }

    static double Run(string formula)
    {
        return new Expression(formula, name => name == "A1" ? (object)2.0 : name == "A2" ? "text" : "").Run();
    }

    /// <summary>
    /// Worked cases: -2*-3 + 10/4 gives 6 + 2.5 = 8.5; lower-case names work, and count() with no
    /// arguments is 0, so 2 + 3 + 0 = 5; MIN and MAX over only blanks are each 0; the dollar signs
    /// are ignored, and only A1 is a number, so the average is 2.
    /// </summary>
    [Theory]
    [InlineData("-2*-3+10/4", 8.5)]
    [InlineData("+(1+2)*(3-1)", 6)]
    [InlineData("sum(a1, 3) + count()", 5)]
    [InlineData("MIN(B1:B3)+MAX(B1:B3)", 0)]
    [InlineData("AVERAGE($A$1:A3)", 2)]
    public void ExpressionRules(string formula, double expected)
    {
        Assert.Equal(expected, Run(formula));
    }

    /// <summary>
    /// SUM over a single reference to text fails, unlike the sheet test's range that skipped text;
    /// A10001 lies past the 10,000-row limit; IF is an unknown name; the last three cases are
    /// malformed formulas.
    /// </summary>
    [Theory]
    [InlineData("AVERAGE(B1:B3)", "#DIV/0!")]
    [InlineData("SUM(A2)", "#VALUE!")]
    [InlineData("SUM(A1:A10001)", "#REF!")]
    [InlineData("IF(A1)", "#NAME?")]
    [InlineData("1 2", "#ERROR!")]
    [InlineData("(1+2", "#ERROR!")]
    [InlineData("1.2.3", "#ERROR!")]
    public void ExpressionErrors(string formula, string error)
    {
        Assert.Equal(error, Assert.Throws<Exception>(() => Run(formula)).Message);
    }

    [Fact]
    public void DeepNestingStopsWithDepthError()
    {
        // Two hundred nested parentheses exceed the parser's depth limit.
        Assert.Equal("#DEPTH!", Assert.Throws<Exception>(() => Run(new string('(', 200) + "1" + new string(')', 200))).Message);
    }
}
