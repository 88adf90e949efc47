// Stand-in for Infragistics' Excel library (Infragistics.Documents.Excel) over NPOI:
// the date conversion that zenvaRio's ExcelImport calls.
using System;
using NPOI.SS.UserModel;

namespace Infragistics.Documents.Excel.CalcEngine
{
    public static class ExcelCalcValue
    {
        // Excel serial date, in the workbook's date system (1900 or 1904)
        public static DateTime? ExcelDateToDateTime(Workbook workbook, double excelDate)
        {
            return DateUtil.GetJavaDate(excelDate, workbook.book.IsDate1904());
        }
    }
}
