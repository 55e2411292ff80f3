#!/usr/bin/env python3
# Writes TestData/external.xlsx and TestData/shared.xlsx for the self-test: hand-written XML
# parts zipped by hand, independent of ExcelFile.Write. Run from the repository root.
import zipfile

NS = 'xmlns="http://schemas.openxmlformats.org/spreadsheetml/2006/main"'
REL = "http://schemas.openxmlformats.org/officeDocument/2006/relationships"
PKG = 'xmlns="http://schemas.openxmlformats.org/package/2006/relationships"'
CT = "application/vnd.openxmlformats-officedocument.spreadsheetml."

def package(path, sheet, shared=None, styles=None):
    types = ['<Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/>',
             '<Default Extension="xml" ContentType="application/xml"/>',
             '<Override PartName="/xl/workbook.xml" ContentType="%ssheet.main+xml"/>' % CT,
             '<Override PartName="/xl/worksheets/sheet1.xml" ContentType="%sworksheet+xml"/>' % CT]
    rels = ['<Relationship Id="rId1" Type="%s/worksheet" Target="worksheets/sheet1.xml"/>' % REL]
    parts = {"xl/worksheets/sheet1.xml": '<worksheet %s><sheetData>%s</sheetData></worksheet>' % (NS, sheet)}
    if shared is not None:
        types.append('<Override PartName="/xl/sharedStrings.xml" ContentType="%ssharedStrings+xml"/>' % CT)
        rels.append('<Relationship Id="rId2" Type="%s/sharedStrings" Target="sharedStrings.xml"/>' % REL)
        parts["xl/sharedStrings.xml"] = '<sst %s>%s</sst>' % (NS, "".join("<si><t>%s</t></si>" % s for s in shared))
    if styles is not None:
        types.append('<Override PartName="/xl/styles.xml" ContentType="%sstyles+xml"/>' % CT)
        rels.append('<Relationship Id="rId3" Type="%s/styles" Target="styles.xml"/>' % REL)
        parts["xl/styles.xml"] = '<styleSheet %s>%s</styleSheet>' % (NS, styles)
    parts["[Content_Types].xml"] = '<Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types">%s</Types>' % "".join(types)
    parts["_rels/.rels"] = '<Relationships %s><Relationship Id="rId1" Type="%s/officeDocument" Target="xl/workbook.xml"/></Relationships>' % (PKG, REL)
    parts["xl/workbook.xml"] = '<workbook %s xmlns:r="%s"><sheets><sheet name="Imported" sheetId="1" r:id="rId1"/></sheets></workbook>' % (NS, REL)
    parts["xl/_rels/workbook.xml.rels"] = '<Relationships %s>%s</Relationships>' % (PKG, "".join(rels))
    with zipfile.ZipFile(path, "w", zipfile.ZIP_DEFLATED) as z:
        for name, xml in parts.items():
            z.writestr(name, '<?xml version="1.0" encoding="UTF-8" standalone="yes"?>\n' + xml)

# A text header row, B2 bold at 16 points, C2 numeric-looking shared text, C3 formula-like inline
# text, D2 an absolute-reference formula giving 40 + 2.5, and A2 in the custom format "0.00".
package("TestData/external.xlsx",
        '<row r="1"><c r="A1" t="s"><v>0</v></c><c r="B1" t="s"><v>1</v></c><c r="C1" t="s"><v>2</v></c><c r="D1" t="s"><v>3</v></c></row>'
        '<row r="2"><c r="A2" s="2"><v>40</v></c><c r="B2" s="1" t="inlineStr"><is><t>Big</t></is></c><c r="C2" t="s"><v>4</v></c><c r="D2"><f>$A$2+$A$3</f><v>42.5</v></c></row>'
        '<row r="3"><c r="A3"><v>2.5</v></c><c r="C3" t="inlineStr"><is><t>=literal</t></is></c></row>',
        shared=["Amount", "Label", "Code", "Total", "00123"],
        styles='<numFmts count="1"><numFmt numFmtId="164" formatCode="0.00"/></numFmts>'
               '<fonts count="2"><font><sz val="11"/><name val="Calibri"/></font><font><b/><sz val="16"/><name val="Calibri"/></font></fonts>'
               '<fills count="2"><fill><patternFill patternType="none"/></fill><fill><patternFill patternType="gray125"/></fill></fills>'
               '<borders count="1"><border><left/><right/><top/><bottom/><diagonal/></border></borders>'
               '<cellXfs count="3"><xf numFmtId="0" fontId="0" fillId="0" borderId="0"/><xf numFmtId="0" fontId="1" fillId="0" borderId="0" applyFont="1"/>'
               '<xf numFmtId="164" fontId="0" fillId="0" borderId="0" applyNumberFormat="1"/></cellXfs>')

# D2 is the master of shared formula 0 (relative B2, absolute $A$1) and D3 its child: 10 + 2.5
# and 40 + 2.5.
package("TestData/shared.xlsx",
        '<row r="1"><c r="A1"><v>2.5</v></c></row>'
        '<row r="2"><c r="B2"><v>10</v></c><c r="D2"><f t="shared" ref="D2:D3" si="0">B2+$A$1</f><v>12.5</v></c></row>'
        '<row r="3"><c r="B3"><v>40</v></c><c r="D3"><f t="shared" si="0"/><v>42.5</v></c></row>')
