namespace Evrerel.ImportExport
{
    /// <summary>
    /// One cell read from a sheet: its sheet column and row (from 1), the title of its column and its value.
    /// </summary>
    public class Cell
    {
        public Cell(int column, int row, string columnName, object value)
        {
            Column = column;
            Row = row;
            ColumnName = columnName;
            Value = value;
        }

        public int Column { get; set; }

        public int Row { get; set; }

        public string ColumnName { get; set; }

        public object Value { get; set; }
    }
}
