/*
 * The workbook model that the window edits, ExcelFile reads and writes, and JavaScriptSerializer
 * turns into undo snapshots, .sheet files and recovery copies; hence public read-write properties
 * and parameterless constructors throughout.
 */
using System;
using System.Collections.Generic;

public class Workbook
{
    /// <summary>
    /// Starts empty: the window and the readers add the sheets themselves.
    /// </summary>
    public List<Document> Sheets { get; set; } = new List<Document>();
    public int Active { get; set; }
}

public class Document
{
    public string Name { get; set; } = "Sheet 1";
    public List<Cell> Cells { get; set; } = new List<Cell>();
    public int Rows { get; set; } = 100;
    public int Cols { get; set; } = 26;
    public List<int> Widths { get; set; } = new List<int>();
    public bool Freeze { get; set; }
    public bool Headers { get; set; } = true;
    /// <summary>
    /// The text each column must contain, keyed by the column index as text.
    /// </summary>
    public Dictionary<string, string> Filters { get; set; } = new Dictionary<string, string>();
}

/// <summary>
/// One stored cell. The defaults are what "Reset style" sets and what CaptureSheet treats as
/// unformatted.
/// </summary>
public class Cell
{
    public int Row { get; set; }
    public int Col { get; set; }
    public string Raw { get; set; } = "";
    public bool Bold { get; set; }
    public float Size { get; set; } = 10;
    public string Fore { get; set; } = "";
    public string Back { get; set; } = "";
    public string Align { get; set; } = "Left";
    public bool Border { get; set; }
    public string Number { get; set; } = "General";
    public Cell Clone() { return (Cell)MemberwiseClone(); }
}

/// <summary>
/// The recovery copy: the workbook, the file it belongs to and when it was written.
/// </summary>
public class Recovery
{
    public string Path { get; set; }
    public Workbook Book { get; set; }
    public DateTime Time { get; set; }
}
