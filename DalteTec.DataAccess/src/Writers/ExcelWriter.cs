/*
 * Writes spreadsheet workbooks with the Open XML SDK, storing every cell as a text value.
 * WriteRecords builds one plain sheet whose columns are the union of all records' column names.
 * WriteTable builds a styled sheet from string rows: it shades alternating groups of rows keyed on
 * the first column, colors the first cell by group confidence, and can add a second "Log" sheet.
 * Both methods follow the same sequence: create the workbook part, register a worksheet under
 * Sheets, append rows to SheetData using references from GetColumnReference, then save. The
 * numeric style indices in WriteTable point into the cell formats that CreateStylesheet builds, so
 * the two must be changed together.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DalteTec.DataAccess.Abstractions;

namespace DalteTec.DataAccess.Writers;

public static class ExcelWriter
{
    public static void WriteRecords(string filePath, IEnumerable<DataRecord> records, string sheetName = "Results")
    {
        // The records are materialized once because they are enumerated twice: once to discover
        // columns and once to write rows.
        var recordList = records.ToList();
        
        // The using declaration disposes the document when the method returns, which writes the
        // package to the file.
        using var document = SpreadsheetDocument.Create(filePath, SpreadsheetDocumentType.Workbook);
        var workbookPart = document.AddWorkbookPart();
        workbookPart.Workbook = new Workbook();

        var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
        worksheetPart.Worksheet = new Worksheet(new SheetData());

        var sheets = workbookPart.Workbook.AppendChild(new Sheets());
        // The sheet entry links to the worksheet part through its relationship id, which is what
        // makes the worksheet visible as a tab.
        var sheet = new Sheet
        {
            Id = workbookPart.GetIdOfPart(worksheetPart),
            SheetId = 1,
            Name = sheetName
        };
        sheets.Append(sheet);

        var sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>()!;
        // Distinct keeps the order of first appearance across records, so a column first seen in a
        // later record comes after all columns of earlier records.
        var columns = recordList.SelectMany(r => r.Columns).Distinct().ToList();

        
        // With no records, the header row gets a single "No Data" cell. If records exist but none
        // has columns, the header stays empty and each data row has no cells.
        if (columns.Count == 0 && recordList.Count == 0)
        {
            columns = new List<string> { "No Data" };
        }

        var headerRow = new Row { RowIndex = 1 };
        for (int i = 0; i < columns.Count; i++)
        {
            // References combine column letters with the row number, for example i = 27 gives
            // "AB1".
            headerRow.Append(CreateCell(columns[i], GetColumnReference(i) + "1"));
        }
        sheetData.Append(headerRow);

        uint rowIndex = 2;
        foreach (var record in recordList)
        {
            var row = new Row { RowIndex = rowIndex };
            for (int i = 0; i < columns.Count; i++)
            {
                // A null value is written as an empty string, so every row has a cell for every
                // header column.
                var value = record[columns[i]]?.ToString() ?? string.Empty;
                row.Append(CreateCell(value, GetColumnReference(i) + rowIndex));
            }
            sheetData.Append(row);
            rowIndex++;
        }

        workbookPart.Workbook.Save();
    }

    public static void WriteTable(string filePath, IEnumerable<string> headers, IEnumerable<IEnumerable<string>> rows, 
        string sheetName = "Results", Dictionary<int, double>? groupConfidences = null, 
        double threshold = 0.7, List<(string Setting, string Value)>? logEntries = null,
        List<List<string>>? logTableSection = null, bool applyRowColors = true)
    {
        var headerList = headers.ToList();
        var rowList = rows.Select(r => r.ToList()).ToList();
        
        using var document = SpreadsheetDocument.Create(filePath, SpreadsheetDocumentType.Workbook);
        var workbookPart = document.AddWorkbookPart();
        workbookPart.Workbook = new Workbook();

        
        // The styles part must exist because the StyleIndex values 1 to 6 used below refer to its
        // cell formats.
        var stylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
        stylesPart.Stylesheet = CreateStylesheet();
        stylesPart.Stylesheet.Save();

        var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
        worksheetPart.Worksheet = new Worksheet(new SheetData());

        var sheets = workbookPart.Workbook.AppendChild(new Sheets());
        var sheet = new Sheet
        {
            Id = workbookPart.GetIdOfPart(worksheetPart),
            SheetId = 1,
            Name = sheetName
        };
        sheets.Append(sheet);

        var sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>()!;

        
        var headerRow = new Row { RowIndex = 1 };
        for (int i = 0; i < headerList.Count; i++)
        {
            // Style 1 is the bold-font format.
            headerRow.Append(CreateStyledCell(headerList[i], GetColumnReference(i) + "1", 1));
        }
        sheetData.Append(headerRow);

        
        uint currentRowIndex = 2;
        // These two values persist across rows: a row's fill depends on whether its first cell
        // differs from the last group key that was counted.
        string? lastPrimaryValue = null;
        bool alternateColor = false;
        
        foreach (var row in rowList)
        {
            var excelRow = new Row { RowIndex = currentRowIndex };
            int colIndex = 0;
            
            
            
            
            // The first cell is the group key, and an empty row has a null key.
            var primaryValue = row.Count > 0 ? row[0] : null;

            
            uint rowBackgroundStyle = 0;
            uint groupStyleIndex = 0;

            if (applyRowColors)
            {
                
                // The shading toggles only on a new key that is non-blank and does not start with
                // "=" or "*". For keys "1","1","2","","2": rows one and two get style 3, row three
                // gets style 2, the blank row gets style 0, and row five stays style 2 because "2"
                // still equals lastPrimaryValue.
                if (primaryValue != lastPrimaryValue && 
                    !string.IsNullOrEmpty(primaryValue) && 
                    !string.IsNullOrWhiteSpace(primaryValue) &&
                    !primaryValue.StartsWith("=") && 
                    !primaryValue.StartsWith("*"))
                {
                    alternateColor = !alternateColor; 
                    lastPrimaryValue = primaryValue;
                }

                rowBackgroundStyle = alternateColor ? (uint)3 : (uint)2; 
                
                
                
                // Rows keyed blank, "=" or "*" get no fill across the whole row, but they do not
                // reset lastPrimaryValue.
                bool isFormula = string.IsNullOrWhiteSpace(primaryValue) || primaryValue.StartsWith("=") || primaryValue.StartsWith("*");
                if (isFormula)
                {
                    rowBackgroundStyle = 0; 
                }
                
                
                // The first cell defaults to the row fill and is overridden only when a confidence
                // is found.
                groupStyleIndex = rowBackgroundStyle; 

                
                
                if (!isFormula && groupConfidences != null)
                {
                   
                   
                   
                   // Only integer keys can look up a confidence; other keys keep the row fill.
                   if (int.TryParse(primaryValue, out int groupId))
                   {
                       if (groupConfidences.TryGetValue(groupId, out double confidence))
                       {
                           groupStyleIndex = GetConfidenceStyleIndex(confidence, threshold);
                       }
                   }
                }
            }
            
            
            foreach (var cell in row)
            {
                
                
                // Only column 0 carries the confidence style. When applyRowColors is false, both
                // styles stay 0.
                uint currentRowStyle = (applyRowColors && colIndex == 0) ? groupStyleIndex : rowBackgroundStyle;
                
                // Cells are stored as text, so a value beginning with "=" appears as text rather
                // than as a formula. Each row writes only as many cells as it has, so rows may be
                // ragged.
                excelRow.Append(CreateStyledCell(cell ?? string.Empty, GetColumnReference(colIndex) + currentRowIndex, 
                    currentRowStyle));
                colIndex++;
            }

            sheetData.Append(excelRow);
            currentRowIndex++;
        }

        
        // logTableSection is read only inside this block, so it is ignored when there are no log
        // entries.
        if (logEntries != null && logEntries.Count > 0)
        {
            var logWorksheetPart = workbookPart.AddNewPart<WorksheetPart>();
            logWorksheetPart.Worksheet = new Worksheet(new SheetData());

            var logSheet = new Sheet
            {
                Id = workbookPart.GetIdOfPart(logWorksheetPart),
                SheetId = 2,
                Name = "Log"
            };
            sheets.Append(logSheet);

            var logSheetData = logWorksheetPart.Worksheet.GetFirstChild<SheetData>()!;

            
            var logHeaderRow = new Row { RowIndex = 1 };
            logHeaderRow.Append(CreateStyledCell("Setting", "A1", 1));
            logHeaderRow.Append(CreateStyledCell("Value", "B1", 1));
            logSheetData.Append(logHeaderRow);

            
            uint logRowIndex = 2;
            foreach (var (setting, value) in logEntries)
            {
                var logRow = new Row { RowIndex = logRowIndex };
                
                // A setting such as "--- Input ---" is shown as "Input", and both of its cells are
                // bold, which marks a section heading.
                bool isDivider = setting.StartsWith("---");
                string displaySetting = isDivider ? setting.TrimStart('-').Trim() : setting;
                uint style = isDivider ? (uint)1 : (uint)0;

                logRow.Append(CreateStyledCell(displaySetting, "A" + logRowIndex, style));
                logRow.Append(CreateStyledCell(value, "B" + logRowIndex, style));
                logSheetData.Append(logRow);
                logRowIndex++;
            }

            
            if (logTableSection != null && logTableSection.Count > 0)
            {
                // This skips one row, leaving a blank gap between the settings list and the table.
                logRowIndex++; 
                var logTableHeaderRow = new Row { RowIndex = logRowIndex };
                // The first inner list is treated as the table's header and written in bold. The
                // remaining lists are data rows in the default style.
                var logTableHeaders = logTableSection[0];
                for (int i = 0; i < logTableHeaders.Count; i++)
                {
                    logTableHeaderRow.Append(CreateStyledCell(logTableHeaders[i], GetColumnReference(i) + logRowIndex, 1));
                }
                logSheetData.Append(logTableHeaderRow);
                logRowIndex++;

                
                for (int rowIdx = 1; rowIdx < logTableSection.Count; rowIdx++)
                {
                    var logTableRow = new Row { RowIndex = logRowIndex };
                    var tableRow = logTableSection[rowIdx];
                    for (int colIdx = 0; colIdx < tableRow.Count; colIdx++)
                    {
                        logTableRow.Append(CreateStyledCell(tableRow[colIdx], GetColumnReference(colIdx) + logRowIndex, 0));
                    }
                    logSheetData.Append(logTableRow);
                    logRowIndex++;
                }
            }
        }

        workbookPart.Workbook.Save();
    }

    /// <summary>
    /// The position of each entry is its index. Fills 0 and 1 are the reserved none and gray125
    /// patterns. Cell format 0 is the default, 1 is bold, and 2 to 6 use fills 2 to 6, matching the
    /// indices chosen in WriteTable and GetConfidenceStyleIndex.
    /// </summary>
    private static Stylesheet CreateStylesheet()
    {
        return new Stylesheet(
            new Fonts(
                new Font( 
                    new FontSize { Val = 11 },
                    new FontName { Val = "Calibri" }
                ),
                new Font( 
                    new Bold(),
                    new FontSize { Val = 11 },
                    new FontName { Val = "Calibri" }
                )
            ),
            new Fills(
                new Fill(new PatternFill { PatternType = PatternValues.None }), 
                new Fill(new PatternFill { PatternType = PatternValues.Gray125 }), 
                new Fill(new PatternFill(new ForegroundColor { Rgb = "FFCCCCCC" }) { PatternType = PatternValues.Solid }), 
                new Fill(new PatternFill(new ForegroundColor { Rgb = "FFB3D9F2" }) { PatternType = PatternValues.Solid }), 
                
                new Fill(new PatternFill(new ForegroundColor { Rgb = "FF90EE90" }) { PatternType = PatternValues.Solid }),
                
                new Fill(new PatternFill(new ForegroundColor { Rgb = "FF87CEEB" }) { PatternType = PatternValues.Solid }), 
                
                new Fill(new PatternFill(new ForegroundColor { Rgb = "FFFFB6C1" }) { PatternType = PatternValues.Solid })
            ),
            new Borders(
                new Border(
                    new LeftBorder(),
                    new RightBorder(),
                    new TopBorder(),
                    new BottomBorder(),
                    new DiagonalBorder()
                )
            ),
            new CellFormats(
                new CellFormat { FontId = 0, FillId = 0, BorderId = 0 }, 
                new CellFormat { FontId = 1, FillId = 0, BorderId = 0, ApplyFont = true }, 
                new CellFormat { FontId = 0, FillId = 2, BorderId = 0, ApplyFill = true }, 
                new CellFormat { FontId = 0, FillId = 3, BorderId = 0, ApplyFill = true }, 
                new CellFormat { FontId = 0, FillId = 4, BorderId = 0, ApplyFill = true }, 
                new CellFormat { FontId = 0, FillId = 5, BorderId = 0, ApplyFill = true }, 
                new CellFormat { FontId = 0, FillId = 6, BorderId = 0, ApplyFill = true } 
            )
        );
    }

    /// <summary>
    /// Maps a confidence to style 4, 5 or 6. With threshold 0.7, the upper band starts at 0.88, so
    /// 1.0 gives 4, 0.9 gives 5, and 0.8 gives 6. Values below the threshold also give 6.
    /// </summary>
    private static uint GetConfidenceStyleIndex(double confidence, double threshold)
    {
        // The 0.9999 cutoff treats values within rounding distance of 1 as perfect.
        if (confidence >= 0.9999) return 4; // Perfect (Green)
        
        // Calculate threshold boundaries
        double remainingRange = 1.0 - threshold;
        // The band boundary sits 60% of the way from the threshold up to 1.
        double midUpperBound = threshold + (remainingRange * 0.6);
        
        if (confidence >= midUpperBound) return 5; // High (Light Blue)
        
        return 6; // Low (Light Red)
    }

    /// <summary>
    /// Creates a cell with no StyleIndex, so it uses cell format 0.
    /// </summary>
    private static Cell CreateCell(string value, string cellReference)
    {
        return new Cell
        {
            CellReference = cellReference,
            CellValue = new CellValue(value),
            DataType = CellValues.String
        };
    }

    /// <summary>
    /// styleIndex is a position in the stylesheet's CellFormats list.
    /// </summary>
    private static Cell CreateStyledCell(string value, string cellReference, uint styleIndex)
    {
        return new Cell
        {
            CellReference = cellReference,
            CellValue = new CellValue(value),
            DataType = CellValues.String,
            StyleIndex = styleIndex
        };
    }

    /// <summary>
    /// Converts a zero-based index to bijective base-26 letters. For 26, the remainder 0 gives 'A',
    /// and the dividend becomes 26/26 - 1 = 0, giving "AA". For 701, the result is "ZZ".
    /// </summary>
    private static string GetColumnReference(int columnIndex)
    {
        string columnReference = string.Empty;
        int dividend = columnIndex;
        
        // The do-while guarantees at least one letter, so index 0 yields "A".
        do
        {
            int remainder = dividend % 26;
            char columnChar = (char)('A' + remainder);
            columnReference = columnChar + columnReference;
            // Subtracting 1 accounts for the lack of a zero digit in column letters; without it,
            // 26 would become "BA".
            dividend = (dividend / 26) - 1;
        }
        while (dividend >= 0);
        
        return columnReference;
    }
}
