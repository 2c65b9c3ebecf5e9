namespace Evrerel.ImportExport
{
    /// <summary>
    /// Joins a field of the caller's type to a column of the sheet.
    /// </summary>
    public class FieldColumn
    {
        public string FieldName { get; set; }

        public Column Column { get; set; } = new Column();

        public string GetColumnName()
        {
            return string.IsNullOrWhiteSpace(Column?.ColumnName) ? FieldName : Column.ColumnName;
        }
    }
}
