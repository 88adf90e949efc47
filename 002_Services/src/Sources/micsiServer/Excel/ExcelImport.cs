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
        internal static string ConvertToCSV(string pathExcelFile, bool deleteSourceFile)
        {
            if (!File.Exists(pathExcelFile))
                throw new System.IO.FileNotFoundException(string.Format("ExcelImport: Excel-File '{0}' not found!", pathExcelFile));

            var workBook = Infragistics.Documents.Excel.Workbook.Load(pathExcelFile);
            var workSheet = workBook.Worksheets[0];

            Logging.LogDebug(string.Format("ExcelImport: Using first Worksheet '{0}'", workSheet.Name));
            UsedWorksheetRange worksheetRange = GetUsedWorksheetRange(workSheet);
            if (worksheetRange.ColumnCount == 0 && worksheetRange.RowWithDataCount == 0)
            {
                Logging.LogWarn("ExcelImport: Found no used columns and no used rows. Worksheet seems to be empty, aborting...");
                return null;
            }

            string pathCsvFile = Path.ChangeExtension(pathExcelFile, ".csv");
            using (StreamWriter csvFile = new StreamWriter(pathCsvFile, false, System.Text.Encoding.Default))
            {
                // write header row, assuming the first used row as column names
                csvFile.WriteLine(string.Join(";", GetWorksheetCellValues(workSheet, worksheetRange.FirstRowIdx, worksheetRange.ColumnCount)));

                int addedRowCount = 1;
                for (int rowIdx = worksheetRange.FirstRowIdx + 1; rowIdx < worksheetRange.RowCount; rowIdx++)
                {
                    string[] values = GetWorksheetCellValues(workSheet, rowIdx, worksheetRange.ColumnCount);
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

        internal static string[] GetWorksheetCellValues(Infragistics.Documents.Excel.Worksheet workSheet, int rowIdx, int columnCount)
        {
            string[] values = new string[columnCount];
            var excelRow = workSheet.Rows[rowIdx];
            for (int i = 0; i < columnCount; i++)
            {
                if (excelRow.Cells[i].Value != null)
                {
                    if (excelRow.Cells[i].HasCellFormat)
                    {
                        // formatted numeric cells are read as date values
                        if (excelRow.Cells[i].Value is double)
                        {
                            values[i] = GetDateTimeString(workSheet.Workbook, (double)excelRow.Cells[i].Value);
                        }
                        else
                        {
                            values[i] = excelRow.Cells[i].Value.ToString();
                        }
                    }
                    else
                    {
                        values[i] = excelRow.Cells[i].Value.ToString();
                    }
                }
                else
                {
                    values[i] = "";
                }
            }
            return values;
        }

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

        internal static UsedWorksheetRange GetUsedWorksheetRange(Infragistics.Documents.Excel.Worksheet workSheet)
        {
            int rowWithDataCount = 0;
            int firstRowIdx = -1;
            int currentRowIdx = 0;

            Dictionary<int, object> usedColumnIdx = new Dictionary<int, object>();

            // log execution time of operation
            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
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
                    firstRowIdx = currentRowIdx;

                currentRowIdx++;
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
                FirstRowIdx = firstRowIdx,
                RowCount = currentRowIdx,
                RowWithDataCount = rowWithDataCount
            };
        }

        internal struct UsedWorksheetRange
        {
            public int ColumnCount { get; set; }
            public int RowWithDataCount { get; set; }
            public int RowCount { get; set; }
            public int FirstRowIdx { get; set; }
        }
    }
}
