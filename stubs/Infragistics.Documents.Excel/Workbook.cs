// Stand-in for Infragistics' Excel library (Infragistics.Documents.Excel) over NPOI:
// only the types and members that zenvaRio's ExcelExport and ExcelImport call.
using System;
using System.Collections.Generic;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Infragistics.Documents.Excel
{
    public enum WorkbookFormat { Excel97To2003, Excel2007 }

    public enum ExcelDefaultableBoolean { Default, True, False }

    public enum WorksheetColumnWidthUnit { Character256th, CharacterPaddingExcluded }

    public class Workbook
    {
        internal readonly IWorkbook book;

        public Workbook(WorkbookFormat format)
            : this(format == WorkbookFormat.Excel97To2003 ? (IWorkbook)new HSSFWorkbook() : new XSSFWorkbook())
        {
        }

        private Workbook(IWorkbook book)
        {
            this.book = book;
            DocumentProperties = new DocumentProperties();
            Worksheets = new WorksheetCollection(this);
        }

        public DocumentProperties DocumentProperties { get; private set; }

        public WorksheetCollection Worksheets { get; private set; }

        public static Workbook Load(string fileName)
        {
            using (FileStream fs = File.OpenRead(fileName))
            {
                return new Workbook(WorkbookFactory.Create(fs));
            }
        }

        public void Save(string fileName)
        {
            HSSFWorkbook hssf = book as HSSFWorkbook;
            if (hssf != null)
            {
                hssf.CreateInformationProperties();
                hssf.SummaryInformation.Title = DocumentProperties.Title;
                hssf.DocumentSummaryInformation.Company = DocumentProperties.Company;
            }
            else
            {
                NPOI.POIXMLProperties properties = ((XSSFWorkbook)book).GetProperties();
                properties.CoreProperties.Title = DocumentProperties.Title;
                properties.ExtendedProperties.GetUnderlyingProperties().Company = DocumentProperties.Company;
            }

            using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                book.Write(fs, false);
            }
        }
    }

    public class DocumentProperties
    {
        public string Title { get; set; }

        public string Company { get; set; }
    }

    public class WorksheetCollection
    {
        private readonly Workbook workbook;

        internal WorksheetCollection(Workbook workbook)
        {
            this.workbook = workbook;
        }

        public Worksheet this[int index]
        {
            get { return new Worksheet(workbook, workbook.book.GetSheetAt(index)); }
        }

        public Worksheet Add(string name)
        {
            return new Worksheet(workbook, workbook.book.CreateSheet(name));
        }
    }

    public class Worksheet
    {
        private readonly ISheet sheet;

        internal Worksheet(Workbook workbook, ISheet sheet)
        {
            this.sheet = sheet;
            Workbook = workbook;
            Rows = new WorksheetRowCollection(sheet);
            Columns = new WorksheetColumnCollection(sheet);
        }

        public Workbook Workbook { get; private set; }

        public string Name
        {
            get { return sheet.SheetName; }
        }

        public WorksheetRowCollection Rows { get; private set; }

        public WorksheetColumnCollection Columns { get; private set; }
    }

    public class WorksheetRowCollection : IEnumerable<WorksheetRow>
    {
        private readonly ISheet sheet;

        internal WorksheetRowCollection(ISheet sheet)
        {
            this.sheet = sheet;
        }

        public WorksheetRow this[int index]
        {
            get { return new WorksheetRow(sheet.GetRow(index) ?? sheet.CreateRow(index)); }
        }

        // the allocated rows in order, as Infragistics enumerates them: a row never written is left out
        public IEnumerator<WorksheetRow> GetEnumerator()
        {
            foreach (IRow row in sheet)
            {
                yield return new WorksheetRow(row);
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class WorksheetRow
    {
        private readonly IRow row;

        internal WorksheetRow(IRow row)
        {
            this.row = row;
            Cells = new WorksheetCellCollection(row);
        }

        public WorksheetCellCollection Cells { get; private set; }

        public int Index
        {
            get { return row.RowNum; }
        }

        public object GetCellValue(int columnIndex)
        {
            ICell cell = row.GetCell(columnIndex);
            return cell == null ? null : new WorksheetCell(cell).Value;
        }
    }

    public class WorksheetCellCollection : IEnumerable<WorksheetCell>
    {
        private readonly IRow row;

        internal WorksheetCellCollection(IRow row)
        {
            this.row = row;
        }

        public WorksheetCell this[int index]
        {
            get { return new WorksheetCell(row.GetCell(index) ?? row.CreateCell(index)); }
        }

        public IEnumerator<WorksheetCell> GetEnumerator()
        {
            foreach (ICell cell in row)
            {
                yield return new WorksheetCell(cell);
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class WorksheetCell
    {
        private readonly ICell cell;

        internal WorksheetCell(ICell cell)
        {
            this.cell = cell;
            CellFormat = new WorksheetCellFormat(cell);
        }

        public int ColumnIndex
        {
            get { return cell.ColumnIndex; }
        }

        // numbers read as double, text as string, an empty cell as null
        public object Value
        {
            get
            {
                CellType type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
                switch (type)
                {
                    case CellType.Numeric:
                        return cell.NumericCellValue;
                    case CellType.String:
                        return cell.StringCellValue;
                    case CellType.Boolean:
                        return cell.BooleanCellValue;
                    default:
                        return null;
                }
            }
            // Every value is stored as text through Convert.ToString, so a number written here
            // reads back as a string. Infragistics keeps a number or date as its own cell type.
            set { cell.SetCellValue(Convert.ToString(value)); }
        }

        // a number format other than General
        public bool HasCellFormat
        {
            get { return cell.CellStyle.DataFormat != 0; }
        }

        public WorksheetCellFormat CellFormat { get; private set; }
    }

    public class WorksheetCellFormat
    {
        private readonly ICell cell;

        internal WorksheetCellFormat(ICell cell)
        {
            this.cell = cell;
            Font = new WorkbookFont(cell);
        }

        public WorkbookFont Font { get; private set; }

        public string FormatString
        {
            get { return cell.CellStyle.GetDataFormatString(); }
        }
    }

    public class WorkbookFont
    {
        private readonly ICell cell;

        internal WorkbookFont(ICell cell)
        {
            this.cell = cell;
        }

        public ExcelDefaultableBoolean Bold
        {
            get { return cell.CellStyle.GetFont(cell.Sheet.Workbook).IsBold ? ExcelDefaultableBoolean.True : ExcelDefaultableBoolean.False; }
            // The new style gets a new font with only the bold flag set, so the font name and size
            // fall back to the workbook defaults. Infragistics changes only the bold setting of
            // the cell's font.
            set
            {
                IWorkbook book = cell.Sheet.Workbook;
                ICellStyle style = book.CreateCellStyle();
                style.CloneStyleFrom(cell.CellStyle);
                IFont font = book.CreateFont();
                font.IsBold = value == ExcelDefaultableBoolean.True;
                style.SetFont(font);
                cell.CellStyle = style;
            }
        }
    }

    public class WorksheetColumnCollection
    {
        private readonly ISheet sheet;

        internal WorksheetColumnCollection(ISheet sheet)
        {
            this.sheet = sheet;
        }

        public WorksheetColumn this[int index]
        {
            get { return new WorksheetColumn(sheet, index); }
        }
    }

    public class WorksheetColumn
    {
        private readonly ISheet sheet;
        private readonly int index;

        internal WorksheetColumn(ISheet sheet, int index)
        {
            this.sheet = sheet;
            this.index = index;
        }

        // NaN while the column keeps the sheet's default width
        public double GetWidth(WorksheetColumnWidthUnit units)
        {
            // The units argument is ignored and the width always comes back in 1/256 of a
            // character. Infragistics converts to the unit asked for.
            double width = sheet.GetColumnWidth(index);
            return width == sheet.DefaultColumnWidth * 256 ? double.NaN : width;
        }

        public void SetWidth(double value, WorksheetColumnWidthUnit units)
        {
            // The units argument is ignored here too: value is always taken as characters and
            // times 256, so 22.0 becomes 5632.
            sheet.SetColumnWidth(index, (int)(value * 256));
        }
    }
}
