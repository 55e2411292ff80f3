/*
 * Tests that drive a shown test-mode window only through its menu and toolbar commands. A dialog a
 * command opens is answered by a Ui.Answer queued just before that command, because the dialog
 * runs modally inside the click. Blocks are pasted through the window's own paste path, and
 * results are read either as the grid's shown Value or as the stored Cell from Data. The tests
 * cover CSV import and export, the clipboard, undo and redo, find and replace, sorting, filtering,
 * freezing, fitting columns and adding rows.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class DataTests
{
    [Fact]
    public void ImportsCsvAsNewSheetsAndExportsTheShownValues()
    {
        string dir = Ui.Folder(), csv = Path.Combine(dir, "people.csv"), output = Path.Combine(dir, "out.csv");
        // The second line has a quoted comma and doubled quotes, so the reader must honour both
        // quoting rules.
        File.WriteAllText(csv, "Name,Note\r\n\"Smith, Jo\",\"said \"\"hi\"\"\"\r\n");
        Ui.Window(s =>
        {
            Ui.Answer(f => Ui.File(f, csv));
            Ui.Command(s, "Import CSV as a sheet...");
            // Importing the same file again checks that a clashing sheet name gets a numeric
            // suffix.
            Ui.Answer(f => Ui.File(f, csv));
            Ui.Command(s, "Import CSV as a sheet...");
            // The imported sheets are appended after the existing one, and the last import is the
            // active sheet that the next reads use.
            Assert.Equal(new[] { "Sheet 1", "people", "people 2" }, Ui.Tabs(s));
            // The helpers take the column first and then the row, so this is column A of the
            // second CSV line.
            Assert.Equal("Smith, Jo", Ui.Value(s, 0, 1));
            Assert.Equal("said \"hi\"", Ui.Value(s, 1, 1));

            // A formula placed in a column the CSV never had, to check that export widens every
            // row to it.
            Ui.Paste(s, 2, 0, "=2*3");
            Ui.Answer(f => Ui.File(f, output));
            Ui.Command(s, "Export current sheet as CSV...");
            // The export starts with the UTF-8 byte order mark EF BB BF, which ReadAllLines below
            // strips again.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(output).Take(3));
            // Every field is quoted, the formula is written as its shown value 6, and the short
            // second row is padded with an empty quoted field.
            Assert.Equal(new[] { "\"Name\",\"Note\",\"6\"", "\"Smith, Jo\",\"said \"\"hi\"\"\",\"\"" }, File.ReadAllLines(output));
        });
    }

    [Fact]
    public void CutCopyPasteClearUndoAndRedo()
    {
        Ui.Window(s =>
        {
            // A tab separates columns, so "a" lands in A1 and "b" in B1.
            Ui.Paste(s, 0, 0, "a\tb");
            Ui.Select(s, 0, 0, 1, 0);
            Ui.Command(s, "Copy   Ctrl+C");
            // Pasting onto a single cell writes the whole copied block, here two cells wide,
            // starting there.
            Ui.Select(s, 0, 1);
            Ui.Command(s, "Paste   Ctrl+V");
            Assert.Equal(new object[] { "a", "b" }, new[] { Ui.Value(s, 0, 1), Ui.Value(s, 1, 1) });
            Ui.Select(s, 1, 0);
            Ui.Command(s, "Cut   Ctrl+X");
            // Cut empties the source's stored text at once, not only when the paste happens.
            Assert.Equal("", Ui.Data(s, 1, 0).Raw);
            Ui.Select(s, 2, 0);
            Ui.Command(s, "Paste   Ctrl+V");
            Assert.Equal("b", Ui.Value(s, 2, 0));
            Ui.Select(s, 0, 1, 1, 1);
            Ui.Command(s, "Clear values   Delete");
            Assert.Equal("", Ui.Data(s, 0, 1).Raw + Ui.Data(s, 1, 1).Raw);

            // The first undo reverts the clear and the second reverts the paste of the cut value.
            Ui.Command(s, "Undo   Ctrl+Z");
            Assert.Equal("ab", Ui.Data(s, 0, 1).Raw + Ui.Data(s, 1, 1).Raw);
            Ui.Command(s, "Undo   Ctrl+Z");
            Assert.Equal("", Ui.Data(s, 2, 0).Raw);
            // The two redos reapply the paste and then the clear, in that order.
            Ui.Command(s, "Redo   Ctrl+Y");
            Ui.Command(s, "Redo   Ctrl+Y");
            Assert.Equal("b", Ui.Data(s, 2, 0).Raw);
            Assert.Equal("", Ui.Data(s, 0, 1).Raw);
        });
    }

    [Fact]
    public void PasteWhileTheFormulaBarHasFocusKeepsThePastedValue()
    {
        Ui.Window(s =>
        {
            Ui.Select(s, 0, 0);
            // The clipboard holds two tab-separated cells, so Paste must fill cells rather than
            // type into the focused bar.
            Clipboard.SetText("Alpha\t7");
            TextBox bar = Ui.Get<TextBox>(s, "formula");
            bar.Focus();
            Assert.True(bar.Focused);
            Ui.Command(s, "Paste   Ctrl+V");
            // Moving focus back to the grid and pumping messages lets the bar's leave handling
            // run, which must not overwrite the pasted cell.
            Ui.Grid(s).Focus(); Application.DoEvents();
            Assert.Equal("Alpha", Ui.Data(s, 0, 0).Raw);
            // "7" is stored as a number, so the grid shows the double 7.0.
            Assert.Equal(7.0, Ui.Value(s, 1, 0));
        });
    }

    [Fact]
    public void FindNextReplaceAndReplaceAll()
    {
        Ui.Window(s =>
        {
            // Newlines separate rows, so the three texts fill A1 to A3.
            Ui.Paste(s, 0, 0, "apple pie\nApple\nbanana");
            Ui.Select(s, 0, 0);
            int found = -1;
            Ui.Answer(f =>
            {
                // The first text box is taken as the search text and the second as the
                // replacement.
                TextBox[] boxes = Ui.All(f).OfType<TextBox>().ToArray();
                boxes[0].Text = "apple"; boxes[1].Text = "pear";
                Ui.Click(f, "Find next");
                // Find next starts after the current cell A1 and ignores case, so it stops on
                // "Apple" in row 1.
                found = Ui.Grid(s).CurrentCell.RowIndex;
                Ui.Click(f, "Replace");
                boxes[1].Text = "fig";
                // Replace all reports with a message box, so its answer is queued before the
                // click.
                Ui.Answer(m => Ui.Click(m, "OK"));
                // By now row 1 reads "pear" and no longer matches, so only "apple pie" changes, to
                // "fig pie".
                Ui.Click(f, "Replace all");
                Ui.Click(f, "Close");
            });
            Ui.Command(s, "Find and replace   Ctrl+F");
            Assert.Equal(1, found);
            Assert.Equal(new[] { "fig pie", "pear", "banana" }, new[] { 0, 1, 2 }.Select(r => Ui.Data(s, 0, r).Raw));
        });
    }

    [Fact]
    public void SortKeepsTheHeaderAndPutsBlanksLastThenFilters()
    {
        Ui.Window(s =>
        {
            // Fig's count is left blank to check where blanks sort.
            Ui.Paste(s, 0, 0, "Fruit\tCount\nPear\t30\nFig\t\nApple\t10\nKiwi\t20");
            Ui.Select(s, 1, 0);
            // The second combo box is set to its second entry; the result below shows this sorts
            // Count in descending order.
            Ui.Answer(f => { Ui.All(f).OfType<ComboBox>().ElementAt(1).SelectedIndex = 1; Ui.Click(f, "Sort"); });
            Ui.Command(s, "Sort...");
            // Row 0 stays as the header, and the blank Fig sorts after every number.
            Assert.Equal(new object[] { "Fruit", "Pear", "Kiwi", "Apple", "Fig" }, Enumerable.Range(0, 5).Select(r => Ui.Value(s, 0, r)));
            // Whole rows move together: Kiwi's count of 20 followed it to row 2.
            Assert.Equal(20.0, Ui.Value(s, 1, 2));

            Ui.Select(s, 0, 1);
            // The filter keeps rows whose column A contains "p" without regard to case, so Pear
            // and Apple stay while Kiwi and Fig are hidden.
            Ui.Answer(f => { Ui.All(f).OfType<TextBox>().Single().Text = "p"; Ui.Click(f, "Apply"); });
            Ui.Command(s, "Filter...");
            Func<bool[]> shown = () => Enumerable.Range(0, 5).Select(r => Ui.Grid(s).Rows[r].Visible).ToArray();
            Assert.Equal(new[] { true, true, false, true, false }, shown());
            // While the first row counts as a header it is exempt from the filter; after this
            // toggle, "Fruit" is tested too and hidden.
            Ui.Command(s, "First row is a header");
            Assert.Equal(new[] { false, true, false, true, false }, shown());
            Ui.Command(s, "Clear all filters");
            Assert.All(shown(), Assert.True);
        });
    }

    [Fact]
    public void FreezeFitColumnsAndAddRows()
    {
        Ui.Window(s =>
        {
            DataGridView g = Ui.Grid(s);
            Ui.Command(s, "Freeze first row");
            Assert.True(g.Rows[0].Frozen);
            Ui.Paste(s, 0, 0, "a rather long piece of text that needs room");
            Ui.Command(s, "Fit columns to contents");
            // Fit widens the long-text column past 115, while the empty column B ends at 70.
            Assert.True(g.Columns[0].Width > 115);
            Assert.Equal(70, g.Columns[1].Width);
            Ui.Command(s, "+ Rows");
            // One click adds 50 rows to the default 100.
            Assert.Equal(150, g.RowCount);
        });
    }
}
