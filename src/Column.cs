namespace Evrerel.ImportExport
{
    public class Column
    {
        /// <summary>
        /// The zero-based position of the column in the sheet.
        /// </summary>
        public int Index { get; set; }

        public string ColumnName { get; set; }

        public bool Ignore { get; set; }
    }
}
