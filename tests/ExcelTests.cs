/*
 * Tests that write Workbooks with ExcelFile.Write and read them back with ExcelFile.Read. Some
 * written files are then edited in place as zip archives to check how the reader interprets
 * changed number formats and missing parts. The reader's row, column and sheet limits are checked
 * by the messages it throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

public class ExcelTests
{
    /// <summary>
    /// Names the sheets "Sheet 1" onward and puts every given cell on the first sheet.
    /// </summary>
    static Workbook Book(int sheets, params Cell[] cells)
    {
        Workbook b = new Workbook();
        for (int i = 0; i < sheets; i++) b.Sheets.Add(new Document { Name = "Sheet " + (i + 1) });
        b.Sheets[0].Cells.AddRange(cells);
        return b;
    }
    static string Write(Workbook b)
    {
        string file = Path.Combine(Ui.Folder(), "book.xlsx");
        // Each call writes into a fresh temp folder, and the callback answers null for every cell.
        ExcelFile.Write(file, b, (sheet, r, c) => null);
        return file;
    }

    [Fact]
    public void StylesAndWidthsRoundTrip()
    {
        // Every style field is set away from its Cell default, so a field the writer drops would
        // show up as a default.
        Workbook b = Book(1, new Cell { Row = 1, Col = 2, Raw = "x", Bold = true, Size = 14, Fore = "#704BD2", Back = "#C4F0E7", Align = "Right", Border = true, Number = "Percent" });
        b.Sheets[0].Widths.AddRange(new[] { 75, 200 });
        Workbook read = ExcelFile.Read(Write(b));
        Cell c = read.Sheets[0].Cells.Single();
        Assert.Equal(new object[] { 1, 2, "x", true, 14f, "#704BD2", "#C4F0E7", "Right", true, "Percent" }, new object[] { c.Row, c.Col, c.Raw, c.Bold, c.Size, c.Fore, c.Back, c.Align, c.Border, c.Number });
        // The two written widths return, and the next column comes back as 115.
        Assert.Equal(new[] { 75, 200, 115 }, read.Sheets[0].Widths.Take(3));
        // A red colour tag for negatives holds a "d" but makes no date.
        string file = Write(Book(1, new Cell { Raw = "-5", Number = "Currency" }, new Cell { Row = 1, Raw = "-5", Number = "Number" }));
        // An entry cannot be rewritten in place, so styles.xml is read, deleted and created again
        // with the edited format codes.
        using (ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Update))
        {
            ZipArchiveEntry entry = zip.GetEntry("xl/styles.xml");
            string xml; using (StreamReader r = new StreamReader(entry.Open())) xml = r.ReadToEnd();
            entry.Delete();
            xml = xml.Replace("#,##0.00\"", "#,##0.00;[Red]-&quot;$&quot;#,##0.00\"").Replace("\"0.00\"", "\"0.00;[Red]-0.00\"");
            using (StreamWriter w = new StreamWriter(zip.CreateEntry("xl/styles.xml").Open())) w.Write(xml);
        }
        // The reader still maps both edited formats back to Currency and Number.
        Assert.Equal(new[] { "Currency", "Number" }, ExcelFile.Read(file).Sheets[0].Cells.Select(x => x.Number));
    }

    [Fact]
    public void LimitsAndMissingPartsThrow()
    {
        // Row and column indexes start at 0, so row index 10000 is one past the 10,000-row limit
        // and column index 100 one past the 100-column limit.
        Assert.Contains("10,000 rows", Assert.ThrowsAny<Exception>(() => ExcelFile.Read(Write(Book(1, new Cell { Row = 10000, Raw = "1" })))).Message);
        Assert.Contains("100 columns", Assert.ThrowsAny<Exception>(() => ExcelFile.Read(Write(Book(1, new Cell { Col = 100, Raw = "1" })))).Message);
        // Thirty sheets are accepted and a thirty-first is refused.
        Assert.Equal(30, ExcelFile.Read(Write(Book(30))).Sheets.Count);
        Assert.Contains("30 sheets", Assert.ThrowsAny<Exception>(() => ExcelFile.Read(Write(Book(31)))).Message);
        string file = Write(Book(1));
        using (ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Update)) zip.GetEntry("xl/workbook.xml").Delete();
        Assert.Equal("Missing Excel part: xl/workbook.xml", Assert.ThrowsAny<Exception>(() => ExcelFile.Read(file)).Message);
    }
}
