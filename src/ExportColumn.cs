using System;
using System.Collections.Generic;

namespace Evrerel.ImportExport
{
    /// <summary>
    /// A column of an export: where its values come from and how they look.
    /// </summary>
    public class ExportColumn : FieldColumn
    {
        public Type FieldType { get; set; }

        public Func<object, object> FieldConvert { get; set; }

        public ExportStyle HeaderStyle { get; set; }

        public ExportStyle BodyStyle { get; set; }

        public List<ExportFooter> Footers { get; set; }

        /// <summary>
        /// The width of the column; 0 fits it to its content.
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// The value of the public property of data named FieldName.
        /// </summary>
        public object GetValue(object data)
        {
            return data.GetType().GetProperty(FieldName)?.GetValue(data);
        }
    }

    /// <summary>
    /// Colours are HTML strings such as "#FF0000"; Format is an Excel number format.
    /// </summary>
    public class ExportStyle
    {
        public string Format { get; set; }

        public string FontColor { get; set; }

        public string BackgroundColor { get; set; }
    }

    public class ExportFooter
    {
        public FunctionType FunctionType { get; set; }

        public string Text { get; set; }

        public string Format { get; set; }

        public ExportStyle Style { get; set; }
    }

    public enum FunctionType
    {
        ShowText,
        SUM,
        AVERAGE,
        COUNT
    }
}
