/*
 * Reads and writes Excel workbooks through EPPlus for the import/export code. Parse turns the
 * first worksheet of a stream into Row objects, naming each column from a header row or from the
 * caller's column list. ToErrorFile reopens such a stream and writes a red note beside each listed
 * row. The ToFile overloads build a new workbook with a header row, one row per source item,
 * optional footer rows and sheet-wide formatting, and return its bytes. The extension method
 * registers the parser on a FileConverterBuilder, and the parser keeps no state between calls.
 */
using OfficeOpenXml;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Evrerel.ImportExport;
using Evrerel.ImportExport.Parser;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class FileConverterBuilderExtensions
    {
        /// <summary>
        /// Registers ExcelFileParser as the builder's Excel parser and returns the same builder, so
        /// registration calls can be chained.
        /// </summary>
        public static FileConverterBuilder AddEPPlusExcelParser(this FileConverterBuilder builder)
        {
            builder.AddExcelParser<ExcelFileParser>();
            return builder;
        }
    }
}

namespace Evrerel.ImportExport.Parser
{
    /// <summary>
    /// Implements IExcelParser with EPPlus; every method opens or creates its own ExcelPackage and
    /// disposes it before returning.
    /// </summary>
    public class ExcelFileParser : IExcelParser
    {
        /// <summary>
        /// Row and column numbers are 1-based sheet positions, and only the first worksheet is
        /// read; splitChars is not used in this body.
        /// </summary>
        public IList<Row> Parse(Stream stream, int headerRow = 1, int firstDataRow = 2, char[] splitChars = null, IList<FieldColumn> columns = null)
        {
            // Checked before anything else, so bad row settings throw even when stream is null.
            if (firstDataRow < headerRow)
            {
                throw new Exception("【数据开始行】必须大于【标题行】");
            }
            // A header row below 1 means the sheet has no titles, so column names must come from
            // columns.
            if (headerRow < 1)
            {
                if (columns == null || columns.Count == 0)
                {
                    throw new Exception("【标题】行不存在时，必须定义导入列");
                }
            }

            // A null stream gives null rather than an empty list, so callers must handle both.
            if (stream == null)
            {
                return null;
            }

            if (headerRow < 0)
            {
                headerRow = 0;
            }
            // A first data row of zero or less falls back to the row after the header, e.g.
            // headerRow 1 gives 2, and headerRow 0 gives 1.
            if (firstDataRow <= 0)
            {
                if (headerRow < 0)
                {
                    firstDataRow = 1;
                }
                else
                {
                    firstDataRow = headerRow + 1;
                }
            }

            IList<Row> rows = new List<Row>();
            using (ExcelPackage p = new ExcelPackage(stream))
            {
                // Dimension is null on a sheet with no cells, which the null checks below turn
                // into zero rows and columns.
                var worksheet = p.Workbook.Worksheets[0];
                // The end of the used range, so columnNums and rowNums count from column and row 1
                // up to the last used cell, not just the filled ones; an empty sheet gives no rows.
                int columnNums = worksheet.Dimension?.End.Column ?? 0;
                int rowNums = worksheet.Dimension?.End.Row ?? 0;
                // With no used rows the method returns an empty list instead of null.
                if (rowNums >= 1)
                {
                    Dictionary<int, string> titles = new Dictionary<int, string>();
                    // Titles are keyed by 1-based column number, e.g. with headerRow 1 and cell B1
                    // holding "Name", titles[2] is "Name".
                    for (int i = 1; i <= columnNums; i++)
                    {
                        if (headerRow > 0)
                        {
                            titles.Add(i, worksheet.Cells[headerRow, i].Value?.ToString());
                        }
                        else
                        {
                            // Without a header row, sheet column i takes the name of columns[i -
                            // 1], so the list is expected to cover every used column.
                            titles.Add(i, columns[i - 1]?.GetColumnName());
                        }
                    }

                    // Only runs when some column has a nonzero Index; each column at zero-based
                    // Index k-1 takes its name from the title of sheet column k; a column whose
                    // Index lies past the used range keeps its name.
                    if (columns != null && columns.Any(f => f.Column.Index > 0))
                    {
                        for (int k = 1; k <= columnNums; k++)
                        {
                            var f = columns.FirstOrDefault(f => f.Column.Index == k - 1);
                            if (f != null)
                            {
                                f.Column.ColumnName = titles[k];
                            }
                        }
                    }

                    // Every row from firstDataRow to the last used row is added, including rows
                    // whose cells are all empty.
                    for (int i = firstDataRow; i <= rowNums; i++)
                    {
                        Cell[] cells = new Cell[columnNums];
                        for (int col = 1; col <= columnNums; col++)
                        {
                            // Each cell keeps its column, its sheet row, its title and the raw
                            // EPPlus value, unconverted.
                            cells[col - 1] = new Cell(col, i, titles[col], worksheet.Cells[i, col].Value);
                        }
                        rows.Add(new Row(cells));
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// errorRows maps sheet row numbers to messages, and the returned bytes hold the whole
        /// workbook with those messages added.
        /// </summary>
        public byte[] ToErrorFile(Stream stream, Dictionary<int, string> errorRows)
        {
            if (stream == null)
            {
                return null;
            }
            using (ExcelPackage p = new ExcelPackage(stream))
            {
                var worksheet = p.Workbook.Worksheets[0];
                int nCl = worksheet.Dimension?.End.Column ?? 0;
                int nRow = worksheet.Dimension?.End.Row ?? 0;

                // On an empty sheet no notes are written, but the unchanged workbook is still
                // saved and returned.
                if (nRow >= 1)
                {
                    foreach (var items in errorRows)
                    {
                        // The key is the sheet row, as Parse reports it, and every note lands in
                        // the first column past the used range.
                        var cell = worksheet.Cells[items.Key, nCl + 1];
                        cell.Value = items.Value;
                        // Only the font colour changes; the note cell keeps its other styling.
                        cell.Style.Font.Color.SetColor(Color.Red);
                    }
                }

                var output = new MemoryStream();
                p.SaveAs(output);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Reads an optional "SheetName" entry from otherParams, falls back to "Sheet1", and
        /// delegates to the overload below.
        /// </summary>
        public byte[] ToFile(IEnumerable source, IList<ExportColumn> columns, Dictionary<string, object> otherParams = null)
        {
            string sheetName = "Sheet1";
            if (otherParams != null)
            {
                if (otherParams.ContainsKey("SheetName"))
                {
                    sheetName = otherParams["SheetName"].ToString();
                }
            }

            return this.ToFile(source, columns, sheetName);
        }

        /// <summary>
        /// Returns null for null input, casts when the value already is a T, and otherwise goes
        /// through Convert.ChangeType, which throws if the value cannot be converted.
        /// </summary>
        private T ConvertToT<T>(object value) where T : class
        {
            if (value == null)
                return null;

            if (value is T)
                return (T)value;

            return (T)Convert.ChangeType(value, typeof(T));
        }

        /// <summary>
        /// Writes the header in row 1, data from row 2, and footers below the data, then saves into
        /// the MemoryStream that the package was opened on.
        /// </summary>
        public byte[] ToFile(IEnumerable source, IList<ExportColumn> columns, string sheetName = "Sheet1")
        {
            var stream = new MemoryStream();

            using (ExcelPackage package = new ExcelPackage(stream))
            {
                //创建一个工作簿
                string name = string.IsNullOrWhiteSpace(sheetName) ? "Sheet1" : sheetName;
                var worksheet = package.Workbook.Worksheets.Add(name);

                //将要导入的列，赋值至导入库
                var exportColumns = columns.Where(f => !f.Column.Ignore).ToList();
                int columnLen = exportColumns.Count();

                //LIST 头列
                int currentRow = 1;
                for (int colIndex = 1; colIndex <= columnLen; colIndex++)
                {
                    var column = exportColumns[colIndex - 1];

                    // The header text is the column name, or the field name when that is blank.
                    worksheet.Cells[currentRow, colIndex].Value = string.IsNullOrWhiteSpace(column.Column.ColumnName) ? column.FieldName : column.Column.ColumnName;
                    if (column.HeaderStyle != null)
                    {
                        var style = column.HeaderStyle;

                        if (!string.IsNullOrEmpty(style.Format))
                        {
                            worksheet.Cells[currentRow, colIndex].Style.Numberformat.Format = style.Format;
                        }
                        
                        if (!string.IsNullOrEmpty(style.FontColor))
                        {
                            worksheet.Cells[currentRow, colIndex].Style.Font.Color.SetColor(ColorTranslator.FromHtml(style.FontColor));
                        }
                        if (!string.IsNullOrEmpty(style.BackgroundColor))
                        {
                            worksheet.Cells[currentRow, colIndex].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                            worksheet.Cells[currentRow, colIndex].Style.Fill.BackgroundColor.SetColor(ColorTranslator.FromHtml(style.BackgroundColor));
                        }
                    }
                }
                // currentRow now points at the first data row and, after the loop, at the row
                // below the last item.
                currentRow++;

                foreach (var data in source)
                {
                    int colIndex = 1;

                    while (colIndex <= columnLen)
                    {
                        var column = exportColumns[colIndex - 1];
                        var type = column.FieldType;
                        object controlValue = column.GetValue(data);
                        // A null value leaves the cell empty and skips the body style for that
                        // cell.
                        if (controlValue != null)
                        {
                            // A FieldConvert takes precedence over every type-specific branch,
                            // including the image branch.
                            if (column.FieldConvert != null)
                            {
                                worksheet.Cells[currentRow, colIndex].Value = column.FieldConvert(controlValue);
                            }
                            else
                            {
                                // Images are drawn as pictures instead of cell values.
                                if (type == typeof(Image) || type == typeof(Bitmap))
                                {
                                    Image image = (Image)controlValue;
                                    if (image != null)
                                    {
                                        //添加图片
                                        var pic = worksheet.Drawings.AddPicture("pic" + currentRow.ToString() + "_" + colIndex.ToString(), image);
                                        // From positions are zero-based, so the picture's top-left
                                        // corner sits in this cell.
                                        pic.From.Column = colIndex - 1;
                                        pic.From.Row = currentRow - 1;
                                        int width = pic.Image.Width;
                                        int height = pic.Image.Height;
                                        // The picture is drawn at half its pixel size, and the row
                                        // height and column width grow to hold it.
                                        pic.SetSize(width / 2, height / 2);
                                        worksheet.Row(currentRow).Height = 250;
                                        worksheet.Column(colIndex).Width = 35;
                                    }
                                    colIndex++;
                                    // continue skips the body style, since the cell holds no value
                                    // for it to apply to.
                                    continue;
                                }
                                else if (TypeCheck.IsDateTimeOffset(type))
                                {
                                    // The value is reparsed from its string form and converted to
                                    // the server's local time; a value at midnight gets a
                                    // date-only format.
                                    var dtValue = DateTimeOffset.Parse(controlValue.ToString()).LocalDateTime;
                                    worksheet.Cells[currentRow, colIndex].Value = dtValue;
                                    worksheet.Cells[currentRow, colIndex].Style.Numberformat.Format = dtValue.TimeOfDay == TimeSpan.Zero ? "yyyy-mm-dd" : "yyyy-mm-dd HH:mm:ss";
                                }
                                else if (TypeCheck.IsDateTime(type))
                                {
                                    worksheet.Cells[currentRow, colIndex].Value = Convert.ToDateTime(controlValue);
                                    worksheet.Cells[currentRow, colIndex].Style.Numberformat.Format = "yyyy-mm-dd HH:mm:ss";
                                }
                                else
                                {
                                    worksheet.Cells[currentRow, colIndex].Value = controlValue;
                                }
                            }

                            // The body style runs after the type branches, so a style Format
                            // replaces the date formats set above.
                            if (column.BodyStyle != null)
                            {
                                var style = column.BodyStyle;

                                if (!string.IsNullOrEmpty(style.Format))
                                {
                                    worksheet.Cells[currentRow, colIndex].Style.Numberformat.Format = style.Format;
                                }

                                if (!string.IsNullOrEmpty(style.FontColor))
                                {
                                    worksheet.Cells[currentRow, colIndex].Style.Font.Color.SetColor(ColorTranslator.FromHtml(style.FontColor));
                                }
                                if (!string.IsNullOrEmpty(style.BackgroundColor))
                                {
                                    worksheet.Cells[currentRow, colIndex].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                                    worksheet.Cells[currentRow, colIndex].Style.Fill.BackgroundColor.SetColor(ColorTranslator.FromHtml(style.BackgroundColor));
                                }
                            }
                        }

                        colIndex++;
                    }

                    currentRow++;
                }

                // Each footer of a column takes one row, counting down from the row below the
                // data, so a column with two footers fills two rows.
                if (exportColumns.Any(f => f.Footers != null))
                {
                    for (int j = 0; j < columnLen; j++)
                    {
                        var colIndex = j + 1;

                        var column = exportColumns[j];
                        if (column.Footers != null)
                        {
                            int i = 0;
                            foreach (var footer in column.Footers)
                            {
                                var footerRange = worksheet.Cells[currentRow + i, j + 1];
                                switch (footer.FunctionType)
                                {
                                    case FunctionType.ShowText:
                                        footerRange.Value = footer.Text;
                                        break;
                                    // The when guard needs at least one data row, since data
                                    // starts at row 2.
                                    case FunctionType.SUM when currentRow > 2:
                                        // The range runs from row 2 to the last data row, e.g. 10
                                        // items give rows 2 to 11; with no items there is no range
                                        // and formula footers stay empty.
                                        footerRange.Formula = string.Format("SUM({0})", new ExcelAddress(2, colIndex, currentRow - 1, colIndex).Address);
                                        break;
                                    case FunctionType.AVERAGE when currentRow > 2:
                                        footerRange.Formula = string.Format("AVERAGE({0})", new ExcelAddress(2, colIndex, currentRow - 1, colIndex).Address);
                                        break;
                                    case FunctionType.COUNT when currentRow > 2:
                                        // COUNT is written as COUNTA, so it counts non-empty
                                        // cells, text included.
                                        footerRange.Formula = string.Format("COUNTA({0})", new ExcelAddress(2, colIndex, currentRow - 1, colIndex).Address);
                                        break;
                                    default:
                                        break;
                                }
                                // Number formats apply only to formula footers, leaving ShowText
                                // footers as plain text.
                                if (!string.IsNullOrEmpty(footer.Format) && footer.FunctionType != FunctionType.ShowText)
                                {
                                    footerRange.Style.Numberformat.Format = footer.Format;
                                }
                                if (footer.Style != null)
                                {
                                    var style = footer.Style;
                                    if (!string.IsNullOrEmpty(style.FontColor))
                                    {
                                        footerRange.Style.Font.Color.SetColor(ColorTranslator.FromHtml(style.FontColor));
                                    }
                                    if (!string.IsNullOrEmpty(style.BackgroundColor))
                                    {
                                        footerRange.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                                        footerRange.Style.Fill.BackgroundColor.SetColor(ColorTranslator.FromHtml(style.BackgroundColor));
                                    }
                                }
                                i++;
                            }
                        }
                    }
                }

                //自动宽度
                for (int colIndex = 1; colIndex <= columnLen; colIndex++)
                {
                    var control = exportColumns[colIndex - 1];
                    // A Width of 0 means auto-fit; any other value is set directly.
                    if (control.Width == 0)
                    {
                        // Image columns are not auto-fitted, so they keep the width of 35 set when
                        // a picture was added.
                        if (control.FieldType != typeof(Image) && control.FieldType != typeof(Bitmap))
                        {
                            // The fit covers row 1 to currentRow, which is the header, the data
                            // and the first footer row, and stays between 5 and 200.
                            worksheet.Cells[1, colIndex, currentRow, colIndex].AutoFitColumns(5, 200);
                        }
                    }
                    else
                    {
                        worksheet.Column(colIndex).Width = control.Width;
                    }
                }

                //冻结首行
                worksheet.View.FreezePanes(2, 1);

                //自动筛选
                worksheet.Cells[1, 1, 1, columnLen].AutoFilter = true;

                //标题格式，默认使用： #B7DEE8
                if (!exportColumns.Any(c => c.HeaderStyle != null))
                {
                    Color headerColor = ColorTranslator.FromHtml("#B7DEE8");
                    worksheet.Cells[1, 1, 1, columnLen].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                    worksheet.Cells[1, 1, 1, columnLen].Style.Fill.BackgroundColor.SetColor(headerColor);
                }

                package.Save();
                // Save writes into the MemoryStream passed to the package constructor, and ToArray
                // returns its full contents.
                return stream.ToArray();
            }
        }
    }
}
