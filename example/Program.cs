/*
 * Builds a service collection, registers the EPPlus parser and resolves it as IExcelParser, then
 * exports three orders to a workbook, reads that workbook back and produces an error workbook from
 * it. The export takes each cell value by reflection, finding the property whose name equals the
 * column's FieldName, so Order's property names must match those FieldName strings. Each read
 * opens a fresh MemoryStream over the exported bytes, so every pass starts at position zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Evrerel.ImportExport;
using Evrerel.ImportExport.Parser;
using Microsoft.Extensions.DependencyInjection;

namespace Example
{
    public class Order
    {
        public string Product { get; set; }

        public int Quantity { get; set; }

        public DateTime Shipped { get; set; }
    }

    public static class Program
    {
        public static void Main()
        {
            var services = new ServiceCollection();
            new FileConverterBuilder(services).AddEPPlusExcelParser();
            var parser = services.BuildServiceProvider().GetRequiredService<IExcelParser>();

            var orders = new List<Order>
            {
                new Order { Product = "Apples", Quantity = 12, Shipped = new DateTime(2026, 12, 1, 9, 30, 0) },
                new Order { Product = "Pears", Quantity = 7, Shipped = new DateTime(2026, 12, 2, 14, 0, 0) },
                new Order { Product = "Plums", Quantity = 30, Shipped = new DateTime(2026, 12, 3, 8, 15, 0) },
            };
            var columns = new List<ExportColumn>
            {
                new ExportColumn { FieldName = "Product", FieldType = typeof(string) },
                new ExportColumn
                {
                    FieldName = "Quantity",
                    FieldType = typeof(int),
                    Footers = new List<ExportFooter> { new ExportFooter { FunctionType = FunctionType.SUM } },
                },
                new ExportColumn { FieldName = "Shipped", FieldType = typeof(DateTime) },
            };
            // Column is created by default in FieldColumn, so this assignment is safe, and
            // GetColumnName then returns "Product name" instead of the FieldName.
            columns[0].Column.ColumnName = "Product name";
            // The "SheetName" entry names the exported sheet, as the tests check for a value such
            // as "Stock".
            var file = parser.ToFile(orders, columns, new Dictionary<string, object> { { "SheetName", "Orders" } });
            File.WriteAllBytes("export.xlsx", file);
            Console.WriteLine($"export.xlsx: {file.Length} bytes");

            using (var stream = new MemoryStream(file))
            {
                // Default arguments read the header from row 1 and data from row 2, so the three
                // orders come back as sheet rows 2, 3 and 4.
                foreach (var row in parser.Parse(stream))
                {
                    var cells = new List<string>();
                    foreach (var cell in row.Cells)
                    {
                        cells.Add($"{cell.ColumnName}={cell.Value}");
                    }
                    // Cell.Row is the sheet row number, counted from 1, not the position in the
                    // returned list.
                    Console.WriteLine($"row {row.Cells[0].Row}: {string.Join(", ", cells)}");
                }
            }

            using (var stream = new MemoryStream(file))
            {
                // The key is a sheet row number: with the header in row 1, row 3 holds the second
                // order, Pears.
                var errors = parser.ToErrorFile(stream, new Dictionary<int, string> { { 3, "Pears are out of stock" } });
                File.WriteAllBytes("errors.xlsx", errors);
                Console.WriteLine($"errors.xlsx: {errors.Length} bytes");
            }
        }
    }
}
