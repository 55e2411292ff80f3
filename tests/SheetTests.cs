/*
 * Tests the window's starting layout, the built-in self-test run through Main, the formatting
 * commands, adding, renaming and deleting sheets, and the recovery copy. Each test runs on the
 * helpers' STA thread. Only the recovery test builds windows outside test mode, and it points the
 * per-user data folder at a temp directory so that a second window can find the copy the first one
 * wrote.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class SheetTests
{
    [Fact]
    public void StartBuildsMenusToolbarsGridAndFirstSheet()
    {
        Ui.Window(s =>
        {
            Assert.Equal(new[] { "File", "Edit", "View", "Data", "Sheets", "Help" }, s.MainMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
            Assert.Contains(Ui.Items(s), i => i.Text == "+ Rows");
            Assert.Contains(Ui.Items(s), i => i.Text == "Reset style");
            // The grid's starting size matches the Document defaults of 26 columns and 100 rows.
            Assert.Equal(26, Ui.Grid(s).ColumnCount);
            Assert.Equal(100, Ui.Grid(s).RowCount);
            Assert.Equal(new[] { "Sheet 1" }, Ui.Tabs(s));
            Assert.Equal("Simple Sheet - Untitled", s.Text);
        });
    }

    [Fact]
    public void SelfTestPasses()
    {
        int code = 0;
        // "--test" makes Main run the self-test, return an exit code and write test-result.txt
        // next to the binaries.
        Ui.Run(() => code = Sheet.Main(new[] { "--test" }));
        string result = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-result.txt"));
        Assert.True(code == 0 && result.StartsWith("PASS"), result);
    }

    [Fact]
    public void FormattingCommandsStyleTheSelectionAndResetStyleClearsIt()
    {
        Ui.Window(s =>
        {
            Ui.Paste(s, 0, 0, "0.5\t1");
            Ui.Select(s, 0, 0, 1, 0);
            // The toolbar items are found by their text; the one whose text is a single space sets
            // the fill colour.
            foreach (string command in new[] { "B", "16", "Center", "Percent", "Borders", " " }) Ui.Command(s, command);
            // Text color opens a colour dialog, and OK accepts the colour it offers.
            Ui.Answer(f => Ui.Click(f, "OK"));
            Ui.Command(s, "Text color");
            // B1 is the second selected cell, so each command styled the whole selection, not only
            // the current cell.
            Cell c = Ui.Data(s, 1, 0);
            Assert.True(c.Bold && c.Size == 16 && c.Align == "Center" && c.Number == "Percent" && c.Border && c.Fore != "");
            // The fill colour stored on the cell is the one the fill button's tooltip ends with.
            Assert.EndsWith(c.Back, Ui.Items(s).First(i => i.Text == " ").ToolTipText);
            DataGridViewCell shown = Ui.Grid(s)[0, 0];
            Assert.True(shown.Style.Font.Bold && shown.Style.Font.Size == 16);
            Assert.Equal(DataGridViewContentAlignment.MiddleCenter, shown.Style.Alignment);
            // The Percent format shows 0.5 with the "P2" format of the current culture.
            Assert.Equal(0.5.ToString("P2"), shown.FormattedValue);

            Ui.Command(s, "Reset style");
            c = Ui.Data(s, 1, 0);
            Assert.False(c.Bold || c.Border || c.Size != 10 || c.Fore != "" || c.Back != "" || c.Align != "Left" || c.Number != "General");
            // "shown" is still A1, whose grid style is updated in place by the reset.
            Assert.False(shown.Style.Font.Bold);
        });
    }

    [Fact]
    public void SheetsAreAddedRenamedAndDeletedButNeverAllOfThem()
    {
        Ui.Window(s =>
        {
            Action<string, bool> rename = (name, refused) =>
            {
                // A refused name shows a message box over the rename dialog, so its answer is
                // queued before OK is clicked.
                Ui.Answer(f => { Ui.All(f).OfType<TextBox>().Single().Text = name; if (refused) Ui.Answer(m => Ui.Click(m, "OK")); Ui.Click(f, "OK"); });
                Ui.Command(s, "Rename sheet");
            };
            Ui.Command(s, "Add sheet");
            rename("Costs", false);
            Assert.Equal(new[] { "Sheet 1", "Costs" }, Ui.Tabs(s));
            // "sheet 1" clashes with "Sheet 1" when case is ignored, so the name is refused and
            // the tabs stay unchanged.
            rename("sheet 1", true);
            Assert.Equal(new[] { "Sheet 1", "Costs" }, Ui.Tabs(s));

            // The added sheet is the active one, so "Costs" is the one deleted.
            Ui.Command(s, "Delete sheet");
            Assert.Equal(new[] { "Sheet 1" }, Ui.Tabs(s));
            // Deleting the only sheet is refused with a message, and the tab stays.
            Ui.Answer(m => Ui.Click(m, "OK"));
            Ui.Command(s, "Delete sheet");
            Assert.Equal(new[] { "Sheet 1" }, Ui.Tabs(s));
        });
    }

    [Fact]
    public void RecoveryCopyIsOfferedBackWithItsPathOnTheNextStart()
    {
        string dir = Ui.Folder(), file = Path.Combine(dir, "book.sheet"), old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // On platforms where .NET builds LocalApplicationData from XDG_DATA_HOME, this redirects
        // the recovery folder into the temp directory; the old value is restored in the finally
        // block.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        string recovery = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SimpleSheet", "recovery.json");
        try
        {
            Ui.Run(() =>
            {
                // A normal window, not a test-mode one, so autosave runs.
                using (Sheet first = new Sheet())
                {
                    first.Show(); Application.DoEvents();
                    Ui.Paste(first, 0, 0, "saved");
                    Ui.Answer(f => Ui.File(f, file));
                    Ui.Command(first, "Save");
                    Ui.Paste(first, 0, 1, "unsaved");
                    DateTime end = DateTime.Now.AddSeconds(20);
                    // Waits up to 20 seconds, pumping messages, for the autosave timer to write
                    // the recovery copy after the unsaved edit.
                    while (!File.Exists(recovery) && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(50); }
                    Ui.Get<System.Windows.Forms.Timer>(first, "autosave").Stop();
                }
                using (Sheet next = new Sheet())
                {
                    // The next window offers the recovery copy while it starts, so the "Yes"
                    // answer must be queued before Show.
                    Ui.Answer(m => Ui.Click(m, "Yes"));
                    next.Show();
                    // Waits up to about 2 seconds for the restored workbook to replace the
                    // "Untitled" title.
                    for (int i = 0; i < 40 && next.Text.EndsWith("Untitled"); i++) { Application.DoEvents(); Thread.Sleep(50); }
                    Ui.Get<System.Windows.Forms.Timer>(next, "autosave").Stop();
                    // The restored workbook keeps its file path and is marked unsaved.
                    Assert.Equal("Simple Sheet - book.sheet *", next.Text);
                    Assert.Equal("unsaved", Ui.Value(next, 0, 1));
                }
            });
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", old); }
    }
}
