using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Evrerel.ImportExport.Parser
{
    /// <summary>
    /// Reads an uploaded workbook into rows, marks its errors, and exports a collection to a workbook.
    /// </summary>
    public interface IExcelParser
    {
        IList<Row> Parse(Stream stream, int headerRow = 1, int firstDataRow = 2, char[] splitChars = null, IList<FieldColumn> columns = null);

        byte[] ToErrorFile(Stream stream, Dictionary<int, string> errorRows);

        byte[] ToFile(IEnumerable source, IList<ExportColumn> columns, Dictionary<string, object> otherParams = null);
    }
}
