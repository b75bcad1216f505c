/*
 * Describes how a delimited record file is mapped during import: ImportProfile holds the parsing
 * settings and a list of FieldMapping entries, each tying one source column to a target field.
 */
using System.Collections.Generic;

namespace CallAnalysis
{
    public class FieldMapping
    {
        public string SourceColumn { get; set; }
        public string TargetField { get; set; }
        public string DataType { get; set; }
        public string DefaultValue { get; set; }
        public string TransformExpression { get; set; }
        public bool IsRequired { get; set; }
    }

    public class ImportProfile
    {
        public int FirId { get; set; }
        public string AccName { get; set; }
        public string FileName { get; set; }
        public List<FieldMapping> FieldMappings { get; set; } = new List<FieldMapping>();
        /// <summary>
        /// By default the file is read as comma-separated with a header row, year-month-day dates,
        /// 24-hour times and no skipped rows.
        /// </summary>
        public string DateFormat { get; set; } = "yyyy-MM-dd";
        public string TimeFormat { get; set; } = "HH:mm:ss";
        public bool HasHeaderRow { get; set; } = true;
        public char Delimiter { get; set; } = ',';
        public int SkipRows { get; set; } = 0;
    }
}
