/*
 * Converts the first worksheet of an Excel file into a semicolon-separated CSV next to it.
 * ConvertToCSV first calls GetUsedWorksheetRange to find the rows and columns that hold values,
 * then writes the first used row as the heading and each later row through GetWorksheetCellValues.
 * That method reads only the used columns, turns date-formatted numbers into date text through
 * IsDateFormat and GetDateTimeString, and quotes values that contain special characters. Rows
 * whose values are all blank are skipped.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Infragistics.Documents.Excel;
using Infragistics.Documents.Excel.CalcEngine;
using zenvaRio;

namespace zenvaRio.Excel
{
    static class ExcelImport
    {
        /// <summary>
        /// Returns the path of the written CSV, or null when the sheet holds no values. A missing
        /// file throws FileNotFoundException. An existing CSV of the same name is overwritten,
        /// because the writer is opened with append set to false.
        /// </summary>
        internal static string ConvertToCSV(string pathExcelFile, bool deleteSourceFile)
        {
            if (!File.Exists(pathExcelFile))
                throw new System.IO.FileNotFoundException(string.Format("ExcelImport: Excel-File '{0}' not found!", pathExcelFile));

            var workBook = Infragistics.Documents.Excel.Workbook.Load(pathExcelFile);
            // Only the first worksheet is converted; any other sheets are ignored.
            var workSheet = workBook.Worksheets[0];

            Logging.LogDebug(string.Format("ExcelImport: Using first Worksheet '{0}'", workSheet.Name));
            UsedWorksheetRange worksheetRange = GetUsedWorksheetRange(workSheet);
            // Any cell value marks both a row and a column, so the two counts are zero together,
            // only when no cell has a value.
            if (worksheetRange.ColumnCount == 0 && worksheetRange.RowWithDataCount == 0)
            {
                Logging.LogWarn("ExcelImport: Found no used columns and no used rows. Worksheet seems to be empty, aborting...");
                return null;
            }

            // For example "Report.xlsx" becomes "Report.csv" in the same folder.
            string pathCsvFile = Path.ChangeExtension(pathExcelFile, ".csv");
            using (StreamWriter csvFile = new StreamWriter(pathCsvFile, false, System.Text.Encoding.Default))
            {
                // write header row, assuming the first used row as column names
                csvFile.WriteLine(string.Join(";", GetWorksheetCellValues(workSheet, worksheetRange.FirstRowIdx, worksheetRange.ColumnIdx)));

                // Starts at 1 because the heading line is already written.
                int addedRowCount = 1;
                // RowCount is one past the last row index, so the loop reaches the last row. Rows
                // above FirstRowIdx are never written.
                for (int rowIdx = worksheetRange.FirstRowIdx + 1; rowIdx < worksheetRange.RowCount; rowIdx++)
                {
                    string[] values = GetWorksheetCellValues(workSheet, rowIdx, worksheetRange.ColumnIdx);
                    // A row whose joined values trim to nothing is skipped, for example one whose
                    // cells are all empty or hold only spaces.
                    if (values != null && !string.IsNullOrEmpty(string.Join("", values).Trim()))
                    {
                        csvFile.WriteLine(string.Join(";", values));
                        addedRowCount++;
                    }
                }
                csvFile.Close();
                Logging.LogDebug(string.Format("ExcelImport: Written '{0}' lines to file '{1}'", addedRowCount, Path.GetFileName(pathCsvFile)));
            }

            if (deleteSourceFile)
            {
                // A failed delete is only logged, and the CSV path is still returned.
                try
                {
                    File.Delete(pathExcelFile);
                    Logging.LogDebug(string.Format("ExcelImport: Sourcefile '{0}' deleted successfully!", Path.GetFileName(pathExcelFile)));
                }
                catch (Exception exc)
                {
                    Logging.LogError("ExcelImport: Error on source file delete! Error: " + exc.Message);
                }
            }

            return pathCsvFile;
        }

        /// <summary>
        /// Returns one string for each entry of columnIdx, in that order, so every row has as many
        /// fields as the heading. Null cells become empty strings.
        /// </summary>
        internal static string[] GetWorksheetCellValues(Infragistics.Documents.Excel.Worksheet workSheet, int rowIdx, List<int> columnIdx)
        {
            string[] values = new string[columnIdx.Count];
            var excelRow = workSheet.Rows[rowIdx];
            for (int i = 0; i < columnIdx.Count; i++)
            {
                if (excelRow.Cells[columnIdx[i]].Value != null)
                {
                    // Only a double in a cell whose format string passes IsDateFormat becomes date
                    // text; every other value uses ToString.
                    if (excelRow.Cells[columnIdx[i]].HasCellFormat)
                    {
                        // numeric cells formatted as date or time are read as date values
                        if (excelRow.Cells[columnIdx[i]].Value is double && IsDateFormat(excelRow.Cells[columnIdx[i]].CellFormat.FormatString))
                        {
                            values[i] = GetDateTimeString(workSheet.Workbook, (double)excelRow.Cells[columnIdx[i]].Value);
                        }
                        else
                        {
                            values[i] = excelRow.Cells[columnIdx[i]].Value.ToString();
                        }
                    }
                    else
                    {
                        values[i] = excelRow.Cells[columnIdx[i]].Value.ToString();
                    }
                }
                else
                {
                    values[i] = "";
                }

                // values holding the separator, a quote or a line break are quoted
                if (values[i].IndexOfAny(new char[] { ';', '"', '\r', '\n' }) >= 0)
                {
                    // For example a;b is written as "a;b", and say "hi" as "say ""hi""", both in
                    // surrounding quotes.
                    values[i] = "\"" + values[i].Replace("\"", "\"\"") + "\"";
                }
            }
            return values;
        }

        // a number format shows a date or time, if it holds d, m, y, h or s outside of quoted text, [...] and escaped characters
        internal static bool IsDateFormat(string formatString)
        {
            // Examples: "dd.mm.yyyy" matches, and so does "[h]:mm" because its minutes stay after
            // the brackets are removed. "0.00 \"m\"" is reduced to "0.00 " and does not match, and
            // "General" holds none of the letters. A null format counts as empty and gives false.
            return System.Text.RegularExpressions.Regex.IsMatch(System.Text.RegularExpressions.Regex.Replace(formatString ?? "", "\"[^\"]*\"|\\[[^\\]]*\\]|\\\\.", ""), "[dmyhsDMYHS]");
        }

        /// <summary>
        /// Converts an Excel serial date number with the workbook passed to ExcelDateToDateTime and
        /// formats the result with "G", the current culture's short date and long time. Returns an
        /// empty string when the conversion throws, after logging the error, or when it yields no
        /// value.
        /// </summary>
        internal static string GetDateTimeString(Infragistics.Documents.Excel.Workbook workBook, double excelDateTime)
        {
            DateTime? result = null;
            string resultString = "";

            try
            {
                result = ExcelCalcValue.ExcelDateToDateTime(workBook, excelDateTime);
            }
            catch (Exception e)
            {
                Logging.LogError("ImportExcel: GetDateTimeString failed! Error: " + e.Message);
                return "";
            }

            if (result.HasValue)
                resultString = result.Value.ToString("G");
            return resultString;
        }

        /// <summary>
        /// Looks at each cell of every row the sheet enumerates, once. The indices of columns
        /// holding a non-null value are collected as keys of a SortedDictionary, so ColumnIdx comes
        /// out ascending and without duplicates. Example: values only in rows 2 and 5, in columns 3
        /// and 1, give ColumnIdx [1,3], FirstRowIdx 2, RowCount 6 and RowWithDataCount 2. An empty
        /// sheet gives FirstRowIdx -1 and all counts 0.
        /// </summary>
        internal static UsedWorksheetRange GetUsedWorksheetRange(Infragistics.Documents.Excel.Worksheet workSheet)
        {
            int rowWithDataCount = 0;
            int firstRowIdx = -1;
            int currentRowIdx = 0;

            SortedDictionary<int, object> usedColumnIdx = new SortedDictionary<int, object>();

            // log execution time of operation
            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            // The stopwatch only feeds the debug log below.
            sw.Start();
            foreach (var row in workSheet.Rows)
            {
                bool hasData = false;
                foreach (var cell in row.Cells)
                {
                    var columnIdx = cell.ColumnIndex;
                    var val = cell.Value; 
                    if (val != null)
                    {
                        hasData = true;
                        // mark column as used
                        usedColumnIdx[columnIdx] = null;
                    }
                }

                if (hasData)
                    rowWithDataCount++;

                // set FirstRowIdx
                if (hasData && firstRowIdx == -1)
                    firstRowIdx = row.Index;

                // Set from each enumerated row, so RowCount reaches through the last one even when
                // that row has no values.
                currentRowIdx = row.Index + 1;
            }

            sw.Stop();
            Logging.LogDebug(string.Format("ExcelImport.GetUsedWorksheetRange: Execution took {0} ms", sw.ElapsedMilliseconds));
            Logging.LogDebug(string.Format("ExcelImport.GetUsedWorksheetRange: Found {0} used column(s)", usedColumnIdx.Count));
            Logging.LogDebug(string.Format("ExcelImport.GetUsedWorksheetRange: First Row index is {0}", firstRowIdx));
            Logging.LogDebug(string.Format("ExcelImport.GetUsedWorksheetRange: Total Row count is {0}", currentRowIdx));
            Logging.LogDebug(string.Format("ExcelImport.GetUsedWorksheetRange: Rows with data count is {0}", rowWithDataCount));

            return new UsedWorksheetRange()
            {
                ColumnCount = usedColumnIdx.Count,
                ColumnIdx = new List<int>(usedColumnIdx.Keys),
                FirstRowIdx = firstRowIdx,
                RowCount = currentRowIdx,
                RowWithDataCount = rowWithDataCount
            };
        }

        /// <summary>
        /// Result of GetUsedWorksheetRange. RowCount is one past the last row index,
        /// RowWithDataCount counts only rows with a value, and ColumnCount equals ColumnIdx.Count.
        /// </summary>
        internal struct UsedWorksheetRange
        {
            public int ColumnCount { get; set; }
            public List<int> ColumnIdx { get; set; }
            public int RowWithDataCount { get; set; }
            public int RowCount { get; set; }
            public int FirstRowIdx { get; set; }
        }
    }
}
