/*
 * An end-to-end test of the File menu on one window: Save and Save as go to the native .sheet
 * format and to Excel, New asks about unsaved changes, and Open reads a whole workbook, a file
 * holding a single sheet, and an Excel file. The window title is checked after each step to show
 * the current path and the unsaved marker.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class FileTests
{
    [Fact]
    public void NewOpenSaveAndSaveAsWorkbooks()
    {
        string dir = Ui.Folder(), native = Path.Combine(dir, "book.sheet"), excel = Path.Combine(dir, "book.xlsx"), single = Path.Combine(dir, "single.sheet");
        // The file holds one bare sheet rather than a workbook, to check that Open accepts that
        // shape too.
        File.WriteAllText(single, "{\"Name\":\"Solo\",\"Rows\":100,\"Cols\":26,\"Cells\":[{\"Row\":0,\"Col\":0,\"Raw\":\"=2*21\"}]}");
        Ui.Window(s =>
        {
            Ui.Paste(s, 0, 0, "kept\n=1+1");
            Ui.Answer(f => Ui.File(f, native));
            // The workbook is untitled, so Save asks for a path, and the title then shows the file
            // name without the unsaved marker.
            Ui.Command(s, "Save");
            Assert.Equal("Simple Sheet - book.sheet", s.Text);
            // The type box is set to its second entry for the Excel save.
            Ui.Answer(f => Ui.File(f, excel, 1));
            Ui.Command(s, "Save as...");
            Assert.Equal("Simple Sheet - book.xlsx", s.Text);
            // Formulas are written to Excel as their formula text, not as their result.
            Assert.Equal("=1+1", ExcelFile.Read(excel).Sheets[0].Cells.Single(c => c.Row == 1).Raw);

            Ui.Paste(s, 0, 0, "changed");
            // New finds unsaved changes and asks first; "No" discards them without saving.
            Ui.Answer(f => Ui.Click(f, "No"));
            Ui.Command(s, "New workbook");
            Assert.Equal("Simple Sheet - Untitled", s.Text);
            Assert.Equal("", Ui.Data(s, 0, 0).Raw);

            Ui.Answer(f => Ui.File(f, native));
            Ui.Command(s, "Open...");
            // The .sheet file still holds what it had when it was saved, before the later edit to
            // "changed".
            Assert.Equal("kept", Ui.Value(s, 0, 0));
            Assert.Equal(2.0, Ui.Value(s, 0, 1));
            Ui.Answer(f => Ui.File(f, single));
            Ui.Command(s, "Open...");
            // A bare sheet opens as a workbook of one tab, named from its own Name field.
            Assert.Equal(new[] { "Solo" }, Ui.Tabs(s));
            Assert.Equal(42.0, Ui.Value(s, 0, 0));
            // An Excel file opens unsaved and without a path, so Save asks for a new file.
            Ui.Answer(f => Ui.File(f, excel));
            Ui.Command(s, "Open...");
            Assert.Equal("Simple Sheet - Untitled *", s.Text);
            Assert.Equal(2.0, Ui.Value(s, 0, 1));
        });
    }
}
