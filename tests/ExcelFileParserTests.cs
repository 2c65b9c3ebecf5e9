/*
 * xUnit tests for the parser that the EPPlus registration resolves. Each test builds a workbook in
 * memory with EPPlus, runs Parse, ToErrorFile or ToFile on it, and reopens the output with EPPlus
 * to check values, styles, formulas and drawings. xUnit constructs the class again for every test,
 * so each test gets its own parser.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Evrerel.ImportExport;
using Evrerel.ImportExport.Parser;
using Microsoft.Extensions.DependencyInjection;
using OfficeOpenXml;
using Xunit;

namespace Evrerel.ImportExport.Tests
{
    public class ExcelFileParserTests
    {
        private readonly IExcelParser parser;

        public ExcelFileParserTests()
        {
            var services = new ServiceCollection();
            new FileConverterBuilder(services).AddEPPlusExcelParser();
            parser = services.BuildServiceProvider().GetRequiredService<IExcelParser>();
        }

        /// <summary>
        /// LoadFromArrays writes the rows down from the start cell. With no rows the sheet stays
        /// empty and has no Dimension. The bytes are copied out before the package is disposed, and
        /// the returned stream starts at position zero.
        /// </summary>
        private static MemoryStream Workbook(string start, params object[][] rows)
        {
            using (var package = new ExcelPackage())
            {
                package.Workbook.Worksheets.Add("Sheet1").Cells[start].LoadFromArrays(rows);
                return new MemoryStream(package.GetAsByteArray());
            }
        }

        /// <summary>
        /// The package is left undisposed so that the returned sheet stays readable.
        /// </summary>
        private static ExcelWorksheet FirstSheet(byte[] file)
        {
            return new ExcelPackage(new MemoryStream(file)).Workbook.Worksheets[0];
        }

        [Fact]
        public void RegistrationResolvesTheEPPlusParser()
        {
            Assert.IsType<ExcelFileParser>(parser);
        }

        [Fact]
        public void ParseReadsEachDataRowIntoCells()
        {
            // Starting at A2 puts the header in row 2 and the two data rows in rows 3 and 4.
            var stream = Workbook("A2", new object[] { "Name", "Qty", "Price" }, new object[] { "Apples", 12, 2 }, new object[] { "Pears", 7, 3 });
            var columns = new List<FieldColumn> { new FieldColumn { FieldName = "name" }, new FieldColumn { FieldName = "price", Column = new Column { Index = 2 } } };

            var rows = parser.Parse(stream, 2, 3, null, columns);

            Assert.Equal(2, rows.Count);
            var cell = rows[1].Cells[1];
            // Qty is not among the given columns but is still returned, so Parse yields every
            // sheet column. Row 4 holds Pears, Column is 1-based, and the stored integer reads
            // back as the double 7.0.
            Assert.Equal(("Qty", 4, 2, (object)7.0), (cell.ColumnName, cell.Row, cell.Column, cell.Value));
            Assert.Equal(new object[] { "Name", "Apples" }, new[] { rows[0].Cells[0].ColumnName, rows[0].Cells[0].Value });
            // Parse fills in each given column's name from the header by its zero-based Index. The
            // default Index 0 gives "Name" and Index 2 gives "Price".
            Assert.Equal(new[] { "Name", "Price" }, columns.Select(c => c.Column.ColumnName));
            Assert.Empty(parser.Parse(Workbook("A1")));
        }

        [Fact]
        public void ParseRejectsRowsItCannotRead()
        {
            // A header row that lies after the first data row (3 after 2) is rejected, and so is
            // header row 0 in the next line.
            Assert.Throws<Exception>(() => parser.Parse(Workbook("A1", new object[] { "Name" }), 3, 2));
            Assert.Throws<Exception>(() => parser.Parse(Workbook("A1", new object[] { "Name" }), 0, 1));
            // A null stream returns null instead of throwing.
            Assert.Null(parser.Parse(null));
        }

        [Fact]
        public void ToErrorFileWritesEachMessageInRedPastTheUsedRange()
        {
            var stream = Workbook("B1", new object[] { "Name", "Qty" }, new object[] { "Apples", 12 });

            var sheet = FirstSheet(parser.ToErrorFile(stream, new Dictionary<int, string> { { 2, "bad" } }));

            // The used range is B1:C2. Existing values are kept, and 12 reads back as 12.0.
            Assert.Equal(12.0, sheet.Cells["C2"].Value);
            // The message goes in the column just right of the used range (C, so D), on the keyed
            // sheet row 2.
            Assert.Equal("bad", sheet.Cells["D2"].Value);
            Assert.Equal("FFFF0000", sheet.Cells["D2"].Style.Font.Color.Rgb);
            // On an empty sheet nothing is written, so the output still has no Dimension.
            Assert.Null(FirstSheet(parser.ToErrorFile(Workbook("A1"), new Dictionary<int, string> { { 2, "bad" } })).Dimension);
        }

        /// <summary>
        /// The exporter reads these properties by name through reflection. An Image value is placed
        /// as a drawing, not as a cell value.
        /// </summary>
        public class Item
        {
            public string Name { get; set; }

            public int Qty { get; set; }

            public DateTime Shipped { get; set; }

            public Image Picture { get; set; }
        }

        [Fact]
        public void ToFileExportsHeadersValuesFootersPicturesAndSheetName()
        {
            var png = new MemoryStream();
            // A real 4×4 PNG is encoded and reloaded so that the Picture property holds a genuine
            // Image. Only the first item has one, which is why exactly one drawing is expected.
            new Bitmap(4, 4).Save(png, ImageFormat.Png);
            var picture = Image.FromStream(png);
            var items = new[]
            {
                new Item { Name = "Apples", Qty = 12, Shipped = new DateTime(2026, 12, 1), Picture = picture },
                new Item { Name = "Pears", Qty = 7, Shipped = new DateTime(2026, 12, 2) },
            };
            var columns = new List<ExportColumn>
            {
                new ExportColumn { FieldName = "Name", FieldType = typeof(string), HeaderStyle = new ExportStyle { BackgroundColor = "#FF0000" } },
                new ExportColumn { FieldName = "Name", FieldType = typeof(string), Column = new Column { Ignore = true } },
                new ExportColumn
                {
                    FieldName = "Qty",
                    FieldType = typeof(int),
                    Footers = new List<ExportFooter> { new ExportFooter { FunctionType = FunctionType.SUM } },
                },
                new ExportColumn { FieldName = "Shipped", FieldType = typeof(DateTime) },
                new ExportColumn { FieldName = "Picture", FieldType = typeof(Image) },
            };
            columns[0].Column.ColumnName = "Product";

            var file = parser.ToFile(items, columns, new Dictionary<string, object> { { "SheetName", "Stock" } });

            var sheet = FirstSheet(file);
            Assert.Equal("Stock", sheet.Name);
            Assert.Equal(new object[] { "Product", "Qty", "Shipped", "Picture", null }, Enumerable.Range(1, 5).Select(c => sheet.Cells[1, c].Value));
            // Row 3 is the second item, and its exported int reads back as a double.
            Assert.Equal(new object[] { "Pears", 7.0 }, new[] { sheet.Cells[3, 1].Value, sheet.Cells[3, 2].Value });
            Assert.Equal(new DateTime(2026, 12, 1), sheet.Cells[2, 3].GetValue<DateTime>());
            // A DateTime column gets a date-and-time number format although none was given.
            Assert.Equal("yyyy-mm-dd HH:mm:ss", sheet.Cells[2, 3].Style.Numberformat.Format);
            // The footer goes in the row after the last data row. Data sits in rows 2–3, so row 4
            // holds SUM(B2:B3), and Qty falls in column B once the ignored column is skipped.
            Assert.Equal("SUM(B2:B3)", sheet.Cells[4, 2].Formula);
            Assert.Equal(1, sheet.Drawings.Count);
            // The HTML colour "#FF0000" is stored as the ARGB value FFFF0000.
            Assert.Equal("FFFF0000", sheet.Cells[1, 1].Style.Fill.BackgroundColor.Rgb);
        }
    }
}
