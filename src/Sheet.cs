/*
 * A Windows Forms spreadsheet window that keeps a workbook of sheets in memory and mirrors the
 * active sheet into a DataGridView, where each grid cell's Tag holds its Cell model. Edits from
 * the grid or formula bar go into Cell.Raw. Recalc then evaluates every tagged cell, ApplyFilters
 * hides rows, and Changed serializes the whole workbook to JSON. Those JSON strings drive undo and
 * redo, the dirty flag, saving and the ten-second recovery copy. CaptureSheet copies grid state
 * back into the active Document, and Serialize calls it first. The shared busy flag makes grid and
 * tab handlers skip their work while code rebuilds the grid, and a --test argument runs an
 * offscreen self-test instead of the window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;

public class Sheet : Form {
    static Color purple = Color.FromArgb(112, 75, 210), ink = Color.FromArgb(47, 42, 74);
    DataGridView grid = new DataGridView(); TextBox formula = new TextBox(); Label address = new Label(), status = new Label(), saveState = new Label(); TabControl tabs = new TabControl();
    /// <summary>
    /// active indexes book.Sheets and is the sheet shown in the grid. path is empty for an unsaved
    /// workbook and for imported Excel files. saved holds the JSON of the last saved or installed
    /// state, and last holds the JSON most recently recorded by Changed. Comparing a fresh
    /// serialization with each gives the dirty flag and decides whether a new undo step is pushed.
    /// </summary>
    Workbook book = new Workbook(); int active; string path = "", saved = "", last = "";
    /// <summary>
    /// Each undo and redo entry is a complete JSON snapshot of the workbook, so restoring one
    /// replaces every sheet, which also covers sheet adds and deletes.
    /// </summary>
    Stack<string> undo = new Stack<string>(), redo = new Stack<string>();
    /// <summary>
    /// busy is set while code changes the grid, so edit, selection and width handlers skip their
    /// work. ready stays false until the constructor has built the first sheet. widthPending marks
    /// a column resize that has not yet been recorded as an undo step. fonts caches one Font per
    /// size and weight and is disposed when the form closes.
    /// </summary>
    bool busy, dirty, ready, widthPending; Dictionary<string, Font> fonts = new Dictionary<string, Font>();
    /// <summary>
    /// The limits are raised above the serializer's defaults so large workbooks can be serialized
    /// for undo, saving and recovery.
    /// </summary>
    JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 32000000, RecursionLimit = 256 };
    /// <summary>
    /// The recovery copy location and the timer that writes it; the timer is started only outside
    /// test mode.
    /// </summary>
    string recoveryPath; Timer autosave = new Timer { Interval = 10000 };
    ToolStripMenuItem headerItem, freezeItem; ToolStripButton undoButton, redoButton;
    /// <summary>
    /// Six pastel colours used for toolbar buttons, fill swatches and tab backgrounds, where tabs
    /// pick a colour by index modulo six.
    /// </summary>
    Color[] palette = { Color.FromArgb(255, 225, 235), Color.FromArgb(255, 235, 188), Color.FromArgb(226, 242, 196),
        Color.FromArgb(196, 240, 231), Color.FromArgb(203, 228, 255), Color.FromArgb(230, 214, 255) };

    /// <summary>
    /// The Document for the selected tab; active must stay within book.Sheets for this to be valid.
    /// </summary>
    Document Doc { get { return book.Sheets[active]; } }
    public Sheet() : this(false) { }
    /// <summary>
    /// With test set, the recovery file sits beside the executable, the autosave timer is not
    /// started and no recovery prompt appears on Shown, so the self-test runs without the user's
    /// recovery copy.
    /// </summary>
    public Sheet(bool test) {
        Text = "Simple Sheet"; Width = 1240; Height = 820; MinimumSize = new Size(920, 620);
        StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 10.0f);
        BackColor = Color.FromArgb(249, 247, 255); ForeColor = ink; KeyPreview = true;
        recoveryPath = Path.Combine(test ? AppDomain.CurrentDomain.BaseDirectory : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SimpleSheet"), "recovery.json");
        TableLayoutPanel t = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 8, ColumnCount = 1, Padding = new Padding(15, 0, 15, 9) };
        // Fixed heights for the banner, menu, action toolbar, style toolbar, formula bar and tabs.
        // The grid row then takes the remaining height, and the status row is fixed at 29.
        foreach (int h in new[] { 65, 29, 41, 39, 39, 34 }) t.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
        t.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); t.RowStyles.Add(new RowStyle(SizeType.Absolute, 29)); Controls.Add(t);
        Panel hero = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = purple };
        hero.Paint += delegate(object s, PaintEventArgs e) {
            using (LinearGradientBrush b = new LinearGradientBrush(hero.ClientRectangle, purple, Color.FromArgb(224, 98, 165), 0f)) e.Graphics.FillRectangle(b, hero.ClientRectangle);
            using (SolidBrush w = new SolidBrush(Color.FromArgb(35, 255, 255, 255))) { e.Graphics.FillEllipse(w, hero.Width - 200, -65, 170, 170); e.Graphics.FillEllipse(w, hero.Width - 100, 30, 90, 90); } };
        hero.Controls.Add(new Label { Text = "simple sheet", Font = new Font("Segoe UI", 22, FontStyle.Bold), ForeColor = Color.White, AutoSize = true, Location = new Point(16, 5), BackColor = Color.Transparent });
        hero.Controls.Add(new Label { Text = "Little notes. Bright ideas. Happy numbers.", Font = new Font("Segoe UI", 9), ForeColor = Color.FromArgb(246, 232, 255), AutoSize = true, Location = new Point(19, 43), BackColor = Color.Transparent });
        saveState.Text = "Ready to create"; saveState.ForeColor = Color.White; saveState.BackColor = Color.Transparent; saveState.TextAlign = ContentAlignment.MiddleRight; saveState.Dock = DockStyle.Right; saveState.Width = 270; saveState.Padding = new Padding(0,0,15,0); hero.Controls.Add(saveState);
        t.Controls.Add(hero, 0, 0);
        MenuStrip ms = new MenuStrip { Dock = DockStyle.Fill, BackColor = BackColor, Padding = new Padding(0), Font = Font }; MainMenuStrip = ms;
        t.Controls.Add(ms, 0, 1);
        ToolStripMenuItem file = new ToolStripMenuItem("File"); ms.Items.Add(file);
        // Every menu command goes through Item, and so through Run, which commits any cell or
        // formula-bar edit first and turns thrown exceptions into a message box.
        Item(file, "New workbook", NewBook); Item(file, "Open...", Open); Item(file, "Save", delegate { Save(false); }); Item(file, "Save as...", delegate { Save(true); });
        Item(file, "Import CSV as a sheet...", ImportCsv); Item(file, "Export current sheet as CSV...", ExportCsv); Item(file, "Exit", Close);
        ToolStripMenuItem edit = new ToolStripMenuItem("Edit"); ms.Items.Add(edit);
        Item(edit, "Undo   Ctrl+Z", Undo); Item(edit, "Redo   Ctrl+Y", Redo); Item(edit, "Cut   Ctrl+X", delegate { Copy(true); }); Item(edit, "Copy   Ctrl+C", delegate { Copy(false); });
        Item(edit, "Paste   Ctrl+V", Paste); Item(edit, "Clear values   Delete", Clear); Item(edit, "Find and replace   Ctrl+F", FindDialog);
        ToolStripMenuItem view = new ToolStripMenuItem("View"); ms.Items.Add(view);
        // Toggles the stored flag and the grid row directly instead of re-rendering, then records
        // one undo step.
        freezeItem = Item(view, "Freeze first row", delegate { Doc.Freeze = !Doc.Freeze; grid.Rows[0].Frozen = Doc.Freeze; Changed(); });
        Item(view, "Fit columns to contents", FitColumns);
        ToolStripMenuItem data = new ToolStripMenuItem("Data"); ms.Items.Add(data);
        // Changing header mode re-runs the filters because row 0 stays visible under a filter only
        // when it is a header.
        headerItem = Item(data, "First row is a header", delegate { Doc.Headers = !Doc.Headers; ApplyFilters(); Changed(); });
        Item(data, "Sort...", SortDialog); Item(data, "Filter...", FilterDialog); Item(data, "Clear all filters", delegate { Doc.Filters.Clear(); ApplyFilters(); Changed(); });
        ToolStripMenuItem sheets = new ToolStripMenuItem("Sheets"); ms.Items.Add(sheets);
        Item(sheets, "Add sheet", AddSheet); Item(sheets, "Rename sheet", RenameSheet); Item(sheets, "Delete sheet", DeleteSheet);
        ToolStripMenuItem help = new ToolStripMenuItem("Help"); ms.Items.Add(help); Item(help, "Quick guide", Help);

        ToolStrip actions = Strip(); t.Controls.Add(actions, 0, 2);
        Tool(actions, "New", NewBook, palette[0]); Tool(actions, "Open", Open, palette[1]); Tool(actions, "Save", delegate { Save(false); }, palette[2]);
        actions.Items.Add(new ToolStripSeparator());
        undoButton = Tool(actions, "Undo", Undo, palette[4]); redoButton = Tool(actions, "Redo", Redo, palette[4]);
        actions.Items.Add(new ToolStripSeparator());
        Tool(actions, "Find", FindDialog, palette[5]); Tool(actions, "Sort", SortDialog, palette[1]);
        Tool(actions, "Filter", FilterDialog, palette[3]); Tool(actions, "Fit columns", FitColumns, palette[4]);
        // Adds rows in blocks of 50 without passing 10,000. With 9,980 rows the block is cut to
        // 20, and at 10,000 nothing happens.
        Tool(actions, "+ Rows", delegate { if (grid.RowCount < 10000) { grid.Rows.Add(Math.Min(50, 10000 - grid.RowCount)); ApplyFilters(); Changed(); } }, palette[2]);
        ToolStrip style = Strip(); t.Controls.Add(style, 0, 3);
        // The new bold state comes from the current cell and is applied to every selected cell, so
        // a mixed selection becomes uniform: if the current cell is bold, all selected cells
        // become regular.
        Tool(style, "B", delegate { bool bold = !Data(grid.CurrentCell).Bold; FormatCells(delegate(Cell c) { c.Bold = bold; }); }, palette[5]).Font = new Font(Font, FontStyle.Bold);
        ToolStripDropDownButton size = new ToolStripDropDownButton("Size");
        foreach (float n in new[] { 8f, 10f, 12f, 14f, 16f, 20f, 24f, 32f }) size.DropDownItems.Add(n.ToString(), null, delegate { Run(delegate { FormatCells(delegate(Cell c) { c.Size = n; }); }); });
        style.Items.Add(size);
        ToolStripDropDownButton align = new ToolStripDropDownButton("Align");
        foreach (string n in new[]{"Left","Center","Right"}) align.DropDownItems.Add(n, null, delegate { Run(delegate { FormatCells(delegate(Cell c) { c.Align=n; }); }); });
        style.Items.Add(align);
        ToolStripDropDownButton numbers = new ToolStripDropDownButton("Number format");
        foreach (string n in new[]{"General","Number","Integer","Currency","Percent","Date"}) numbers.DropDownItems.Add(n, null, delegate { Run(delegate { FormatCells(delegate(Cell c) { c.Number=n; }); }); });
        style.Items.Add(numbers);
        Tool(style, "Borders", delegate { bool on = !Data(grid.CurrentCell).Border; FormatCells(delegate(Cell c) { c.Border = on; }); }, palette[4]);
        Tool(style, "Text color", delegate { ColorPick(false); }, palette[0]);
        style.Items.Add(new ToolStripLabel("Fill:"));
        foreach (Color color in palette) { ToolStripButton b = Tool(style, " ", delegate { FormatCells(delegate(Cell cell) { cell.Back = ColorTranslator.ToHtml(color); }); }, color); b.ToolTipText="Fill selected cells " + ColorTranslator.ToHtml(color); b.AutoSize = false; b.Width = 25; }
        Tool(style, "More...", delegate { ColorPick(true); }, Color.White);
        // Resets to exactly the defaults that CaptureSheet treats as unformatted, so a reset cell
        // with no text is no longer stored.
        Tool(style, "Reset style", delegate { FormatCells(delegate(Cell c) { c.Size=10; c.Bold=c.Border=false; c.Back=c.Fore=""; c.Align="Left"; c.Number="General"; }); }, palette[3]);

        TableLayoutPanel bar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Margin = new Padding(0,3,0,3) };
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70)); bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 35)); bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        address.Dock=DockStyle.Fill; address.TextAlign=ContentAlignment.MiddleCenter; address.BackColor=palette[5]; bar.Controls.Add(address);
        bar.Controls.Add(new Label { Text="fx", Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleCenter, ForeColor=purple, Font=new Font(Font, FontStyle.Bold) });
        formula.Dock=DockStyle.Fill; formula.BorderStyle=BorderStyle.FixedSingle; bar.Controls.Add(formula); t.Controls.Add(bar,0,4);
        // Enter commits the formula bar and returns focus to the grid. Escape discards the typed
        // text by reloading the current cell's Raw. SuppressKeyPress stops the key from also
        // reaching the text box.
        formula.KeyDown += delegate(object s, KeyEventArgs e) { if(e.KeyCode==Keys.Return){CommitFormula();grid.Focus();e.SuppressKeyPress=true;} if(e.KeyCode==Keys.Escape){formula.Text=Data(grid.CurrentCell).Raw;grid.Focus();e.SuppressKeyPress=true;} };
        // Leaving the formula bar also commits, except while busy code is rebuilding the grid.
        formula.Leave += delegate { if(!busy)CommitFormula(); };

        tabs.Dock=DockStyle.Fill; tabs.DrawMode=TabDrawMode.OwnerDrawFixed; tabs.ItemSize=new Size(145,26); tabs.SizeMode=TabSizeMode.Fixed; tabs.Margin=new Padding(0);
        // Tabs are owner-drawn: each gets the palette colour at its index modulo six, and the
        // selected tab's label uses the cached bold font.
        tabs.DrawItem += delegate(object s, DrawItemEventArgs e) { Rectangle r=tabs.GetTabRect(e.Index); using(SolidBrush sb=new SolidBrush(palette[e.Index%palette.Length])) e.Graphics.FillRectangle(sb,r); TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, CellFont(new Cell{Bold=e.Index==tabs.SelectedIndex}), r, ink, TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter); };
        t.Controls.Add(tabs,0,5);
        // Committing on Selecting puts a pending edit into the sheet it was typed in, before the
        // tab changes.
        tabs.Selecting += delegate { if(!busy)Commit(); };
        // CaptureSheet must run while active still points at the old sheet, so that sheet's grid
        // contents are stored in its own Document before Render loads the new one. The busy and
        // ready checks ignore the SelectedIndex change that Render itself makes.
        tabs.SelectedIndexChanged += delegate { if(busy || tabs.SelectedIndex<0 || !ready)return; CaptureSheet(); active=book.Active=tabs.SelectedIndex; Render(); };
        ContextMenuStrip tabMenu=new ContextMenuStrip(); Context(tabMenu,"Add sheet",AddSheet); Context(tabMenu,"Rename sheet",RenameSheet); Context(tabMenu,"Delete sheet",DeleteSheet); tabs.ContextMenuStrip=tabMenu;

        grid.Dock=DockStyle.Fill; grid.BackgroundColor=Color.White; grid.BorderStyle=BorderStyle.None; grid.AllowUserToAddRows=false; grid.AllowUserToDeleteRows=false;
        grid.RowHeadersWidth=58; grid.SelectionMode=DataGridViewSelectionMode.CellSelect; grid.MultiSelect=true; grid.EnableHeadersVisualStyles=false;
        grid.ColumnHeadersDefaultCellStyle.BackColor=Color.FromArgb(235,228,252); grid.ColumnHeadersDefaultCellStyle.ForeColor=ink; grid.ColumnHeadersHeight=32; grid.RowTemplate.Height=29;
        grid.GridColor=Color.FromArgb(235,230,244); grid.DefaultCellStyle.SelectionBackColor=Color.FromArgb(229,218,255); grid.DefaultCellStyle.SelectionForeColor=ink; grid.DefaultCellStyle.Font=Font;
        // While editing, the cell shows its Raw text, for example =SUM(A1:A3) rather than 6, and
        // has no number format applied.
        grid.CellBeginEdit += delegate(object s, DataGridViewCellCancelEventArgs e) { busy=true; DataGridViewCell c=grid[e.ColumnIndex,e.RowIndex]; c.Style.Format=""; c.Value=Data(c).Raw; busy=false; };
        // The edited text becomes the cell's Raw, read with the invariant culture. The whole sheet
        // is then recalculated, filters are re-applied so the row may hide, and one undo step is
        // recorded.
        grid.CellEndEdit += delegate(object s, DataGridViewCellEventArgs e) { if(busy||e.RowIndex<0)return; DataGridViewCell c=grid[e.ColumnIndex,e.RowIndex]; Data(c).Raw=Convert.ToString(c.Value,CultureInfo.InvariantCulture); Recalc(); ApplyFilters(); Changed(); }; grid.SelectionChanged += delegate { Selection(); };
        // Only user drags after startup mark a pending width change; FitColumns and Render set
        // busy, so their changes are not counted.
        grid.ColumnWidthChanged += delegate { if(ready&&!busy)widthPending=true; };
        // The pending width change is recorded once on mouse up, so one drag makes one undo step
        // rather than one per width change.
        grid.MouseUp += delegate { if(widthPending){widthPending=false;Changed();} };
        // Draws the 1-based row number into the row header area.
        grid.RowPostPaint += delegate(object s, DataGridViewRowPostPaintEventArgs e) { TextRenderer.DrawText(e.Graphics,(e.RowIndex+1).ToString(), Font, new Rectangle(e.RowBounds.X,e.RowBounds.Y,50,e.RowBounds.Height), Color.FromArgb(132,114,158), TextFormatFlags.Right|TextFormatFlags.VerticalCenter); };
        // For cells with the border flag, the default painting runs first and a one-pixel
        // rectangle is then drawn inside the cell bounds; Handled stops the grid from painting
        // over it. Untagged cells are checked before Data is called, so painting does not create
        // Cell objects.
        grid.CellPainting += delegate(object s, DataGridViewCellPaintingEventArgs e) { if(e.RowIndex<0||e.ColumnIndex<0)return; DataGridViewCell c=grid[e.ColumnIndex,e.RowIndex]; if(c.Tag!=null&&Data(c).Border){ e.Paint(e.ClipBounds,DataGridViewPaintParts.All); using(Pen p=new Pen(Color.FromArgb(138,114,177))) e.Graphics.DrawRectangle(p,e.CellBounds.X,e.CellBounds.Y,e.CellBounds.Width-1,e.CellBounds.Height-1); e.Handled=true; } };
        // The Date format is handled here, not in Style: a numeric value is read as an OLE
        // Automation date serial and shown as year-month-day, outside edit mode only. A serial
        // that FromOADate rejects leaves the number as it is.
        grid.CellFormatting += delegate(object s, DataGridViewCellFormattingEventArgs e) { if(e.RowIndex>=0&&e.ColumnIndex>=0&&grid[e.ColumnIndex,e.RowIndex].Tag!=null&&Data(grid[e.ColumnIndex,e.RowIndex]).Number=="Date"&&e.Value is double&&!grid[e.ColumnIndex,e.RowIndex].IsInEditMode){try{e.Value=DateTime.FromOADate((double)e.Value).ToString("yyyy-MM-dd");e.FormattingApplied=true;}catch{}} };
        // Conversion and formatting errors are swallowed so a bad value does not raise the grid's
        // default error dialog.
        grid.DataError += delegate(object s, DataGridViewDataErrorEventArgs e) { e.ThrowException=false; };
        ContextMenuStrip menu=new ContextMenuStrip(); Context(menu,"Cut",delegate{Copy(true);}); Context(menu,"Copy",delegate{Copy(false);}); Context(menu,"Paste",Paste); Context(menu,"Clear values",Clear);
        menu.Items.Add(new ToolStripSeparator()); Context(menu,"Bold",delegate{bool on=!Data(grid.CurrentCell).Bold;FormatCells(delegate(Cell c){c.Bold=on;});}); Context(menu,"Fill color...",delegate{ColorPick(true);}); Context(menu,"Text color...",delegate{ColorPick(false);});
        Context(menu,"Fit columns",FitColumns); Context(menu,"Sort...",SortDialog); Context(menu,"Filter...",FilterDialog);
        grid.ContextMenuStrip=menu;
        // Right-clicking a cell outside the selection makes it the only selected cell, so the
        // context menu acts on what was clicked. Right-clicking inside the selection keeps the
        // whole selection.
        grid.CellMouseDown += delegate(object s, DataGridViewCellMouseEventArgs e) { if(e.Button==MouseButtons.Right&&e.RowIndex>=0&&e.ColumnIndex>=0&&!grid[e.ColumnIndex,e.RowIndex].Selected){grid.ClearSelection(); grid.CurrentCell=grid[e.ColumnIndex,e.RowIndex];}};
        t.Controls.Add(grid,0,6);
        status.Dock=DockStyle.Fill; status.TextAlign=ContentAlignment.MiddleLeft; status.Font=new Font("Segoe UI",9); status.ForeColor=Color.FromArgb(117,96,149); t.Controls.Add(status,0,7);
        // The form starts with one default sheet. saved and last take its serialization as the
        // clean baseline, so the window opens with no undo step and no unsaved marker.
        book.Sheets.Add(new Document()); ready=true; Render(); saved=last=Serialize(); Caption();
        // A recovery copy is written only when there are unsaved changes and no cell or
        // formula-bar edit is in progress. A write failure is reported in the banner instead of
        // being thrown.
        autosave.Tick += delegate { if(!grid.IsCurrentCellInEditMode && !formula.Focused && dirty){ try{WriteRecovery();saveState.Text="Recovery saved "+DateTime.Now.ToString("HH:mm:ss");}catch{saveState.Text="Recovery unavailable - please Save";}}};
        // On close, pending edits are committed and the user may save or cancel. Only a confirmed
        // close stops autosave and removes the recovery file. Cached fonts are disposed after the
        // form has closed.
        if(!test)autosave.Start(); Shown += delegate { if(!test)Recover(); }; FormClosing += delegate(object s, FormClosingEventArgs e) { Commit(); if(!Confirm()){e.Cancel=true; return;} autosave.Stop(); DeleteRecovery(); }; FormClosed+=delegate{ autosave.Dispose(); foreach(Font fn in fonts.Values) fn.Dispose(); };
    }
    ToolStrip Strip(){ return new ToolStrip { Dock=DockStyle.Fill, GripStyle=ToolStripGripStyle.Hidden, BackColor=BackColor, Font=Font, Padding=new Padding(0), Renderer=new PlayRenderer() }; }
    /// <summary>
    /// Creates a coloured toolbar button whose click runs the action through Run. The button is
    /// returned so callers can keep it or adjust its font and size.
    /// </summary>
    ToolStripButton Tool(ToolStrip p,string text,Action action,Color color){ ToolStripButton b=new ToolStripButton(text){BackColor=color,ForeColor=ink,Margin=new Padding(2,3,4,3),Padding=new Padding(8,3,8,3)}; b.Click += delegate { Run(action); }; p.Items.Add(b); return b; }
    ToolStripMenuItem Item(ToolStripMenuItem p,string text,Action action){ ToolStripMenuItem i=new ToolStripMenuItem(text); i.Click += delegate { Run(action); }; p.DropDownItems.Add(i); return i; }
    void Context(ContextMenuStrip p,string text,Action a){ p.Items.Add(text,null,delegate{Run(a);}); }
    /// <summary>
    /// Commit runs before every user action so a half-finished edit is included. Any exception,
    /// including the limit messages thrown by the sheet and paste commands, is shown to the user
    /// instead of escaping the event handler.
    /// </summary>
    void Run(Action a){ try { Commit(); a(); if(formula.Focused&&grid.CurrentCell!=null)formula.Text=Data(grid.CurrentCell).Raw; } catch(Exception ex){MessageBox.Show(this,ex.Message,"Simple Sheet",MessageBoxButtons.OK,MessageBoxIcon.Information);} }
    /// <summary>
    /// Turns a zero-based column index into letters in bijective base 26: 0 gives A, 25 gives Z, 26
    /// becomes 27 and gives remainders 0 and 0, so AA, and 701 gives ZZ.
    /// </summary>
    static string Column(int n){ string t=""; n++; while(n>0){ t=(char)('A'+(n-1)%26)+t; n=(n-1)/26;} return t; }
    /// <summary>
    /// A grid cell's Cell model is created lazily in its Tag, so reading a cell through this method
    /// gives it a Tag. A null cell yields a detached Cell, so changes made to that Cell are lost.
    /// </summary>
    Cell Data(DataGridViewCell c){ if(c==null)return new Cell(); if(c.Tag==null)c.Tag=new Cell(); return (Cell)c.Tag; }
    /// <summary>
    /// Fonts are cached by requested size and weight. The size is clamped to 6..48 only when the
    /// font is created, so out-of-range sizes get separate keys that share the clamped look.
    /// </summary>
    Font CellFont(Cell c){ string k=c.Size+":"+c.Bold; if(!fonts.ContainsKey(k))fonts[k]=new Font("Segoe UI",Math.Max(6,Math.Min(48,c.Size)),c.Bold?FontStyle.Bold:FontStyle.Regular); return fonts[k]; }
    /// <summary>
    /// Maps the Cell model onto the grid style. Empty colours fall back to ink text on white, and
    /// alignment is left unless Align is Right or Center. Number gives N2, N0, C2 or P2 in the
    /// current culture. Date and General get no format string; Date is drawn by the CellFormatting
    /// handler.
    /// </summary>
    void Style(DataGridViewCell c){ Cell m=Data(c); c.Style.Font=CellFont(m); c.Style.ForeColor=m.Fore==""?ink:ColorTranslator.FromHtml(m.Fore); c.Style.BackColor=m.Back==""?Color.White:ColorTranslator.FromHtml(m.Back); c.Style.Alignment=m.Align=="Right"?DataGridViewContentAlignment.MiddleRight:(m.Align=="Center"?DataGridViewContentAlignment.MiddleCenter:DataGridViewContentAlignment.MiddleLeft); c.Style.Format=m.Number=="Number"?"N2":(m.Number=="Integer"?"N0":(m.Number=="Currency"?"C2":(m.Number=="Percent"?"P2":""))); c.Style.FormatProvider=CultureInfo.CurrentCulture; }
    /// <summary>
    /// Writes the grid back into the active Document: its sizes, its column widths, and only those
    /// Cells with text or non-default formatting. Each stored Cell is the same object held in the
    /// grid Tag. Row and Col are refreshed here because sorting places Cells at new grid positions.
    /// Nothing happens while busy, so a Render in progress cannot overwrite the Document it is
    /// loading.
    /// </summary>
    void CaptureSheet(){ if(busy || book.Sheets.Count==0)return; Document d=Doc; d.Rows=grid.RowCount; d.Cols=grid.ColumnCount; d.Widths=grid.Columns.Cast<DataGridViewColumn>().Select(c=>c.Width).ToList(); d.Cells.Clear(); foreach(DataGridViewRow r in grid.Rows) foreach(DataGridViewCell c in r.Cells) if(c.Tag!=null){ Cell m=Data(c); m.Row=c.RowIndex;m.Col=c.ColumnIndex; if(m.Raw!=""||m.Bold||m.Border||m.Size!=10||m.Fore!=""||m.Back!=""||m.Number!="General"||m.Align!="Left") d.Cells.Add(m); } book.Active=active; }
    /// <summary>
    /// Serializing first captures the grid, so the JSON snapshot includes edits on the active sheet
    /// that have not been recorded yet.
    /// </summary>
    string Serialize(){ CaptureSheet(); return json.Serialize(book); }
    /// <summary>
    /// Rebuilds the grid from the active Document under busy so the change handlers skip their
    /// work. Columns get stored widths clamped to 35..600, or 115 when missing. The Document's Cell
    /// objects become the grid Tags, and the tabs are recreated. Selection runs last, after busy is
    /// cleared, because it returns early while busy.
    /// </summary>
    void Render(){ busy=true; grid.SuspendLayout(); try{ grid.Columns.Clear(); for(int i=0;i<Doc.Cols;i++) grid.Columns.Add(new DataGridViewTextBoxColumn{Name=Column(i),Width=Doc.Widths.Count>i?Math.Max(35,Math.Min(600,Doc.Widths[i])):115,SortMode=DataGridViewColumnSortMode.NotSortable,ValueType=typeof(object)}); grid.Rows.Add(Doc.Rows); foreach(Cell m in Doc.Cells){DataGridViewCell c=grid[m.Col,m.Row];c.Tag=m;Style(c);} grid.Rows[0].Frozen=Doc.Freeze; tabs.TabPages.Clear(); foreach(Document d in book.Sheets)tabs.TabPages.Add(new TabPage(d.Name)); tabs.SelectedIndex=active; headerItem.Checked=Doc.Headers; freezeItem.Checked=Doc.Freeze; Recalc(); ApplyFilters(); }finally{grid.ResumeLayout();busy=false;} Selection(); }
    /// <summary>
    /// Records one undo step when the serialized workbook differs from last. The stack is trimmed
    /// to the 60 newest entries: Take yields newest first, Reverse puts the oldest first, and the
    /// Stack constructor pushes in that order so the newest stays on top. Any new change clears
    /// redo. dirty compares against the saved snapshot, so undoing back to the saved state clears
    /// the unsaved marker.
    /// </summary>
    void Changed(){ if(busy||!ready)return; string now=Serialize(); if(now!=last){undo.Push(last);if(undo.Count>60)undo=new Stack<string>(undo.Take(60).Reverse());redo.Clear();last=now;} dirty= now!=saved; Caption(); }
    /// <summary>
    /// Refreshes the title, the undo and redo buttons, the menu check marks and the banner text
    /// from the current state.
    /// </summary>
    void Caption(){ Text="Simple Sheet - "+(path==""?"Untitled":Path.GetFileName(path))+(dirty?" *":""); undoButton.Enabled=undo.Count>0; redoButton.Enabled=redo.Count>0; headerItem.Checked=Doc.Headers; freezeItem.Checked=Doc.Freeze; saveState.Text=dirty?"Unsaved changes - recovery every 10s":"All saved. Make something lovely!"; }
    /// <summary>
    /// Loads a snapshot taken by Serialize. Setting last to it makes the next Changed compare
    /// against the restored state, not the one that was left.
    /// </summary>
    void Restore(string state){ book=json.Deserialize<Workbook>(state); active=Math.Min(book.Active,book.Sheets.Count-1); Render(); last=state; dirty=state!=saved; Caption(); }
    /// <summary>
    /// Undo saves the present state for redo before restoring; Redo mirrors it. Neither goes
    /// through Changed, so the opposite stack is kept.
    /// </summary>
    void Undo(){ if(undo.Count==0)return; redo.Push(Serialize()); Restore(undo.Pop()); }
    void Redo(){ if(redo.Count==0)return; undo.Push(Serialize()); Restore(redo.Pop()); }
    /// <summary>
    /// Flushes each kind of pending input in turn: an open grid edit, which ends through
    /// CellEndEdit, then the formula-bar text, then an unrecorded column resize.
    /// </summary>
    void Commit(){ if(busy||!ready)return; grid.EndEdit(); if(formula.Focused)CommitFormula(); if(widthPending){widthPending=false;Changed();} }
    /// <summary>
    /// Does nothing when the text matches the current Raw, so moving focus out of the bar without
    /// typing adds no undo step.
    /// </summary>
    void CommitFormula(){ if(!ready||busy||grid.CurrentCell==null)return; DataGridViewCell c=grid.CurrentCell; if(Data(c).Raw==formula.Text)return; Data(c).Raw=formula.Text;Recalc();Changed(); }
    /// <summary>
    /// Applies the change to each visible selected cell, restyles it and records a single undo step
    /// for the whole selection.
    /// </summary>
    void FormatCells(Action<Cell> a){ foreach(DataGridViewCell c in Selected()){a(Data(c));Style(c);} grid.Invalidate(); Changed(); }
    /// <summary>
    /// The chosen colour is stored as an HTML colour string, the same form used by the swatches and
    /// parsed by Validate.
    /// </summary>
    void ColorPick(bool fill){ using(ColorDialog d=new ColorDialog{FullOpen=true}) if(d.ShowDialog(this)==DialogResult.OK){string c=ColorTranslator.ToHtml(d.Color);FormatCells(delegate(Cell m){if(fill)m.Back=c;else m.Fore=c;});} }
    /// <summary>
    /// Refreshes the address box, where column 2 and row 4 give C5. The formula bar is updated
    /// unless the user is typing in it, and then the status line. Sum and average count only
    /// selected cells whose computed value is a number; with no numeric cells the average shows a
    /// dash.
    /// </summary>
    void Selection(){ if(busy||grid.CurrentCell==null)return; DataGridViewCell c=grid.CurrentCell; address.Text=Column(c.ColumnIndex)+(c.RowIndex+1); if(!formula.Focused)formula.Text=Data(c).Raw; double s=0;int n=0;foreach(DataGridViewCell sc in grid.SelectedCells)if(sc.Value is double){s+=(double)sc.Value;n++;} status.Text=grid.SelectedCells.Count+" selected   |   Sum "+s.ToString("G10")+"   |   Average "+(n==0?"-":(s/n).ToString("G10"))+"   |   "+Doc.Filters.Count+" filter(s)   |   Ctrl+Z Undo  /  Ctrl+F Find  /  Ctrl+S Save"; }
    /// <summary>
    /// Parses an A1-style reference with optional $ signs into zero-based row and column; anything
    /// else throws #REF!. Letters are read in bijective base 26, so AB gives 1*26+2 = 28 and then
    /// 27 after the decrement, while $B$3 gives row 2, column 1. The checked arithmetic throws on
    /// column strings too long for an int.
    /// </summary>
    public static void Reference(string s,out int row,out int col){ Match m=Regex.Match(s.ToUpperInvariant(),@"^\$?([A-Z]+)\$?([1-9][0-9]*)$"); if(!m.Success)throw new Exception("#REF!"); col=0; foreach(char c in m.Groups[1].Value) col=checked(col*26+c-'A'+1); col--; row=int.Parse(m.Groups[2].Value)-1; }
    /// <summary>
    /// Out-of-range coordinates give #REF!. An apostrophe prefix yields the rest as literal text.
    /// Plain text becomes a finite double when it parses in the invariant culture and stays a
    /// string otherwise. A leading = is evaluated by Expression, whose reference callback recurses
    /// back here. stack holds row:col keys along the current chain, so a cell reaching itself
    /// throws #CYCLE! and chains over 128 deep throw #DEPTH!. The finally removes the key, so
    /// =A1+A1 reuses A1 without a false cycle.
    /// </summary>
    object Value(int row,int col,HashSet<string> stack){ if(row<0||row>=grid.RowCount||col<0||col>=grid.ColumnCount)throw new Exception("#REF!"); string raw=grid[col,row].Tag==null?"":Data(grid[col,row]).Raw; if(raw.StartsWith("'"))return raw.Substring(1); if(!raw.StartsWith("="))return double.TryParse(raw,NumberStyles.Float,CultureInfo.InvariantCulture,out double n)&&!double.IsNaN(n)&&!double.IsInfinity(n)?(object)n:raw; if(stack.Count>128)throw new Exception("#DEPTH!"); string self=row+":"+col; if(!stack.Add(self))throw new Exception("#CYCLE!"); try{ return new Expression(raw.Substring(1),delegate(string r){int sr,sc;Reference(r,out sr,out sc);return Value(sr,sc,stack);}).Run(); } finally{stack.Remove(self);} }
    /// <summary>
    /// Re-evaluates every tagged cell with a fresh stack; untagged cells have no text and are left
    /// alone. An error whose message starts with # is shown as given, and any other exception shows
    /// #ERROR!. No results are cached, so each formula recomputes the cells it refers to. The
    /// previous busy value is restored, so a call from Render stays suppressed.
    /// </summary>
    void Recalc(){ bool old=busy;busy=true; try{ foreach(DataGridViewRow r in grid.Rows)foreach(DataGridViewCell c in r.Cells)if(c.Tag!=null){try{c.Value=Value(c.RowIndex,c.ColumnIndex,new HashSet<string>());}catch(Exception ex){c.Value=ex.Message.StartsWith("#")?ex.Message:"#ERROR!";} Style(c); c.ToolTipText=Data(c).Raw;} }finally{busy=old;} Selection(); }
    /// <summary>
    /// Starts a fresh one-sheet workbook after the unsaved-changes prompt, with an empty path and
    /// no history.
    /// </summary>
    void NewBook(){ if(!Confirm())return; Install(new Workbook{Sheets=new List<Document>{new Document()}},""); DeleteRecovery(); }
    /// <summary>
    /// Checks a loaded workbook against the limits the editor uses: 1 to 30 sheets, 1 to 10,000
    /// rows, 1 to 100 columns, and every cell inside its sheet with non-null text. Missing widths
    /// and filters are filled in and font sizes are clamped to 6..48. Colours are parsed only so
    /// that a malformed one throws before anything is installed.
    /// </summary>
    void Validate(Workbook b){ if(b==null||b.Sheets==null||b.Sheets.Count==0||b.Sheets.Count>30)throw new Exception("A workbook must have 1-30 sheets."); foreach(Document d in b.Sheets){ if(d==null||d.Cells==null||d.Rows<1||d.Rows>10000||d.Cols<1||d.Cols>100)throw new Exception("Sheet limit: 10,000 rows and 100 columns."); if(d.Widths==null)d.Widths=new List<int>(); if(d.Filters==null)d.Filters=new Dictionary<string,string>(); foreach(Cell c in d.Cells){ if(c.Row<0||c.Col<0||c.Row>=d.Rows||c.Col>=d.Cols||c.Raw==null)throw new Exception("Invalid cell in workbook."); c.Size=Math.Max(6,Math.Min(48,c.Size)); if(c.Fore!="")ColorTranslator.FromHtml(c.Fore); if(c.Back!="")ColorTranslator.FromHtml(c.Back); } } }
    /// <summary>
    /// Replaces the workbook only after validation succeeds. History is cleared and the installed
    /// state becomes the saved baseline, so the new workbook starts clean.
    /// </summary>
    void Install(Workbook b,string file){ Validate(b);book=b;active=Math.Max(0,Math.Min(b.Active,b.Sheets.Count-1));path=file;Render();undo.Clear();redo.Clear();saved=last=Serialize();dirty=false;Caption(); }
    /// <summary>
    /// A .sheet file may hold a whole workbook or a single sheet, and a top-level Sheets key
    /// decides which. Excel files are installed with no path and an empty saved snapshot, which
    /// marks them unsaved, so the next Save opens the file dialog. A recovery copy is removed after
    /// a successful open.
    /// </summary>
    void Open(){ if(!Confirm())return; using(OpenFileDialog d=new OpenFileDialog{ Filter="Sheet or Excel (*.sheet;*.xlsx)|*.sheet;*.xlsx|Simple Sheet (*.sheet)|*.sheet|Excel (*.xlsx)|*.xlsx"}) if(d.ShowDialog(this)==DialogResult.OK){ Workbook b; if(Path.GetExtension(d.FileName).ToLowerInvariant()==".xlsx")b=ExcelFile.Read(d.FileName); else { string txt=File.ReadAllText(d.FileName); Dictionary<string,object> root=json.Deserialize<Dictionary<string,object>>(txt); b=root.ContainsKey("Sheets")?json.Deserialize<Workbook>(txt):new Workbook{Sheets=new List<Document>{json.Deserialize<Document>(txt)}}; } bool xlsx=Path.GetExtension(d.FileName).ToLowerInvariant()==".xlsx"; Install(b,xlsx?"":d.FileName); if(xlsx){saved="";dirty=true;Caption();saveState.Text="Excel imported - save a new copy";} DeleteRecovery(); } }
    /// <summary>
    /// Writes to a uniquely named temporary file beside the target, then swaps it in with
    /// File.Replace or moves it into place. If the writer throws, the existing target stays as it
    /// was and the temporary file is deleted.
    /// </summary>
    static void AtomicWrite(string file,Action<string> writer){ string tmp=file+".tmp-"+Guid.NewGuid().ToString("N"); try{writer(tmp); if(File.Exists(file))File.Replace(tmp,file,null);else File.Move(tmp,file);} finally{if(File.Exists(tmp))File.Delete(tmp);} }
    /// <summary>
    /// Returns false when the dialog is cancelled or saving fails, which lets Confirm stop the
    /// pending close, open or new workbook. Save as pre-selects the Excel filter when the current
    /// file is .xlsx.
    /// </summary>
    bool Save(bool saveAs){ Commit();string dest=path; if(saveAs||dest==""){using(SaveFileDialog d=new SaveFileDialog{Filter="Simple Sheet (*.sheet)|*.sheet|Excel workbook (*.xlsx)|*.xlsx",DefaultExt="sheet",FileName=dest==""?"My happy sheet.sheet":Path.GetFileName(dest),FilterIndex=Path.GetExtension(dest)==".xlsx"?2:1}){ if(d.ShowDialog(this)!=DialogResult.OK)return false;dest=d.FileName;}}
        // Only after a successful write do the path, the saved snapshot and the dirty flag change,
        // and the recovery copy is dropped.
        try{SaveTo(dest);path=dest;saved=last=Serialize();dirty=false;DeleteRecovery();Caption();return true;}catch(Exception ex){MessageBox.Show(this,"Could not save: "+ex.Message,"Simple Sheet");return false;}
    }
    /// <summary>
    /// For .xlsx, ExcelFile.Write asks for computed values through the callback. Because Value
    /// reads the live grid, the callback renders the requested sheet when it is not the one shown,
    /// and a cell that fails to evaluate is passed as null. The finally block puts the original
    /// sheet back whether or not writing succeeded. Native files are serialized once and written as
    /// UTF-8 without a byte-order mark.
    /// </summary>
    void SaveTo(string dest){ CaptureSheet(); if(Path.GetExtension(dest).ToLowerInvariant()==".xlsx"){ int original=active; try{AtomicWrite(dest,delegate(string tmp){ExcelFile.Write(tmp,book,delegate(int sheet,int r,int c){ if(active!=sheet){active=sheet;Render();} try{return Value(r,c,new HashSet<string>());}catch{return null;}});});} finally{active=original;book.Active=original;Render();} } else {string state=Serialize();AtomicWrite(dest,delegate(string tmp){File.WriteAllText(tmp,state,new UTF8Encoding(false));});} }
    /// <summary>
    /// Proceeds at once when nothing is unsaved. Otherwise No continues, Yes continues only if the
    /// save completes, and Cancel stops.
    /// </summary>
    bool Confirm(){ if(!dirty)return true;DialogResult r=MessageBox.Show(this,"Save your changes before continuing?","Keep your bright ideas",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question);return r==DialogResult.No||(r==DialogResult.Yes&&Save(false)); }
    /// <summary>
    /// The JSON round trip gives the recovery record its own Workbook objects, separate from the
    /// Cells held by the grid. The record keeps the file path and the time so a restore can
    /// reattach to the same file.
    /// </summary>
    void WriteRecovery(){ Directory.CreateDirectory(Path.GetDirectoryName(recoveryPath)); Recovery r=new Recovery{Path=path,Book=json.Deserialize<Workbook>(Serialize()),Time=DateTime.Now}; string state=json.Serialize(r); AtomicWrite(recoveryPath,delegate(string tmp){File.WriteAllText(tmp,state,new UTF8Encoding(false));}); }
    /// <summary>
    /// Failures are ignored; a leftover file only means another restore offer at the next start.
    /// </summary>
    void DeleteRecovery(){ try{if(File.Exists(recoveryPath))File.Delete(recoveryPath);}catch{} }
    /// <summary>
    /// Runs once the window is shown. A valid copy is offered for restore. Accepting installs it
    /// with its old path and an empty saved snapshot so it stays marked unsaved, and declining
    /// deletes it. An unreadable or invalid copy is left on disk and reported in the banner.
    /// </summary>
    void Recover(){ if(!File.Exists(recoveryPath))return; try{ Recovery r=json.Deserialize<Recovery>(File.ReadAllText(recoveryPath)); Validate(r.Book); if(MessageBox.Show(this,"Restore your unsaved workbook from "+r.Time.ToString("g")+"?","Welcome back!",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes){Install(r.Book,r.Path);saved="";dirty=true;Caption();}else DeleteRecovery(); }catch{saveState.Text="Could not read previous recovery copy";} }
    /// <summary>
    /// The current grid is captured before the new sheet replaces it. The name starts at Sheet
    /// count+1 and counts up until it is unique: with Sheet 1 and Sheet 3 present, Sheet 3 is
    /// taken, so the new tab becomes Sheet 4.
    /// </summary>
    void AddSheet(){ if(book.Sheets.Count>=30)throw new Exception("Maximum 30 sheets.");CaptureSheet();int n=book.Sheets.Count+1;string name="Sheet "+n;while(book.Sheets.Any(d=>d.Name==name))name="Sheet "+ ++n;book.Sheets.Add(new Document{Name=name});active=book.Active=book.Sheets.Count-1;Render();Changed(); }
    /// <summary>
    /// Cancelling the prompt leaves the name unchanged. Otherwise the trimmed name must be 1 to 31
    /// characters long, contain none of []:*?/\ and differ from the other sheet names ignoring
    /// case. Only the tab text is updated, without a full render.
    /// </summary>
    void RenameSheet(){ string name=Prompt("Name this sheet",Doc.Name);if(name==null)return;if(name.Length==0||name.Length>31||name.IndexOfAny(new[]{'[',']',':','*','?','/','\\'})>=0||book.Sheets.Any(d=>d!=Doc&&string.Equals(d.Name,name,StringComparison.OrdinalIgnoreCase)))throw new Exception("Use a unique name of 1-31 characters, without []:*?/\\.");Doc.Name=name;tabs.TabPages[active].Text=name;Changed(); }
    /// <summary>
    /// At least one sheet must remain. The sheet that moves into the deleted position, or the new
    /// last sheet, is rendered and recorded, and undo brings the deleted sheet back from the
    /// earlier snapshot. Deleting index 2 of 3 leaves active at 1.
    /// </summary>
    void DeleteSheet(){ if(book.Sheets.Count==1)throw new Exception("Keep at least one sheet in the workbook.");book.Sheets.RemoveAt(active);active=book.Active=Math.Min(active,book.Sheets.Count-1);Render();Changed(); }
    /// <summary>
    /// Returns the trimmed text on OK and null on Cancel, so callers can tell cancelling apart from
    /// an empty name.
    /// </summary>
    string Prompt(string title,string value){ using(Form f=Dialog(title,420,155)){TextBox t=new TextBox{Text=value,Left=18,Top=18,Width=365};f.Controls.Add(t);Button ok=new Button{Text="OK",DialogResult=DialogResult.OK,Left=220,Top=65,Width=75},c=new Button{Text="Cancel",DialogResult=DialogResult.Cancel,Left=305,Top=65,Width=80};f.Controls.Add(ok);f.Controls.Add(c);f.AcceptButton=ok;f.CancelButton=c;return f.ShowDialog(this)==DialogResult.OK?t.Text.Trim():null;}}
    /// <summary>
    /// Builds a fixed-size modal shell in the main window's font and colours; callers add controls
    /// and show it.
    /// </summary>
    Form Dialog(string title,int width,int height){return new Form{Text=title,Size=new Size(width,height),Font=Font,BackColor=BackColor,ForeColor=ink,FormBorderStyle=FormBorderStyle.FixedDialog,StartPosition=FormStartPosition.CenterParent,MaximizeBox=false,MinimizeBox=false,ShowInTaskbar=false};}
    void Help(){ MessageBox.Show(this,"Welcome to Simple Sheet!\n\nType in a cell, or use the fx bar. Try =SUM(A1:A10), =AVERAGE(B1:B10), =MIN(A1:A10), =MAX(A1:A10), =COUNT(A1:A10), or =A1+B1*2. Prefix text with an apostrophe to keep it literal.\n\nCtrl+Z / Ctrl+Y undo and redo up to 60 changes. Recovery saves every 10 seconds while you are not editing, and is offered after an unexpected exit. Save writes your actual file.\n\nUse the pastel swatches for a quick fill. Size, Align, Number format and Borders apply to selected cells. Currency uses Windows regional settings. Dates use Excel serial numbers.\n\nData > First row is a header protects headers in sorting and filtering. Filters match text in the displayed cells. Hidden rows are not changed by selected-cell actions.\n\nSheets > Add / Rename / Delete manages workbook tabs. Right-click cells for common actions. Ctrl+F finds and replaces within this sheet.\n\nOpen and Save as support .sheet and .xlsx. CSV covers the current sheet. Excel support includes ordinary cells, basic formatting and our supported formulas; advanced Excel features are not supported. Formula references remain as typed when sorting or pasting. See README for details.","A little guide to happy sheets"); }
    /// <summary>
    /// Undo, redo, save and find are taken over even while a cell or the formula bar is being
    /// edited, and Run commits that edit first. Copy, cut, paste, delete and bold are taken over
    /// only when not editing, so the text box keeps its own clipboard and delete keys during
    /// typing.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg,Keys keys){ bool editing=grid.IsCurrentCellInEditMode||formula.Focused; if(keys==(Keys.S|Keys.Control)){Run(delegate{Save(false);});return true;} if(keys==(Keys.S|Keys.Shift|Keys.Control)){Run(delegate{Save(true);});return true;} if(keys==(Keys.F|Keys.Control)||keys==(Keys.H|Keys.Control)){Run(FindDialog);return true;} if(keys==(Keys.Z|Keys.Control)){Run(Undo);return true;} if(keys==(Keys.Y|Keys.Control)||keys==(Keys.Z|Keys.Shift|Keys.Control)){Run(Redo);return true;} if(!editing){ if(keys==(Keys.C|Keys.Control)){Run(delegate{Copy(false);});return true;} if(keys==(Keys.X|Keys.Control)){Run(delegate{Copy(true);});return true;} if(keys==(Keys.V|Keys.Control)){Run(Paste);return true;} if(keys==Keys.Delete){Run(Clear);return true;} if(keys==(Keys.B|Keys.Control)){Run(delegate{bool b=!Data(grid.CurrentCell).Bold;FormatCells(delegate(Cell c){c.Bold=b;});});return true;} } return base.ProcessCmdKey(ref msg,keys); }
    /// <summary>
    /// With --test the self-test runs and the exit code reports its result: 0 on success, or 1
    /// after the failure is written to test-result.txt beside the executable.
    /// </summary>
    [STAThread] public static int Main(string[] args){ Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);if(args.Length>0&&args[0]=="--test"){try{SelfTest();return 0;}catch(Exception ex){File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"test-result.txt"),"FAIL: "+ex);return 1;}} Application.Run(new Sheet());return 0; }

    /// <summary>
    /// The working selection for editing commands. Cells in rows hidden by a filter are left out,
    /// so clearing, formatting, copying and cutting never touch them.
    /// </summary>
    IEnumerable<DataGridViewCell> Selected(){ return grid.SelectedCells.Cast<DataGridViewCell>().Where(c=>grid.Rows[c.RowIndex].Visible); }
    /// <summary>
    /// Clears the text but keeps each cell's formatting.
    /// </summary>
    void Clear(){ foreach(DataGridViewCell c in Selected())Data(c).Raw=""; Recalc();ApplyFilters();Changed(); }
    /// <summary>
    /// Copies the Raw text, so formulas travel as typed. It builds tab-separated lines that cover
    /// the selection's column span for each distinct selected row. Unselected cells inside the span
    /// become empty fields: selecting A1 and C1, holding x and z, copies x, an empty field and z.
    /// Cut copies first, then clears the same cells.
    /// </summary>
    void Copy(bool cut){ var cells=Selected().ToList(); if(cells.Count==0)return; int a=cells.Min(c=>c.ColumnIndex),b=cells.Max(c=>c.ColumnIndex); var rows=cells.Select(c=>c.RowIndex).Distinct().OrderBy(r=>r); List<string> lines=new List<string>(); foreach(int r in rows)lines.Add(string.Join("\t",Enumerable.Range(a,b-a+1).Select(c=>grid[c,r].Selected?Data(grid[c,r]).Raw:""))); string text=string.Join("\r\n",lines); if(text=="")Clipboard.Clear(); else Clipboard.SetText(text); if(cut)Clear(); }
    void Paste(){ if(grid.CurrentCell==null||!Clipboard.ContainsText())return;PasteText(Clipboard.GetText()); }
    /// <summary>
    /// Pastes a tab- and line-separated block from the current cell. Line endings are normalised
    /// and trailing blank lines dropped. Each line goes to the next visible row at or below the
    /// current one, skipping hidden rows, and rows are appended when visible ones run out. For
    /// example, current row 1 with row 2 hidden sends two lines to rows 1 and 3. Limits are checked
    /// before anything changes, columns are added as needed, and the paste is one undo step.
    /// </summary>
    void PasteText(string text){ string normalized=text.Replace("\r\n","\n").Replace('\r','\n').TrimEnd('\n'); string[] l=normalized.Split('\n');int r0=grid.CurrentCell.RowIndex,c0=grid.CurrentCell.ColumnIndex;int width=l.Max(v=>v.Split('\t').Length);List<int> targets=Enumerable.Range(r0,grid.RowCount-r0).Where(r=>grid.Rows[r].Visible).Take(l.Length).ToList();int extra=l.Length-targets.Count; if(grid.RowCount+extra>10000||c0+width>100)throw new Exception("Paste exceeds 10,000 rows or 100 columns.");bool old=busy;busy=true;try{ while(grid.ColumnCount<c0+width)grid.Columns.Add(new DataGridViewTextBoxColumn{Name=Column(grid.ColumnCount),Width=115,SortMode=DataGridViewColumnSortMode.NotSortable});if(extra>0){int first=grid.RowCount;grid.Rows.Add(extra);targets.AddRange(Enumerable.Range(first,extra));} for(int i=0;i<l.Length;i++){string[] v=l[i].Split('\t');for(int j=0;j<v.Length;j++)Data(grid[j+c0,targets[i]]).Raw=v[j];} }finally{busy=old;} Recalc();ApplyFilters();Changed(); }
    /// <summary>
    /// Sizes columns to their content plus 16 pixels of padding, kept within 70..420. busy keeps
    /// the width handler from marking each change as pending, and Changed records a single step.
    /// </summary>
    void FitColumns(){busy=true;try{grid.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);foreach(DataGridViewColumn c in grid.Columns)c.Width=Math.Max(70,Math.Min(420,c.Width+16));}finally{busy=false;}Changed();}
    /// <summary>
    /// Labels a column in dialogs and adds its header-row text when headers are on, giving labels
    /// such as B - Amount.
    /// </summary>
    string ColumnLabel(int col){string h=Doc.Headers?Convert.ToString(grid[col,0].FormattedValue):"";return Column(col)+(h==""?"":" - "+h);}
    /// <summary>
    /// Hides every row that fails any filter; the header row stays visible when headers are on.
    /// Filters are keyed by column index as text and match the displayed value, not Raw, as a
    /// case-insensitive substring, so a currency cell matches its formatted text. The current cell
    /// is cleared first because the grid cannot hide the row that holds it. It is then restored to
    /// the same place if that row is still visible, or to the first visible row. Filtered column
    /// headers get an asterisk.
    /// </summary>
    void ApplyFilters(){ if(grid.RowCount==0)return; int r0=grid.CurrentCell==null?0:grid.CurrentCell.RowIndex,c0=grid.CurrentCell==null?0:grid.CurrentCell.ColumnIndex; bool old=busy;busy=true;try{grid.CurrentCell=null; foreach(DataGridViewRow r in grid.Rows) r.Visible=(r.Index==0&&Doc.Headers)||Doc.Filters.All(f=>int.Parse(f.Key)>=0&&int.Parse(f.Key)<grid.ColumnCount&&Convert.ToString(grid[int.Parse(f.Key),r.Index].FormattedValue).IndexOf(f.Value,StringComparison.CurrentCultureIgnoreCase)>=0); DataGridViewRow firstVisible=grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r=>r.Visible); if(firstVisible!=null)grid.CurrentCell=grid[Math.Min(c0,grid.ColumnCount-1),(r0<grid.RowCount&&grid.Rows[r0].Visible)?r0:firstVisible.Index]; foreach(DataGridViewColumn c in grid.Columns)c.HeaderText=Column(c.Index)+(Doc.Filters.ContainsKey(c.Index.ToString())?"  *":""); }finally{busy=old;} Selection(); }
    /// <summary>
    /// Edits one column's filter at a time. Choosing a column loads its existing text, an empty box
    /// removes that column's filter on Apply, and Clear all removes every filter at once and closes
    /// the dialog.
    /// </summary>
    void FilterDialog(){ using(Form f=Dialog("Find the rows you need",480,240)){ f.Controls.Add(new Label{Text="Column",Left=18,Top=20,AutoSize=true}); ComboBox cols=new ComboBox{Left=130,Top=17,Width=310,DropDownStyle=ComboBoxStyle.DropDownList}; for(int i=0;i<grid.ColumnCount;i++)cols.Items.Add(ColumnLabel(i));cols.SelectedIndex=grid.CurrentCell==null?0:grid.CurrentCell.ColumnIndex;f.Controls.Add(cols); f.Controls.Add(new Label{Text="Contains",Left=18,Top=65,AutoSize=true});TextBox text=new TextBox{Left=130,Top=62,Width=310};f.Controls.Add(text); cols.SelectedIndexChanged+=delegate{text.Text=Doc.Filters.ContainsKey(cols.SelectedIndex.ToString())?Doc.Filters[cols.SelectedIndex.ToString()]:"";}; text.Text=Doc.Filters.ContainsKey(cols.SelectedIndex.ToString())?Doc.Filters[cols.SelectedIndex.ToString()]:""; f.Controls.Add(new Label{Text="Blank clears this column's filter. Other filters stay active.",Left=18,Top=102,Width=420,Height=35}); Button apply=new Button{Text="Apply",Left=150,Top=150,Width=90,DialogResult=DialogResult.OK,BackColor=palette[3]},clear=new Button{Text="Clear all",Left=250,Top=150,Width=90},cancel=new Button{Text="Cancel",Left=350,Top=150,Width=90,DialogResult=DialogResult.Cancel}; f.Controls.AddRange(new Control[]{apply,clear,cancel});f.AcceptButton=apply;f.CancelButton=cancel; clear.Click+=delegate{Doc.Filters.Clear();ApplyFilters();Changed();f.Close();}; if(f.ShowDialog(this)==DialogResult.OK){ if(text.Text=="")Doc.Filters.Remove(cols.SelectedIndex.ToString());else Doc.Filters[cols.SelectedIndex.ToString()]=text.Text; ApplyFilters();Changed(); } } }
    /// <summary>
    /// lastUsed is the last row with any text; when no row below row 0 is used there is nothing to sort.
    /// A selection spanning several visible rows offers and pre-selects that range, so rows 3 to 6
    /// appear as Selected rows 4 to 7. When the header box is ticked and the range starts at row 0,
    /// that row is kept out of the sort, and the box also sets the sheet's header mode.
    /// </summary>
    void SortDialog(){ var selected=Selected().ToList(); int lastUsed=-1;foreach(DataGridViewRow r in grid.Rows)if(r.Cells.Cast<DataGridViewCell>().Any(c=>c.Tag!=null&&Data(c).Raw!=""))lastUsed=r.Index; if(lastUsed<1)return; bool subset=selected.Select(c=>c.RowIndex).Distinct().Count()>1; int sr=subset?selected.Min(c=>c.RowIndex):0,er=subset?selected.Max(c=>c.RowIndex):lastUsed; using(Form f=Dialog("Put things in order",500,305)){ ComboBox cols=new ComboBox{Left=145,Top=18,Width=310,DropDownStyle=ComboBoxStyle.DropDownList}; for(int i=0;i<grid.ColumnCount;i++)cols.Items.Add(ColumnLabel(i));cols.SelectedIndex=grid.CurrentCell==null?0:grid.CurrentCell.ColumnIndex;f.Controls.Add(cols); f.Controls.Add(new Label{Text="Sort by",Left=18,Top=22,AutoSize=true});ComboBox dir=new ComboBox{Left=145,Top=60,Width=310,DropDownStyle=ComboBoxStyle.DropDownList};dir.Items.AddRange(new object[]{"A to Z / Smallest first","Z to A / Largest first"});dir.SelectedIndex=0;f.Controls.Add(dir);ComboBox range=new ComboBox{Left=145,Top=102,Width=310,DropDownStyle=ComboBoxStyle.DropDownList};range.Items.Add("All used rows");if(subset)range.Items.Add("Selected rows "+(sr+1)+" to "+(er+1));range.SelectedIndex=subset?1:0;f.Controls.Add(range);f.Controls.Add(new Label{Text="Rows",Left=18,Top=106,AutoSize=true}); CheckBox header=new CheckBox{Text="Keep row 1 as a header",Checked=Doc.Headers,Left=18,Top=145,Width=300};f.Controls.Add(header); f.Controls.Add(new Label{Text="Complete rows move together. Active filters are cleared.\nFormula references stay as typed. Undo can restore the order.",Left=18,Top=178,Width=445,Height=40}); Button ok=new Button{Text="Sort",Left=270,Top=228,Width=90,DialogResult=DialogResult.OK,BackColor=palette[1]},cancel=new Button{Text="Cancel",Left=370,Top=228,Width=85,DialogResult=DialogResult.Cancel};f.Controls.Add(ok);f.Controls.Add(cancel);f.AcceptButton=ok;f.CancelButton=cancel;if(f.ShowDialog(this)==DialogResult.OK){int first=range.SelectedIndex==1?sr:0,last=range.SelectedIndex==1?er:lastUsed;if(header.Checked&&first==0)first=1;Doc.Headers=header.Checked;SortRows(first,last,cols.SelectedIndex,dir.SelectedIndex==1);} } }
    /// <summary>
    /// Sorts whole rows first..last by the computed value in one column. Blanks go last in either
    /// direction. Two numbers compare numerically and anything else compares as case-insensitive
    /// current-culture text, so 9 sorts before 10 only when both are numbers. Equal keys fall back
    /// to the original row order, which keeps the sort stable. Each row's Cells are replaced by
    /// clones at their new positions, and formula text is not adjusted. Filters are cleared and one
    /// undo step is recorded.
    /// </summary>
    void SortRows(int first,int last,int column,bool descending){ if(last<=first){Changed();return;} List<Tuple<object,Cell[],int>> rows=new List<Tuple<object,Cell[],int>>();for(int r=first;r<=last;r++)rows.Add(Tuple.Create(grid[column,r].Value,Enumerable.Range(0,grid.ColumnCount).Select(c=>Data(grid[c,r]).Clone()).ToArray(),r));rows.Sort(delegate(Tuple<object,Cell[],int> a,Tuple<object,Cell[],int> b){string A=Convert.ToString(a.Item1),B=Convert.ToString(b.Item1);int result;if(A==""||B=="")result=A==B?0:(A==""?1:-1);else{result=(a.Item1 is double&&b.Item1 is double)?((double)a.Item1).CompareTo((double)b.Item1):StringComparer.CurrentCultureIgnoreCase.Compare(A,B);if(descending)result=-result;}return result==0?a.Item3.CompareTo(b.Item3):result;});for(int i=0;i<rows.Count;i++)for(int c=0;c<grid.ColumnCount;c++){grid[c,first+i].Tag=rows[i].Item2[c];} Doc.Filters.Clear();Recalc();ApplyFilters();Changed(); }
    /// <summary>
    /// Searches Raw text, so formulas match by what was typed. Replace changes the current cell
    /// only if it contains the search text, then moves on to the next match. Replace all reports
    /// how many cells changed, not how many occurrences.
    /// </summary>
    void FindDialog(){ using(Form f=Dialog("Find a little something",510,270)){ f.Controls.Add(new Label{Text="Find",Left=18,Top=23,AutoSize=true}); TextBox find=new TextBox{Left=135,Top=20,Width=335}; f.Controls.Add(find);f.Controls.Add(new Label{Text="Replace with",Left=18,Top=65,AutoSize=true}); TextBox replacement=new TextBox{Left=135,Top=62,Width=335}; f.Controls.Add(replacement); CheckBox matchCase=new CheckBox{Text="Match case",Left=135,Top=103,Width=140};f.Controls.Add(matchCase); f.Controls.Add(new Label{Text="Searches cell contents and formulas in this sheet.\nFinding a hidden cell clears filters to reveal the match.",Left=18,Top=133,Width=450,Height=40}); Button next=new Button{Text="Find next",Left=18,Top=185,Width=100,BackColor=palette[5]},replace=new Button{Text="Replace",Left=128,Top=185,Width=100},all=new Button{Text="Replace all",Left=238,Top=185,Width=110},cancel=new Button{Text="Close",Left=365,Top=185,Width=100,DialogResult=DialogResult.Cancel}; f.Controls.AddRange(new Control[]{next,replace,all,cancel});f.AcceptButton=next;f.CancelButton=cancel; next.Click+=delegate{if(find.Text!=""&&!FindNext(find.Text,matchCase.Checked))MessageBox.Show(f,"No matching cells found.");}; replace.Click+=delegate{if(find.Text=="")return;DataGridViewCell c=grid.CurrentCell;if(c!=null&&Data(c).Raw.IndexOf(find.Text,matchCase.Checked?StringComparison.CurrentCulture:StringComparison.CurrentCultureIgnoreCase)>=0){Data(c).Raw=ReplaceText(Data(c).Raw,find.Text,replacement.Text,matchCase.Checked);Recalc();Changed();}FindNext(find.Text,matchCase.Checked);}; all.Click+=delegate{if(find.Text=="")return;int count=ReplaceAll(find.Text,replacement.Text,matchCase.Checked);MessageBox.Show(f,count+" cell(s) updated. Ctrl+Z can undo this change.");}; f.ShowDialog(this); } }
    /// <summary>
    /// Replaces every occurrence using a current-culture comparison with optional
    /// case-insensitivity, which String.Replace in this framework does not offer. For example,
    /// replacing an with X in Banana while ignoring case gives BXXa. An empty search returns the
    /// text unchanged.
    /// </summary>
    static string ReplaceText(string source,string find,string replacement,bool matchCase){ if(find=="")return source;StringComparison comparison=matchCase?StringComparison.CurrentCulture:StringComparison.CurrentCultureIgnoreCase;int start=0,index;StringBuilder output=new StringBuilder();while((index=source.IndexOf(find,start,comparison))>=0){output.Append(source,start,index-start);output.Append(replacement);start=index+find.Length;}output.Append(source,start,source.Length-start);return output.ToString(); }
    /// <summary>
    /// Scans cells in row-major order, starting just after the current cell and wrapping, so the
    /// current cell is checked last. With 3 columns and the current cell at row 1, column 2, the
    /// position is 5 and the scan starts at 6, which is row 2, column 0. A match in a hidden row
    /// clears all filters first. The match becomes the only selected cell, and its row, unless
    /// frozen, is scrolled to the top.
    /// </summary>
    bool FindNext(string find,bool matchCase){ if(find=="")return false;int current=grid.CurrentCell==null?-1:grid.CurrentCell.RowIndex*grid.ColumnCount+grid.CurrentCell.ColumnIndex;int total=grid.RowCount*grid.ColumnCount;for(int offset=1;offset<=total;offset++){int n=(current+offset)%total;int r=n/grid.ColumnCount,c=n%grid.ColumnCount;if(grid[c,r].Tag!=null&&Data(grid[c,r]).Raw.IndexOf(find,matchCase?StringComparison.CurrentCulture:StringComparison.CurrentCultureIgnoreCase)>=0){if(!grid.Rows[r].Visible){Doc.Filters.Clear();ApplyFilters();Changed();}grid.ClearSelection();grid.CurrentCell=grid[c,r];grid[c,r].Selected=true;if(!grid.Rows[r].Frozen)grid.FirstDisplayedScrollingRowIndex=r;return true;}}return false; }
    /// <summary>
    /// Rewrites every matching Raw and counts the cells changed. Recalculation and the single undo
    /// step happen only when something changed.
    /// </summary>
    int ReplaceAll(string find,string replacement,bool matchCase){ int count=0;foreach(DataGridViewRow r in grid.Rows)foreach(DataGridViewCell c in r.Cells)if(c.Tag!=null&&Data(c).Raw.IndexOf(find,matchCase?StringComparison.CurrentCulture:StringComparison.CurrentCultureIgnoreCase)>=0){Data(c).Raw=ReplaceText(Data(c).Raw,find,replacement,matchCase);count++;}if(count>0){Recalc();ApplyFilters();Changed();}return count; }
    /// <summary>
    /// Adds a new sheet from a CSV file. The name is the file name cut to 24 characters with
    /// []:*?/\ replaced by underscores, then numbered from 2 when taken, which keeps it within 31
    /// characters. Fields are read as UTF-8, which a byte-order mark can override, with quotes
    /// honoured and whitespace kept, and stored as Raw so numbers parse on recalculation. The sheet
    /// gets at least 100 rows and 26 columns. Over 10,000 rows or 100 columns throws before the
    /// workbook changes.
    /// </summary>
    void ImportCsv(){ using(OpenFileDialog d=new OpenFileDialog{Filter="CSV (*.csv)|*.csv"}) if(d.ShowDialog(this)==DialogResult.OK){string name=Path.GetFileNameWithoutExtension(d.FileName);if(book.Sheets.Count>=30)throw new Exception("Maximum 30 sheets.");Document doc=new Document{Name=name};if(doc.Name.Length>24)doc.Name=doc.Name.Substring(0,24);doc.Name=Regex.Replace(doc.Name,@"[\[\]:*?/\\]","_");string b=doc.Name;int n=2;while(book.Sheets.Any(s=>s.Name==doc.Name))doc.Name=b+" "+n++;List<string[]> rows=new List<string[]>();using(TextFieldParser p=new TextFieldParser(d.FileName,Encoding.UTF8,true)){p.TextFieldType=FieldType.Delimited;p.SetDelimiters(",");p.HasFieldsEnclosedInQuotes=true;p.TrimWhiteSpace=false;while(!p.EndOfData){rows.Add(p.ReadFields());if(rows.Count>10000)throw new Exception("CSV exceeds 10,000 rows.");}}doc.Rows=Math.Max(100,rows.Count);doc.Cols=Math.Max(26,rows.Count==0?1:rows.Max(r=>r.Length));if(doc.Cols>100)throw new Exception("CSV exceeds 100 columns.");for(int r=0;r<rows.Count;r++)for(int c=0;c<rows[r].Length;c++)doc.Cells.Add(new Cell{Row=r,Col=c,Raw=rows[r][c]});CaptureSheet();book.Sheets.Add(doc);active=book.Active=book.Sheets.Count-1;Render();Changed(); } }
    /// <summary>
    /// Exports the displayed values, not formulas, up to the last stored cell's row and column, so
    /// format-only cells extend the range. Every field is quoted with inner quotes doubled, and an
    /// empty sheet gives one empty field. The file is written as UTF-8 with a byte-order mark.
    /// </summary>
    void ExportCsv(){ using(SaveFileDialog d=new SaveFileDialog{Filter="CSV (*.csv)|*.csv",FileName=Doc.Name+".csv"}) if(d.ShowDialog(this)==DialogResult.OK){CaptureSheet();int maxR=Doc.Cells.Count==0?0:Doc.Cells.Max(c=>c.Row),maxC=Doc.Cells.Count==0?1:Doc.Cells.Max(c=>c.Col)+1;List<string> lines=new List<string>();for(int r=0;r<=maxR;r++)lines.Add(string.Join(",",Enumerable.Range(0,maxC).Select(c=>"\""+Convert.ToString(grid[c,r].FormattedValue).Replace("\"","\"\"")+"\"")));AtomicWrite(d.FileName,delegate(string tmp){File.WriteAllLines(tmp,lines,new UTF8Encoding(true));});} }

    /// <summary>
    /// Throws with the check's name so the failure text says which step failed.
    /// </summary>
    static void Check(bool ok,string name){ if(!ok)throw new Exception(name); }
    /// <summary>
    /// Checks Expression results against a lookup first, including blank and text entries in ranges
    /// and the #DIV/0! error. It then drives a hidden test-mode window off screen, with recovery
    /// redirected to test-work, through paste, formatting, sort, filter, find, formulas, cycles,
    /// sheets, native and Excel round trips, recovery and the two Excel files under TestData,
    /// testing undo and redo along the way. Each step depends on the state the one before it left.
    /// It ends by saving a screenshot and writing PASS with notes to test-result.txt.
    /// </summary>
    static void SelfTest(){ string work=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"test-work");Directory.CreateDirectory(work);List<string> notes=new List<string>();Func<string,object> lookup=delegate(string s){return s=="A1"?"2":(s=="A2"?"4":(s=="A3"?"text":""));};string[] formulas={"SUM($A$1:$A$2)","SUM(A1:A4)","AVERAGE(A1:A4)","2+3*4","(2+3)*4","SUM(A1:A2,3)","COUNT(A1:A4)","MIN(A1:A2)","MAX(A1:A2)","-A1+6/2"};double[] expected={6,6,3,14,20,9,2,2,4,1};for(int i=0;i<formulas.Length;i++)Check(new Expression(formulas[i],lookup).Run()==expected[i],formulas[i]);try{new Expression("1/0",lookup).Run();throw new Exception("Expected division error");}catch(Exception ex){Check(ex.Message=="#DIV/0!","Division error");}notes.Add("Arithmetic, aggregates, blank/text ranges, division errors");using(Sheet f=new Sheet(true)){ f.recoveryPath=Path.Combine(work,"recovery.json");f.ShowInTaskbar=false;f.StartPosition=FormStartPosition.Manual;f.Location=new Point(-3000,-3000);f.Show();Application.DoEvents();f.grid.CurrentCell=f.grid[0,0];f.PasteText("Name\tAmount\nPear\t30\nApple\t10\nBanana\t20");Check(f.grid[1,2].Value is double&&(double)f.grid[1,2].Value==10,"Paste values");f.Undo();Check(f.Data(f.grid[0,0]).Raw=="","Undo paste");f.Redo();Check(f.Data(f.grid[0,0]).Raw=="Name","Redo paste");notes.Add("Paste and whole-action undo/redo");f.grid.ClearSelection();f.grid.CurrentCell=f.grid[1,1];f.FormatCells(delegate(Cell c){c.Bold=true;c.Size=14;c.Back="#C4F0E7";c.Fore="#704BD2";c.Border=true;c.Align="Right";c.Number="Currency";});Check(f.Data(f.grid[1,1]).Border&&f.grid[1,1].Style.Font.Bold,"Formatting");f.Undo();Check(!f.Data(f.grid[1,1]).Bold,"Undo formatting");f.Redo();Check(f.Data(f.grid[1,1]).Number=="Currency","Redo format");notes.Add("Font size, bold, fill/text colors, alignment, number formats, borders");f.SortRows(1,3,0,false);Check(f.Data(f.grid[0,0]).Raw=="Name"&&f.Data(f.grid[0,1]).Raw=="Apple"&&f.Data(f.grid[1,1]).Raw=="10","Header-safe sorting and row integrity");f.Undo();Check(f.Data(f.grid[0,1]).Raw=="Pear","Undo sort");f.Redo();notes.Add("Header-safe stable sorting and undo");f.Doc.Filters["0"]="Apple";f.ApplyFilters();f.Changed();Check(f.grid.Rows[0].Visible&&f.grid.Rows[1].Visible&&!f.grid.Rows[2].Visible,"Filter rows");f.grid.ClearSelection();f.grid.CurrentCell=f.grid[1,1];f.PasteText("11");Check(f.Data(f.grid[1,2]).Raw=="20","Filtered paste leaves hidden row alone");f.Undo();f.Doc.Filters.Clear();f.ApplyFilters();f.Changed();notes.Add("Filters preserve headers and hidden rows");Check(f.FindNext("Banana",false),"Find next");Check(f.grid.CurrentCell.RowIndex==2,"Find address");Check(f.ReplaceAll("banana","Berry",false)==1,"Replace count");f.Undo();Check(f.Data(f.grid[0,2]).Raw=="Banana","Undo replace");notes.Add("Find, replace all, and undo");f.Doc.Freeze=true;f.grid.Rows[0].Frozen=true;f.FitColumns();f.Changed();Check(f.grid.Rows[0].Frozen,"Frozen header");Check(f.grid.Columns[0].Width>=70,"Fit columns");f.Data(f.grid[2,1]).Raw="=SUM(B2:B4)";f.Recalc();f.Changed();Check((double)f.grid[2,1].Value==60,"Formula recalc");f.Data(f.grid[3,1]).Raw="=D2";f.Recalc();Check(Convert.ToString(f.grid[3,1].Value)=="#CYCLE!","Cycle");f.Data(f.grid[3,1]).Raw="";f.Recalc();f.Changed();f.AddSheet();f.PasteText("Second sheet\n42");Check(f.book.Sheets.Count==2,"Add tab");f.Undo();Check(f.book.Sheets.Count==2&&f.Data(f.grid[0,0]).Raw=="","Undo within tab");f.Undo();Check(f.book.Sheets.Count==1,"Undo add sheet");f.Redo();f.Redo();f.Doc.Name="Playground";f.Changed();notes.Add("Sheet tabs and undo across sheets");string sheetFile=Path.Combine(work,"roundtrip.sheet");f.SaveTo(sheetFile);Workbook loaded=f.json.Deserialize<Workbook>(File.ReadAllText(sheetFile));f.Validate(loaded);Check(loaded.Sheets.Count==2&&loaded.Sheets[1].Name=="Playground","Native workbook file");Check(loaded.Sheets[0].Freeze&&loaded.Sheets[0].Cells.Any(c=>c.Bold&&c.Border),"Saved formatting and freeze");notes.Add("Native multi-sheet save/load including styles and navigation");string xlsxFile=Path.Combine(work,"roundtrip.xlsx");f.SaveTo(xlsxFile);Workbook xlsx=ExcelFile.Read(xlsxFile);f.Validate(xlsx);Check(xlsx.Sheets.Count==2&&xlsx.Sheets[1].Name=="Playground","XLSX tabs");Check(xlsx.Sheets[0].Cells.Any(c=>c.Raw=="=SUM(B2:B4)"),"XLSX formula");Check(xlsx.Sheets[0].Cells.Any(c=>c.Bold&&c.Border&&c.Number=="Currency"&&c.Size==14),"XLSX format");Check(xlsx.Sheets[0].Freeze,"XLSX freeze");f.Install(xlsx,xlsxFile);f.active=0;f.Render();Check((double)f.grid[2,1].Value==60,"Imported formula recalculates");notes.Add("XLSX ZIP/XML read/write: formulas, tabs, values, styles, widths, freeze");f.Data(f.grid[0,8]).Raw="Recovery test";f.Recalc();f.Changed();f.WriteRecovery();Recovery rc=f.json.Deserialize<Recovery>(File.ReadAllText(f.recoveryPath));Check(rc.Book.Sheets[0].Cells.Any(c=>c.Raw=="Recovery test"),"Recovery snapshot");Check(rc.Path==xlsxFile,"Recovery file path");f.DeleteRecovery();notes.Add("Atomic recovery copies retain unsaved contents and file path");f.active=1;f.Render();f.DeleteSheet();Check(f.book.Sheets.Count==1,"Delete tab");f.Undo();Check(f.book.Sheets.Count==2,"Undo delete tab");Workbook external=ExcelFile.Read(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"TestData","external.xlsx"));f.Install(external,"");Check(f.Doc.Headers,"Recognize external headers");Check((double)f.grid[3,1].Value==42.5,"Absolute Excel references");Check(f.Data(f.grid[2,1]).Raw=="'00123"&&Convert.ToString(f.grid[2,1].Value)=="00123","Numeric text remains text");Check(Convert.ToString(f.grid[2,2].Value)=="=literal","Literal formula-like Excel text");Check(f.Data(f.grid[1,1]).Bold&&f.Data(f.grid[1,1]).Size==16,"External font");notes.Add("Independent Excel fixture: absolute references, numeric text, literal text, styles, and header detection");f.Install(ExcelFile.Read(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"TestData","shared.xlsx")),"");Check((double)f.grid[3,1].Value==12.5&&(double)f.grid[3,2].Value==42.5,"Shared Excel formulas");notes.Add("Shared Excel formulas expand relative and absolute references correctly");f.Install(xlsx,"");f.active=0;f.Render();f.Doc.Filters.Clear();f.ApplyFilters();f.grid.ClearSelection();f.grid.CurrentCell=f.grid[0,0];f.grid[0,0].Selected=true;f.dirty=false;using(Bitmap bmp=new Bitmap(f.Width,f.Height)){f.DrawToBitmap(bmp,new Rectangle(0,0,f.Width,f.Height));bmp.Save(Path.Combine(work,"preview.png"));}f.Hide();}File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"test-result.txt"),"PASS - Simple Sheet 2\r\n\r\n"+string.Join("\r\n",notes));}
}
