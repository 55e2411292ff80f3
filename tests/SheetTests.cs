using System;
using System.IO;
using System.Linq;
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
            Assert.Equal(26, Ui.Grid(s).ColumnCount);
            Assert.Equal(100, Ui.Grid(s).RowCount);
            Assert.Equal("Sheet 1", Ui.Get<TabControl>(s, "tabs").TabPages.Cast<TabPage>().Single().Text);
            Assert.Equal("Simple Sheet - Untitled", s.Text);
        });
    }

    [Fact]
    public void SelfTestPasses()
    {
        int code = 0;
        Ui.Run(() => code = Sheet.Main(new[] { "--test" }));
        string result = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-result.txt"));
        Assert.True(code == 0 && result.StartsWith("PASS"), result);
    }
}
