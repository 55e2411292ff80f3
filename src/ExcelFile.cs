/*
 * Converts between the in-memory Workbook of Document sheets and Cell entries and an .xlsx zip
 * package. Write first gathers every distinct cell formatting into one shared style table. It then
 * writes each worksheet part and the package plumbing: content types, relationships, the workbook
 * part and styles. For each formula it stores the text and, when the value callback returns a
 * finite number, a cached result. Read does the reverse: it loads the workbook, relationships,
 * shared strings and style templates, then each worksheet. Along the way it expands shared
 * formulas, infers header rows and column widths, and throws once row, column or sheet limits are
 * exceeded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Xml.Linq;

public static class ExcelFile
{
    /// <summary>
    /// The spreadsheetml namespace is used for every workbook, sheet and style element.
    /// </summary>
    static XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    /// <summary>
    /// The office relationships namespace is used for r:id attributes and as the prefix of
    /// relationship Type values.
    /// </summary>
    static XNamespace rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// The package relationships namespace is used for the root elements of the .rels parts.
    /// </summary>
    static XNamespace pkg = "http://schemas.openxmlformats.org/package/2006/relationships";
    /// <summary>
    /// Numbers are formatted and parsed with the invariant culture, so the decimal separator in the
    /// file does not depend on the user's locale.
    /// </summary>
    static CultureInfo inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Turns a zero-based column index into letters in bijective base 26. For example, 27 becomes
    /// c=28, which gives 'B' and then c=1, which gives 'A', so the result is "AB".
    /// </summary>
    static string Col(int c) { string s = ""; c++; while (c > 0) { s = (char)('A' + (c - 1) % 26) + s; c = (c - 1) / 26; } return s; }
    static void Put(ZipArchive zip, string name, XDocument xml) { var e = zip.CreateEntry(name); using (var s = e.Open()) xml.Save(s); }
    /// <summary>
    /// Throws when the part is missing or its uncompressed length exceeds 30,000,000 bytes, so size
    /// is checked before the XML is parsed.
    /// </summary>
    static XDocument Get(ZipArchive zip, string name) { var e = zip.GetEntry(name); if (e == null) throw new Exception("Missing Excel part: " + name); if (e.Length > 30000000L) throw new Exception("Excel part too large."); using (var s = e.Open()) return XDocument.Load(s); }
    /// <summary>
    /// Returns the fallback when the element itself is null as well as when the attribute is
    /// absent, so lookups on optional child elements need no null checks.
    /// </summary>
    static string Attr(XElement e, string key, string fallback) { return e != null && e.Attribute(key) != null ? (string)e.Attribute(key) : fallback; }
    /// <summary>
    /// An rgb value such as "FFRRGGBB" keeps only its last six hex digits, which drops the alpha.
    /// Otherwise an indexed colour 0 to 7 is mapped through the small palette. Any other index,
    /// theme colours and missing colours all give "", meaning no colour.
    /// </summary>
    static string ColorValue(XElement e) { if (e == null) return ""; string rgb = Attr(e, "rgb", ""); if (rgb.Length >= 6) return "#" + rgb.Substring(rgb.Length - 6); string idx = Attr(e, "indexed", ""); string[] pal = { "#000000", "#FFFFFF", "#FF0000", "#00FF00", "#0000FF", "#FFFF00", "#FF00FF", "#00FFFF" }; int i; return int.TryParse(idx, out i) && i < pal.Length && i >= 0 ? pal[i] : ""; }
    /// <summary>
    /// Adds an apostrophe to text that would otherwise read back as a formula or a number. For
    /// example, the stored string "12" becomes "'12". Write strips the apostrophe again and saves
    /// such cells as inline strings.
    /// </summary>
    static string Literal(string s) { double d; return s.StartsWith("=") || s.StartsWith("'") || double.TryParse(s, NumberStyles.Float, inv, out d) ? "'" + s : s; }
    /// <summary>
    /// Produces opaque ARGB, so "#336699" becomes "FF336699". An empty value uses the fallback, and
    /// an unparseable colour gives black.
    /// </summary>
    static string Rgb(string value, string fallback) { try { Color c = ColorTranslator.FromHtml(value == "" ? fallback : value); return "FF" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2"); } catch { return "FF000000"; } }
    /// <summary>
    /// Maps the app's number-format names to format codes, with "General" for anything else. Write
    /// saves these codes as custom format ids in the order of its formats array.
    /// </summary>
    static string FormatCode(string number) { switch (number) { case "Number": return "0.00"; case "Integer": return "0"; case "Currency": return "\"$\"#,##0.00"; case "Percent": return "0.00%"; case "Date": return "yyyy-mm-dd"; } return "General"; }

    /// <summary>
    /// The value callback receives the sheet index, row and column of a formula cell and returns
    /// its computed result.
    /// </summary>
    public static void Write(string path, Workbook book, Func<int, int, int, object> value)
    {
        // Index 0 holds a default Cell that is never entered in keys, so formatted cells, even
        // default-looking ones, get indices from 1 upward. Entry 0 becomes the plain xf 0.
        var styles = new List<Cell> { new Cell() };
        var keys = new Dictionary<string, int>();
        Func<Cell, int> styleIndex = c =>
        {
            // Only the formatting properties form the key. Cells with identical formatting share
            // one xf index regardless of their row, column or content.
            string key = c.Bold + "|" + c.Size + "|" + c.Fore + "|" + c.Back + "|" + c.Align + "|" + c.Border + "|" + c.Number;
            int i;
            // The first cell seen with a new key becomes that index's template for the fonts,
            // fills and xfs built later.
            if (!keys.TryGetValue(key, out i)) { i = styles.Count; keys[key] = i; styles.Add(c); }
            return i;
        };
        // Registers every style before any sheet is written, so the styles list is complete when
        // the style part is built after the sheets.
        foreach (var sheet in book.Sheets) foreach (var c in sheet.Cells) styleIndex(c);

        // ZipArchiveMode.Create opens the file as a new file, so a file already at the path makes
        // this throw.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            XNamespace ct = "http://schemas.openxmlformats.org/package/2006/content-types";
            XElement types = new XElement(ct + "Types");
            types.Add(new XElement(ct + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")));
            types.Add(new XElement(ct + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")));
            types.Add(new XElement(ct + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")));
            types.Add(new XElement(ct + "Override", new XAttribute("PartName", "/xl/styles.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml")));
            XElement workbook = new XElement(ns + "workbook", new XAttribute(XNamespace.Xmlns + "r", rel), new XElement(ns + "bookViews", new XElement(ns + "workbookView", new XAttribute("activeTab", book.Active))));
            XElement sheets = new XElement(ns + "sheets");
            workbook.Add(sheets);
            XElement wbRels = new XElement(pkg + "Relationships");
            // The sheet number si+1 is shared by the sheetId, the relationship id and the part
            // name. Sheet 0 therefore uses rId1 and xl/worksheets/sheet1.xml, and the three
            // references stay consistent.
            for (int si = 0; si < book.Sheets.Count; si++)
            {
                Document doc = book.Sheets[si];
                string rid = "rId" + (si + 1);
                sheets.Add(new XElement(ns + "sheet", new XAttribute("name", doc.Name), new XAttribute("sheetId", si + 1), new XAttribute(rel + "id", rid)));
                wbRels.Add(new XElement(pkg + "Relationship", new XAttribute("Id", rid), new XAttribute("Type", rel.NamespaceName + "/worksheet"), new XAttribute("Target", "worksheets/sheet" + (si + 1) + ".xml")));
                types.Add(new XElement(ct + "Override", new XAttribute("PartName", "/xl/worksheets/sheet" + (si + 1) + ".xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")));

                XElement worksheet = new XElement(ns + "worksheet");
                XElement view = new XElement(ns + "sheetView", new XAttribute("workbookViewId", 0));
                // A frozen pane splits after the first row, so row 1 stays visible while
                // scrolling.
                if (doc.Freeze) view.Add(new XElement(ns + "pane", new XAttribute("ySplit", 1), new XAttribute("topLeftCell", "A2"), new XAttribute("activePane", "bottomLeft"), new XAttribute("state", "frozen")));
                worksheet.Add(new XElement(ns + "sheetViews", view));
                XElement cols = new XElement(ns + "cols");
                // Converts pixel widths to character units with (px - 5) / 7, so the default 115
                // px becomes 110/7 ≈ 15.71. Columns beyond the Widths list use 115 px. Read
                // reverses this conversion.
                for (int c = 0; c < doc.Cols; c++) cols.Add(new XElement(ns + "col", new XAttribute("min", c + 1), new XAttribute("max", c + 1), new XAttribute("width", ((doc.Widths.Count > c ? doc.Widths[c] : 115) - 5) / 7.0), new XAttribute("customWidth", 1)));
                worksheet.Add(cols);
                XElement data = new XElement(ns + "sheetData");
                // Rows are written in ascending order and cells within each row by column. The
                // zero-based Row becomes the one-based r attribute.
                foreach (var g in doc.Cells.GroupBy(c => c.Row).OrderBy(g => g.Key))
                {
                    XElement row = new XElement(ns + "row", new XAttribute("r", g.Key + 1));
                    foreach (var c in g.OrderBy(c => c.Col))
                    {
                        // A cell at Col 2 and Row 4 gets the reference "C5". The s attribute is
                        // looked up again here, and the earlier pre-pass guarantees the key
                        // already exists.
                        XElement cell = new XElement(ns + "c", new XAttribute("r", Col(c.Col) + (c.Row + 1)), new XAttribute("s", styleIndex(c)));
                        if (c.Raw.StartsWith("="))
                        {
                            cell.Add(new XElement(ns + "f", c.Raw.Substring(1)));
                            // Only finite double results are cached as v. Text, boolean or error
                            // results are left uncached, and the fullCalcOnLoad flag added below
                            // asks the opening application to recompute.
                            object computed = value(si, c.Row, c.Col);
                            if (computed is double && !double.IsNaN((double)computed) && !double.IsInfinity((double)computed)) cell.Add(new XElement(ns + "v", Convert.ToString(computed, inv)));
                        }
                        else
                        {
                            double number;
                            // Numeric text is stored as a number with the "R" format so it
                            // round-trips exactly. Everything else becomes an inline string with
                            // any leading apostrophe removed, so "'007" is saved as the text
                            // "007". xml:space="preserve" keeps leading and trailing spaces.
                            if (double.TryParse(c.Raw, NumberStyles.Float, inv, out number) && !double.IsNaN(number) && !double.IsInfinity(number) && !c.Raw.StartsWith("'")) cell.Add(new XElement(ns + "v", number.ToString("R", inv)));
                            else { cell.SetAttributeValue("t", "inlineStr"); string text = c.Raw.StartsWith("'") ? c.Raw.Substring(1) : c.Raw; cell.Add(new XElement(ns + "is", new XElement(ns + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text))); }
                        }
                        row.Add(cell);
                    }
                    data.Add(row);
                }
                worksheet.Add(data);
                // The filter covers A1 through the last column and the last used row, so 5 columns
                // with a last row index of 9 give "A1:E10". It is added only when there is data
                // below the header.
                int maxRow = doc.Cells.Count == 0 ? 0 : doc.Cells.Max(c => c.Row);
                if (doc.Headers && maxRow > 0) worksheet.Add(new XElement(ns + "autoFilter", new XAttribute("ref", "A1:" + Col(doc.Cols - 1) + (maxRow + 1))));
                Put(zip, "xl/worksheets/sheet" + (si + 1) + ".xml", new XDocument(worksheet));
            }
            // The styles relationship uses the id "styles", which cannot clash with the rIdN ids
            // given to sheets.
            wbRels.Add(new XElement(pkg + "Relationship", new XAttribute("Id", "styles"), new XAttribute("Type", rel.NamespaceName + "/styles"), new XAttribute("Target", "styles.xml")));
            Put(zip, "[Content_Types].xml", new XDocument(types));
            Put(zip, "_rels/.rels", new XDocument(new XElement(pkg + "Relationships", new XElement(pkg + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Type", rel.NamespaceName + "/officeDocument"), new XAttribute("Target", "xl/workbook.xml")))));
            // calcPr is appended after the sheets element, keeping the element order the workbook
            // schema expects.
            workbook.Add(new XElement(ns + "calcPr", new XAttribute("fullCalcOnLoad", 1)));
            Put(zip, "xl/workbook.xml", new XDocument(workbook));
            Put(zip, "xl/_rels/workbook.xml.rels", new XDocument(wbRels));

            XElement styleSheet = new XElement(ns + "styleSheet");
            // The five custom formats get ids 164 to 168, the range where custom ids begin. Their
            // position in this array is what each xf's numFmtId is derived from below.
            var formats = new string[] { "Number", "Currency", "Percent", "Date", "Integer" };
            XElement numFmts = new XElement(ns + "numFmts", new XAttribute("count", formats.Length));
            for (int i = 0; i < formats.Length; i++) numFmts.Add(new XElement(ns + "numFmt", new XAttribute("numFmtId", 164 + i), new XAttribute("formatCode", FormatCode(formats[i]))));
            styleSheet.Add(numFmts);
            XElement fonts = new XElement(ns + "fonts", new XAttribute("count", styles.Count));
            // One font is written per style entry, so font i always belongs to style i. A missing
            // foreground colour falls back to black.
            foreach (var st in styles) { XElement f = new XElement(ns + "font", new XElement(ns+"sz",new XAttribute("val",st.Size)),new XElement(ns+"name",new XAttribute("val","Segoe UI")),new XElement(ns+"color",new XAttribute("rgb",Rgb(st.Fore,"#000000")))); if(st.Bold) f.Add(new XElement(ns+"b")); fonts.Add(f); }
            styleSheet.Add(fonts);
            // Fills 0 and 1 are the reserved none and gray125 patterns. Style fills therefore
            // start at index 2, and the count is styles.Count + 2.
            XElement fills = new XElement(ns + "fills", new XAttribute("count", styles.Count + 2), new XElement(ns+"fill",new XElement(ns+"patternFill",new XAttribute("patternType","none"))), new XElement(ns+"fill",new XElement(ns+"patternFill",new XAttribute("patternType","gray125"))));
            foreach (var st in styles) { fills.Add(new XElement(ns+"fill",new XElement(ns+"patternFill",new XAttribute("patternType","solid"),new XElement(ns+"fgColor",new XAttribute("rgb",Rgb(st.Back,"#FFFFFF"))),new XElement(ns+"bgColor",new XAttribute("indexed",64))))); }
            styleSheet.Add(fills);
            // Border 0 has no lines, and border 1 has thin lines on all four sides. A cell's
            // Border flag chooses between the two.
            XElement borders = new XElement(ns + "borders", new XAttribute("count",2), new XElement(ns+"border",new XElement(ns+"left"),new XElement(ns+"right"),new XElement(ns+"top"),new XElement(ns+"bottom"),new XElement(ns+"diagonal")));
            XElement border=new XElement(ns+"border"); foreach(var side in new[]{"left","right","top","bottom"}) border.Add(new XElement(ns+side,new XAttribute("style","thin"),new XElement(ns+"color",new XAttribute("rgb","FF8A97A8")))); border.Add(new XElement(ns+"diagonal")); borders.Add(border); styleSheet.Add(borders);
            styleSheet.Add(new XElement(ns+"cellStyleXfs",new XAttribute("count",1),new XElement(ns+"xf",new XAttribute("numFmtId",0),new XAttribute("fontId",0),new XAttribute("fillId",0),new XAttribute("borderId",0))));
            XElement xfs = new XElement(ns + "cellXfs", new XAttribute("count", styles.Count));
            for (int i = 0; i < styles.Count; i++) {
                var st=styles[i]; int n=Array.IndexOf(formats,st.Number);
                // xf i points to font i, fill i+2, border 0 or 1, and numFmtId 164 plus the
                // format's array position, or 0 for General. Align is lowercased to the schema's
                // values, for example "Left" becomes "left".
                xfs.Add(new XElement(ns+"xf",new XAttribute("numFmtId",n<0?0:164+n),new XAttribute("fontId",i),new XAttribute("fillId",i+2),new XAttribute("borderId",st.Border?1:0),new XAttribute("xfId",0),new XAttribute("applyFont",1),new XAttribute("applyFill",1),new XAttribute("applyBorder",1),new XAttribute("applyNumberFormat",1),new XAttribute("applyAlignment",1),new XElement(ns+"alignment",new XAttribute("horizontal",st.Align.ToLowerInvariant()),new XAttribute("vertical","center"))));
            }
            styleSheet.Add(xfs);
            styleSheet.Add(new XElement(ns+"cellStyles",new XAttribute("count",1),new XElement(ns+"cellStyle",new XAttribute("name","Normal"),new XAttribute("xfId",0),new XAttribute("builtinId",0))));
            Put(zip, "xl/styles.xml", new XDocument(styleSheet));
        }
    }

    /// <summary>
    /// Moves relative references by dr rows and dc columns, as needed to expand shared formulas.
    /// Text between double quotes is copied unchanged. The pattern skips matches preceded by a
    /// letter, digit or underscore, and those followed by one or by '!' or '(', so names such as
    /// LOG10( are left alone. Parts marked with $ do not move. For example, "A1*2" shifted by dr=2
    /// and dc=1 becomes "B3*2", and "$A1" becomes "$A3". A reference pushed above row 1 or left of
    /// column A becomes "#REF!".
    /// </summary>
    static string ShiftFormula(string formula, int dr, int dc)
    {
        StringBuilder result = new StringBuilder();
        bool quoted = false;
        StringBuilder segment = new StringBuilder();
        Action flush = () =>
        {
            string s = segment.ToString();
            segment.Clear();
            if (quoted) result.Append(s);
            else result.Append(Regex.Replace(s, @"(?<![A-Za-z0-9_])(\$?)([A-Z]{1,3})(\$?)([1-9][0-9]*)(?![A-Za-z0-9_!(])", m =>
            {
                int r, c;
                // The parsed row and column are treated as zero-based, matching Col and the r + 1
                // below.
                Sheet.Reference(m.Value, out r, out c);
                if (m.Groups[1].Value == "") c += dc;
                if (m.Groups[3].Value == "") r += dr;
                return r >= 0 && c >= 0 ? m.Groups[1].Value + Col(c) + m.Groups[3].Value + (r + 1) : "#REF!";
            }));
        };
        foreach (char ch in formula)
        {
            // The pending segment is flushed under the current quoted state before the state
            // flips. Each segment is thus rewritten entirely or copied entirely, and the quote
            // character itself is kept.
            if (ch == '"') { flush(); result.Append(ch); quoted = !quoted; }
            else segment.Append(ch);
        }
        flush();
        return result.ToString();
    }

    public static Workbook Read(string path)
    {
        using (ZipArchive zip = ZipFile.OpenRead(path))
        {
            XDocument workbook = Get(zip, "xl/workbook.xml");
            XDocument workbookRels = Get(zip, "xl/_rels/workbook.xml.rels");
            List<string> shared = new List<string>();
            // The shared string part is optional. Each si entry joins all of its t elements, so
            // rich-text runs become one plain string.
            if (zip.GetEntry("xl/sharedStrings.xml") != null)
                shared = Get(zip, "xl/sharedStrings.xml").Descendants(ns + "si").Select(x => string.Concat(x.Descendants(ns + "t").Select(t => t.Value))).ToList();

            // The position in this list matches the xf index in cellXfs, which is what each cell's
            // s attribute refers to.
            List<Cell> styles = new List<Cell>();
            if (zip.GetEntry("xl/styles.xml") != null)
            {
                XDocument styleDoc = Get(zip, "xl/styles.xml");
                var fonts = styleDoc.Descendants(ns + "fonts").Elements().ToList();
                var fills = styleDoc.Descendants(ns + "fills").Elements().ToList();
                var borders = styleDoc.Descendants(ns + "borders").Elements().ToList();
                // Maps custom numFmtId to formatCode. A duplicate id or a non-numeric id throws.
                var custom = styleDoc.Descendants(ns + "numFmt").ToDictionary(x => int.Parse(Attr(x,"numFmtId","0")), x => Attr(x,"formatCode",""));
                foreach (var xf in styleDoc.Descendants(ns + "cellXfs").Elements())
                {
                    var cell = new Cell();
                    int fontId = int.Parse(Attr(xf, "fontId", "0")), fillId = int.Parse(Attr(xf, "fillId", "0")), borderId = int.Parse(Attr(xf, "borderId", "0")), numFmt = int.Parse(Attr(xf, "numFmtId", "0"));
                    // Bold counts when a b element exists and its val is not "0". Font size is
                    // clamped to 6 through 48, so sz 72 reads as 48.
                    if (fontId < fonts.Count) { cell.Bold = fonts[fontId].Element(ns + "b") != null && Attr(fonts[fontId].Element(ns + "b"), "val", "1") != "0"; cell.Fore = ColorValue(fonts[fontId].Element(ns + "color")); float size; if (float.TryParse(Attr(fonts[fontId].Element(ns + "sz"),"val","10"),NumberStyles.Float,inv,out size)) cell.Size=Math.Max(6,Math.Min(48,size)); }
                    // The fill colour comes from the first fgColor. Fills without one, such as
                    // pattern "none", give "".
                    if (fillId < fills.Count) cell.Back = ColorValue(fills[fillId].Descendants(ns + "fgColor").FirstOrDefault());
                    // A border counts as present when any of its sides carries a style attribute.
                    if (borderId < borders.Count) cell.Border = borders[borderId].Elements().Any(x => x.Attribute("style") != null);
                    // Any horizontal value other than center or right, for example "justify",
                    // becomes Left.
                    string h = Attr(xf.Element(ns + "alignment"), "horizontal", "left"); cell.Align = h == "center" ? "Center" : h == "right" ? "Right" : "Left";
                    string fmt = custom.ContainsKey(numFmt) ? custom[numFmt] : "";
                    // Order matters. Percent is tested before Number, because "0.00%" also
                    // contains "0.00". The app's own codes map back as written: "\"$\"#,##0.00"
                    // gives Currency, "yyyy-mm-dd" gives Date and "0" gives Integer. Built-in ids
                    // are checked too: 9 and 10 are percent, 14 to 22 are date, 5 to 8 are
                    // currency, 1 is integer, and 2 and 4 are number. Unmatched formats keep
                    // Cell's default. Bracketed tags such as [Red] are skipped in the date test.
                    if (numFmt == 9 || numFmt == 10 || fmt.Contains("%")) cell.Number = "Percent"; else if ((numFmt >= 14 && numFmt <= 22) || Regex.IsMatch(Regex.Replace(fmt, @"\[[^\]]*\]", ""), "[yYdD]")) cell.Number = "Date"; else if (numFmt >= 5 && numFmt <= 8 || fmt.Contains("$") || fmt.Contains("£")) cell.Number = "Currency"; else if (numFmt == 1 || fmt == "0") cell.Number = "Integer"; else if (numFmt == 2 || numFmt == 4 || fmt.Contains("0.00")) cell.Number = "Number";
                    styles.Add(cell);
                }
            }

            Workbook book = new Workbook();
            var activeNode = workbook.Descendants(ns + "workbookView").FirstOrDefault();
            // An unparseable activeTab leaves the workbook's default. Whatever value is read is
            // clamped to the loaded sheets at the end.
            int active; if (int.TryParse(Attr(activeNode, "activeTab", "0"), out active)) book.Active = active;
            foreach (XElement reference in workbook.Descendants(ns + "sheet"))
            {
                string id = (string)reference.Attribute(rel + "id");
                // A sheet's r:id must match a relationship or loading fails. Relationships of
                // other types, such as chartsheets, are skipped after the lookup.
                XElement relationship = workbookRels.Descendants(pkg + "Relationship").FirstOrDefault(x => Attr(x, "Id", "") == id);
                if (relationship == null) throw new Exception("Missing worksheet relationship.");
                string target = Attr(relationship, "Target", "");
                if (Attr(relationship,"Type","") != rel.NamespaceName + "/worksheet") continue;
                // Absolute targets lose their leading '/', and relative ones are resolved under
                // xl/. ".." removes the previous segment and "." is dropped, so
                // "worksheets/../worksheets/sheet2.xml" becomes "xl/worksheets/sheet2.xml". Going
                // above the root throws.
                string partName = target.StartsWith("/") ? target.TrimStart('/') : "xl/" + target;
                var parts = new List<string>();
                foreach (string bit in partName.Split('/'))
                {
                    if (bit == "..") { if (parts.Count == 0) throw new Exception("Invalid Excel path."); parts.RemoveAt(parts.Count - 1); }
                    else if (bit != ".") parts.Add(bit);
                }
                XDocument part = Get(zip, string.Join("/", parts));
                // Freeze is set by any pane with a nonzero ySplit, and Headers by the presence of
                // an autoFilter.
                Document doc = new Document { Name = Attr(reference, "name", "Sheet"), Freeze = part.Descendants(ns + "pane").Any(x => Attr(x, "ySplit", "0") != "0"), Headers = part.Descendants(ns + "autoFilter").Any() };
                var shifted = new Dictionary<string, Tuple<string,int,int>>();
                // The first pass records each shared formula master, which has t="shared" and
                // formula text, by its si id, along with its anchor row and column. A later master
                // with the same si replaces an earlier one.
                foreach (var c in part.Descendants(ns+"c")) { var f = c.Element(ns+"f"); if (f != null && Attr(f,"t","") == "shared" && f.Value != "") { int fr,fc; Sheet.Reference(Attr(c,"r","A1"),out fr,out fc); shifted[Attr(f,"si","0")] = Tuple.Create(f.Value,fr,fc); } }
                int maxRow = 0, maxCol = 0;
                foreach (var cNode in part.Descendants(ns + "sheetData").Descendants(ns + "c"))
                {
                    int r, c; Sheet.Reference(Attr(cNode, "r", "A1"), out r, out c);
                    // Rows 0 to 9999 and columns 0 to 99 are accepted. The first cell beyond
                    // either limit aborts the whole read.
                    if (r >= 10000 || c >= 100) throw new Exception("This workbook exceeds Simple Sheet's limit of 10,000 rows or 100 columns per sheet.");
                    maxRow = Math.Max(maxRow, r); maxCol = Math.Max(maxCol, c);
                    // The style template is cloned so each cell can be changed independently. An
                    // unparseable s counts as 0, and an index beyond the table gives a default
                    // Cell.
                    int styleId; int.TryParse(Attr(cNode,"s","0"),out styleId); Cell cell = styleId < styles.Count ? styles[styleId].Clone() : new Cell(); cell.Row=r; cell.Col=c;
                    string type = Attr(cNode, "t", ""); XElement f = cNode.Element(ns + "f"); string v = cNode.Element(ns + "v") == null ? "" : cNode.Element(ns + "v").Value;
                    // A shared child is expanded from its master by the offset between them. A
                    // master at B2 with "A1+1" gives a cell at B5 the offsets dr=3 and dc=0, so
                    // the cell reads "=A4+1". Cached values of formula cells are ignored. Shared
                    // and inline strings pass through Literal, booleans become TRUE or FALSE, and
                    // other cells keep v as stored.
                    if (f != null) { if (Attr(f,"t","") == "shared" && f.Value == "") { Tuple<string,int,int> source; if (!shifted.TryGetValue(Attr(f,"si","0"), out source)) throw new Exception("Missing shared formula definition."); cell.Raw = "=" + ShiftFormula(source.Item1, r - source.Item2, c - source.Item3); } else cell.Raw = "=" + f.Value; }
                    else if (type == "s") cell.Raw = Literal(shared[int.Parse(v)]);
                    else if (type == "inlineStr") cell.Raw = Literal(string.Concat(cNode.Descendants(ns + "t").Select(t => t.Value)));
                    else if (type == "b") cell.Raw = v == "1" ? "TRUE" : "FALSE";
                    else cell.Raw = v;
                    doc.Cells.Add(cell);
                }
                if (!doc.Headers)
                {
                    var first = doc.Cells.Where(c => c.Row == 0 && c.Raw != "").ToList();
                    double d;
                    // Without a filter, row 0 counts as a header when at least half of its
                    // non-empty cells, rounded up, are non-numeric, non-formula text and row 1 has
                    // some content. Three filled header cells, for example, need max(1, 4/2) = 2
                    // text cells.
                    doc.Headers = first.Count > 0 && first.Count(c => !c.Raw.StartsWith("=") && !double.TryParse(c.Raw, NumberStyles.Float, inv, out d)) >= Math.Max(1, (first.Count + 1) / 2) && doc.Cells.Any(c => c.Row == 1 && c.Raw != "");
                }
                // Sheets get at least 100 rows and 26 columns even when the data is smaller.
                doc.Rows = Math.Max(100, maxRow + 1); doc.Cols = Math.Max(26, maxCol + 1);
                for(int c=0;c<doc.Cols;c++) doc.Widths.Add(115);
                foreach (XElement col in part.Descendants(ns + "col"))
                {
                    int first=int.Parse(Attr(col,"min","1")),last=int.Parse(Attr(col,"max","1")); double width;
                    // Character widths convert back to pixels as width*7+5, truncated and clamped
                    // to 35 through 600, so a width of 10 becomes 75 px. The one-based min..max
                    // span is clipped to the sheet's columns.
                    if(double.TryParse(Attr(col,"width","16"),NumberStyles.Float,inv,out width)) for(int c=Math.Max(0,first-1);c<Math.Min(doc.Cols,last);c++) doc.Widths[c]=(int)Math.Max(35,Math.Min(600,width*7+5));
                }
                book.Sheets.Add(doc);
                // The check runs after adding, so the 31st worksheet makes the read fail.
                if (book.Sheets.Count > 30) throw new Exception("Maximum 30 sheets per workbook.");
            }
            if (book.Sheets.Count == 0) throw new Exception("No worksheets found.");
            // activeTab is clamped into the range of sheets actually loaded, since skipped
            // relationships can leave fewer sheets than the workbook lists.
            book.Active = Math.Max(0, Math.Min(book.Active, book.Sheets.Count - 1));
            return book;
        }
    }
}
