/*
 * Holds the cells that Parse reads from one sheet row.
 */
namespace Evrerel.ImportExport
{
    public class Row
    {
        public Row(Cell[] cells)
        {
            Cells = cells;
        }

        public Cell[] Cells { get; set; }
    }
}
