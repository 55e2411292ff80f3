/*
 * Test helpers: every window test runs on one STA thread, as the program's own Main would, and a
 * dialog the command opens is answered by a timer on that thread, the way a user answers it.
 * Private members of the window are reached by reflection where no user path exists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

static class Ui
{
    static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
    static Ui()
    {
        Thread t = new Thread(delegate () { foreach (Action a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }
    public static void Run(Action test)
    {
        Exception error = null;
        using (ManualResetEvent done = new ManualResetEvent(false))
        {
            work.Add(delegate { try { test(); } catch (Exception ex) { error = ex; } finally { done.Set(); } });
            done.WaitOne();
        }
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }
    /// <summary>Runs the test on a shown test-mode window, which is disposed afterwards without the closing prompt.</summary>
    public static void Window(Action<Sheet> test)
    {
        Run(delegate
        {
            Sheet s = new Sheet(true);
            s.Show(); Application.DoEvents();
            try { test(s); } finally { s.Dispose(); }
        });
    }
    /// <summary>Answers the next dialog that opens over the window or over a dialog already open.</summary>
    public static void Answer(Action<Form> answer)
    {
        List<Form> open = Application.OpenForms.Cast<Form>().ToList();
        System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 50 };
        t.Tick += delegate
        {
            Form f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal && x.Visible && !open.Contains(x));
            if (f == null) return;
            t.Stop(); t.Dispose(); answer(f);
        };
        t.Start();
    }
    public static IEnumerable<Control> All(Control c) { foreach (Control x in c.Controls) { yield return x; foreach (Control y in All(x)) yield return y; } }
    /// <summary>Clicks the dialog's button with this text, ignoring mnemonics.</summary>
    public static void Click(Form f, string text) { All(f).OfType<Button>().First(b => b.Text.Replace("&", "") == text).PerformClick(); }
    /// <summary>Fills in a file dialog's name and type boxes and clicks its Open or Save button.</summary>
    public static void File(Form f, string path, int type = 0)
    {
        int top = All(f).OfType<Label>().First(l => l.Text == "File name:").Top;
        ComboBox name = All(f).OfType<ComboBox>().First(c => c.Top == top);
        All(f).OfType<ComboBox>().First(c => c != name && c.Items.Count > 0 && c.Items[0].ToString().Contains("*.")).SelectedIndex = type;
        name.Text = path;
        Click(f, f.Text.StartsWith("Save") ? "Save" : "Open");
    }
    public static string Folder() { string d = Path.Combine(Path.GetTempPath(), "sheet-tests-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
    /// <summary>Clicks a menu command or toolbar item of the window by its text.</summary>
    public static void Command(Sheet s, string text) { Items(s).First(i => i.Text == text).PerformClick(); Application.DoEvents(); }
    public static IEnumerable<ToolStripItem> Items(Sheet s)
    {
        Stack<ToolStripItem> items = new Stack<ToolStripItem>(All(s).OfType<ToolStrip>().SelectMany(t => t.Items.Cast<ToolStripItem>()));
        while (items.Count > 0) { ToolStripItem i = items.Pop(); yield return i; ToolStripDropDownItem d = i as ToolStripDropDownItem; if (d != null) foreach (ToolStripItem x in d.DropDownItems) items.Push(x); }
    }
    public static T Get<T>(Sheet s, string name) { return (T)typeof(Sheet).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(s); }
    public static object Call(Sheet s, string name, params object[] args) { try { return typeof(Sheet).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(s, args); } catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; } }
    public static DataGridView Grid(Sheet s) { return Get<DataGridView>(s, "grid"); }
    public static string[] Tabs(Sheet s) { return Get<TabControl>(s, "tabs").TabPages.Cast<TabPage>().Select(p => p.Text).ToArray(); }
    /// <summary>Clicks into the grid and selects the cell, or the block from it to the second corner.</summary>
    public static void Select(Sheet s, int col, int row, int toCol = -1, int toRow = -1)
    {
        DataGridView g = Grid(s); g.Focus(); g.ClearSelection(); g.CurrentCell = g[col, row];
        for (int r = row; r <= toRow; r++) for (int c = col; c <= toCol; c++) g[c, r].Selected = true;
    }
    /// <summary>Selects the cell and pastes the block there, as a paste from the clipboard does.</summary>
    public static void Paste(Sheet s, int col, int row, string text) { Select(s, col, row); Call(s, "PasteText", text); }
    public static object Value(Sheet s, int col, int row) { return Grid(s)[col, row].Value; }
    public static Cell Data(Sheet s, int col, int row) { return (Cell)Call(s, "Data", Grid(s)[col, row]); }
}
