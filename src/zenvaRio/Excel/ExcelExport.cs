/*
 * Converts a semicolon-separated text file into an Excel workbook saved next to it under the same
 * base name. CreateExcelFile chooses the workbook format and target extension, then reads the
 * source line by line. The first line goes through AddHeader as a bold heading row. Every later
 * line goes through AddRow at the sheet row equal to its line index, and AddRow also widens
 * columns to fit. After a successful save the source file can be deleted.
 */
using System;
using System.Reflection;
using System.IO;
using System.Text;
using zenvaRio;
using Infragistics.Documents.Excel;

namespace zenvaRio.Excel
{
    static class ExcelExport
    {
        /// <summary>
        /// A missing source file is only logged, and the method returns without throwing. Any
        /// format other than xls, csv included, produces an xlsx workbook.
        /// </summary>
        internal static void CreateExcelFile(Settings.FileExportFormat format, string sourceFile, string deviceID, bool  deleteSourceFile)
        {
            // check if file exists
            if (!File.Exists(sourceFile))
            {
                Logging.LogError(string.Format("ExcelExport: Couldn't find source file '{0}', aborting...", sourceFile));
                return;
            }

            Workbook xlWorkBook;
            int rowCount = 0;
            string fileTarget = "";
            if (format == Settings.FileExportFormat.xls)
            {
                // create workbook in Excel 2003 format
                xlWorkBook = new Workbook(WorkbookFormat.Excel97To2003);
                // For example "C:\out\Data.csv" becomes "C:\out\Data.xls".
                fileTarget = Path.Combine(Path.GetDirectoryName(sourceFile), Path.GetFileNameWithoutExtension(sourceFile) + ".xls");
            }
            else
            {
                // create workbook in Excel 2007 format
                xlWorkBook = new Workbook(WorkbookFormat.Excel2007);
                fileTarget = Path.Combine(Path.GetDirectoryName(sourceFile), Path.GetFileNameWithoutExtension(sourceFile) + ".xlsx");
            }

            // save meta data
            xlWorkBook.DocumentProperties.Title = string.Format("calvaNor v{0} Excel Export", Assembly.GetExecutingAssembly().GetName().Version.ToString(3));
            xlWorkBook.DocumentProperties.Company = "Northwind Data GmbH";

            // create new worksheet with given name
            Worksheet xlWorkSheet = xlWorkBook.Worksheets.Add(Path.GetFileNameWithoutExtension(sourceFile));

            // Reading, saving and deleting share one try. A read or save failure is logged, and
            // the source file is kept, because the delete runs only after Save has returned.
            try
            {
                // Reads with Encoding.Default, the same encoding ExcelImport.ConvertToCSV writes
                // with.
                using (FileStream fs = File.OpenRead(sourceFile))
                using (StreamReader sr = new StreamReader(fs, System.Text.Encoding.Default))
                {
                    while (!sr.EndOfStream)
                    {
                        // read values from cvs file
                        string csvLine = sr.ReadLine();
                        // Splits at every semicolon and keeps empty fields, so "a;;b" gives three
                        // values.
                        string[] values = csvLine.Split(";".ToCharArray());

                        // insert as Excel headings
                        if (rowCount == 0)
                        {
                            AddHeader(ref xlWorkSheet, values);
                        }
                        else
                        {
                            AddRow(ref xlWorkSheet, rowCount, values);
                        }
                        // rowCount includes the heading line, which is why the saved data row
                        // count is logged as rowCount - 1.
                        rowCount++;
                    }
                    sr.Close();
                }

                // save excel file
                xlWorkBook.Save(fileTarget);

                // keep track
                Logging.LogDebug(string.Format("ExcelExport: Saved Excel file to '{0}' ({1} row(s))", Path.GetFileName(fileTarget), rowCount - 1));

                // delete source file after converted correctly
                if (deleteSourceFile)
                {
                    File.Delete(sourceFile);
                    Logging.LogDebug(string.Format("ExcelExport: Deleted sourceFile '{0}'", Path.GetFileName(sourceFile)));
                }
            }
            catch (Exception exc)
            {
                Logging.LogError(string.Format("ExcelExport: Error on Excel Export: '{0}'", exc.Message));
            }
        }

        /// <summary>
        /// Writes each value into row 0 as bold text. It sets no column widths, so widths come only
        /// from data rows in AddRow.
        /// </summary>
        private static void AddHeader(ref Worksheet ws, string[] values)
        {
            // add headings as text
            for (int j = 0; j < values.Length; j++)
            {
                // bold header
                ws.Rows[0].Cells[j].CellFormat.Font.Bold = ExcelDefaultableBoolean.True;

                // set value
                ws.Rows[0].Cells[j].Value = values[j];
            }
        }

        /// <summary>
        /// Writes values as strings into row rowIdx and widens a column when a value would not fit.
        /// The width is read in 256ths of a character, and NaN means no width has been set yet.
        /// Example: heading "Name" and first value "Al" give NaN, and the heading (4) is longer
        /// than the value (2), so the width becomes 5. A later "Christopher" (11) needs 2816, which
        /// is more than the current width, so the column becomes 12. Columns never shrink.
        /// </summary>
        private static void AddRow(ref Worksheet ws, int rowIdx, string[] values)
        {
            for (int j = 0; j < values.Length; j++)
			{
                ws.Rows[rowIdx].Cells[j].Value = values[j];

                // find width of actual value
                int valueLength = values[j].Length;

                // find width of the column
                double colLength = ws.Columns[j].GetWidth(WorksheetColumnWidthUnit.Character256th);

                // compare widths
                if (double.IsNaN(colLength) || colLength < valueLength * 256)
                {
                    // get column header columns
                    object headerValue = ws.Rows[0].GetCellValue(j);
                    // The heading cell is empty when a data line has more fields than the heading
                    // line, and then its length counts as 0.
                    int headerLength = headerValue != null ? headerValue.ToString().Length : 0;

                    // resize to column heading if wider
                    if (valueLength < headerLength)
                    {
                        ws.Columns[j].SetWidth(headerLength + 1, WorksheetColumnWidthUnit.CharacterPaddingExcluded);
                    }
                    else
                    {
                        ws.Columns[j].SetWidth(valueLength + 1, WorksheetColumnWidthUnit.CharacterPaddingExcluded);
                    }
                }
            }
        }
    }
}
