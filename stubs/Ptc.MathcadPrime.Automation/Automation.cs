// A plain stand-in for the COM automation API of the desktop math program that the driver drives,
// which these machines lack. It holds only the types and members that the driver calls.
// A sheet is UTF-8 text, read in place of the program's own file format, one region a line, blank
// lines skipped:
//   input <alias> = <value> [| <unit>]        "text" is a string, [1,2;3,4] a matrix (rows ';',
//                                             cells ','), anything else a real number (invariant)
//   output <alias> = <expression> [| <unit>]  arithmetic over real inputs and other outputs
// Any other line makes OpenEx throw a FormatException. SaveAs writes a one-page PDF that lists each
// region as "alias = value unit", in place of the program's renderer.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Ptc.MathcadPrime.Automation
{
    public enum SaveOption { Discard }

    public enum ValueResultTypes { RealResult, IntegerResult, StringResult, MatrixResult }

    public interface ApplicationCreator
    {
        bool Visible { get; set; }
        ICollection<IMathcadPrimeWorksheet3> Worksheets { get; }
        WorksheetOptions CreateWorksheetReadonlyOptions();
        IMathcadPrimeWorksheet3 OpenEx(string path, WorksheetOptions options);
    }

    public interface IMathcadPrimeWorksheet3
    {
        string FullName { get; }
        Aliases Inputs { get; }
        Aliases Outputs { get; }
        IMathcadPrimeGetValueResult InputGetValue(string alias);
        IMathcadPrimeGetValueResult OutputGetValue(string alias);
        void SetRealValue(string alias, double value, string unit);
        void SetStringValue(string alias, string value);
        Matrix CreateMatrix(int rows, int columns);
        void SetMatrixValue(string alias, Matrix matrix, string unit);
        void Synchronize();
        void SaveAs(string path);
        void Close(SaveOption option);
    }

    public interface IMathcadPrimeGetValueResult
    {
        ValueResultTypes ResultType { get; }
        string Units { get; }
        double RealResult { get; }
        string StringResult { get; }
        Matrix MatrixResult { get; }
    }

    public class WorksheetOptions
    {
    }

    public class ApplicationCreatorClass : ApplicationCreator
    {
        private readonly List<IMathcadPrimeWorksheet3> worksheets = new List<IMathcadPrimeWorksheet3>();

        /// <summary>
        /// Visible is only stored in this stub, whereas in the real application setting it shows or
        /// hides the program's window.
        /// </summary>
        public bool Visible { get; set; }

        public ICollection<IMathcadPrimeWorksheet3> Worksheets { get { return worksheets; } }

        public WorksheetOptions CreateWorksheetReadonlyOptions()
        {
            return new WorksheetOptions();
        }

        public IMathcadPrimeWorksheet3 OpenEx(string path, WorksheetOptions options)
        {
            var worksheet = new Worksheet(this, Path.GetFullPath(path));
            foreach (var line in File.ReadAllLines(path, Encoding.UTF8).Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                var m = Regex.Match(line, @"^(input|output)\s+([^\s=|]+)\s*=\s*([^|]*?)\s*(?:\|\s*(.*))?$");
                if (!m.Success)
                    throw new FormatException("not a sheet region: " + line);
                var region = new Region { Alias = m.Groups[2].Value, IsInput = m.Groups[1].Value == "input" };
                if (region.IsInput)
                    region.Value = Region.Parse(m.Groups[3].Value);
                else
                    region.Expression = m.Groups[3].Value;
                region.Value.Units = m.Groups[4].Value.Trim();
                worksheet.Regions.Add(region);
            }
            worksheet.Synchronize();
            // The program takes one call at a time, so callers on several threads share the list safely.
            lock (worksheets)
                worksheets.Add(worksheet);
            return worksheet;
        }
    }

    public class Aliases
    {
        private readonly IList<string> aliases;

        public Aliases(IEnumerable<string> aliases)
        {
            this.aliases = aliases.ToList();
        }

        public int Count { get { return aliases.Count; } }

        public string GetAliasByIndex(int index)
        {
            return aliases[index];
        }
    }

    public class Matrix
    {
        private readonly double[,] cells;

        public Matrix(int rows, int columns)
        {
            cells = new double[rows, columns];
        }

        public int Rows { get { return cells.GetLength(0); } }

        public int Columns { get { return cells.GetLength(1); } }

        public void SetMatrixElement(int row, int column, double value)
        {
            cells[row, column] = value;
        }

        public void GetMatrixElement(int row, int column, ref double value)
        {
            value = cells[row, column];
        }
    }

    public class ValueResult : IMathcadPrimeGetValueResult
    {
        public ValueResultTypes ResultType { get; set; }
        public string Units { get; set; }
        public double RealResult { get; set; }
        public string StringResult { get; set; }
        public Matrix MatrixResult { get; set; }

        public override string ToString()
        {
            if (ResultType == ValueResultTypes.StringResult)
                return StringResult;
            if (ResultType != ValueResultTypes.MatrixResult)
                return RealResult.ToString(CultureInfo.InvariantCulture);
            var rows = new List<string>();
            for (int i = 0; i < MatrixResult.Rows; i++)
            {
                var cells = new List<string>();
                for (int j = 0; j < MatrixResult.Columns; j++)
                {
                    double d = 0;
                    MatrixResult.GetMatrixElement(i, j, ref d);
                    cells.Add(d.ToString(CultureInfo.InvariantCulture));
                }
                rows.Add(string.Join(",", cells));
            }
            return "[" + string.Join(";", rows) + "]";
        }
    }

    class Region
    {
        public string Alias { get; set; }
        public bool IsInput { get; set; }
        public string Expression { get; set; }
        public ValueResult Value { get; set; } = new ValueResult();

        public static ValueResult Parse(string text)
        {
            if (text.Length > 1 && text.StartsWith("\"") && text.EndsWith("\""))
                return new ValueResult { ResultType = ValueResultTypes.StringResult, StringResult = text.Substring(1, text.Length - 2) };
            if (!text.StartsWith("[") || !text.EndsWith("]"))
                return new ValueResult { RealResult = double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture) };
            var rows = text.Substring(1, text.Length - 2).Split(';')
                .Select(r => r.Split(',').Select(c => double.Parse(c, NumberStyles.Float, CultureInfo.InvariantCulture)).ToList()).ToList();
            var matrix = new Matrix(rows.Count, rows.Max(r => r.Count));
            for (int i = 0; i < rows.Count; i++)
                for (int j = 0; j < rows[i].Count; j++)
                    matrix.SetMatrixElement(i, j, rows[i][j]);
            return new ValueResult { ResultType = ValueResultTypes.MatrixResult, MatrixResult = matrix };
        }
    }

    class Worksheet : IMathcadPrimeWorksheet3
    {
        private readonly ApplicationCreatorClass application;

        public Worksheet(ApplicationCreatorClass application, string fullName)
        {
            this.application = application;
            FullName = fullName;
        }

        public List<Region> Regions { get; } = new List<Region>();

        public string FullName { get; }

        public Aliases Inputs { get { return new Aliases(Regions.Where(r => r.IsInput).Select(r => r.Alias)); } }

        public Aliases Outputs { get { return new Aliases(Regions.Where(r => !r.IsInput).Select(r => r.Alias)); } }

        public IMathcadPrimeGetValueResult InputGetValue(string alias)
        {
            return Input(alias);
        }

        public IMathcadPrimeGetValueResult OutputGetValue(string alias)
        {
            return Regions.First(r => !r.IsInput && r.Alias == alias).Value;
        }

        /// <summary>
        /// Only the number and the unit label are stored here, as SetStringValue and SetMatrixValue
        /// also do. The unit is neither checked nor converted, and ResultType stays as it was
        /// parsed, so an input read as a string or matrix keeps reporting that type. The program
        /// instead sets the region to the number in the given unit.
        /// </summary>
        public void SetRealValue(string alias, double value, string unit)
        {
            Input(alias).RealResult = value;
            SetUnit(alias, unit);
        }

        public void SetStringValue(string alias, string value)
        {
            Input(alias).StringResult = value;
        }

        public Matrix CreateMatrix(int rows, int columns)
        {
            return new Matrix(rows, columns);
        }

        public void SetMatrixValue(string alias, Matrix matrix, string unit)
        {
            Input(alias).MatrixResult = matrix;
            SetUnit(alias, unit);
        }

        /// <summary>
        /// The program recalculates with units, but here units take no part. Only real inputs feed
        /// the expressions, so L set to 8 with unit cm still gives A = 16 and B = 24, and string or
        /// matrix inputs never reach an output.
        /// </summary>
        public void Synchronize()
        {
            // Real inputs become plain columns and outputs expression columns, so one row of the
            // table evaluates every output, outputs that name other outputs included.
            var table = new DataTable();
            foreach (var r in Regions.Where(r => r.IsInput && r.Value.ResultType == ValueResultTypes.RealResult))
                table.Columns.Add(r.Alias, typeof(double)).DefaultValue = r.Value.RealResult;
            var outputs = Regions.Where(r => !r.IsInput).ToList();
            foreach (var r in outputs)
                table.Columns.Add(r.Alias, typeof(double));
            foreach (var r in outputs)
                table.Columns[r.Alias].Expression = r.Expression;
            var row = table.Rows.Add();
            foreach (var r in outputs)
                r.Value.RealResult = Convert.ToDouble(row[r.Alias], CultureInfo.InvariantCulture);
        }

        public void SaveAs(string path)
        {
            var content = new StringBuilder("BT /F1 11 Tf 50 800 Td 14 TL");
            foreach (var r in Regions)
            {
                var text = (r.Alias + " = " + r.Value + " " + r.Value.Units).TrimEnd();
                content.Append(" (" + text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") '");
            }
            content.Append(" ET");
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream",
            };
            // Latin-1 writes one byte a character, so string lengths are the byte offsets.
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            var xref = pdf.Length;
            pdf.Append("xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n");
            foreach (var offset in offsets)
                pdf.Append(offset.ToString("D10") + " 00000 n \n");
            pdf.Append("trailer\n<< /Size " + (objects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            File.WriteAllBytes(path, Encoding.Latin1.GetBytes(pdf.ToString()));
        }

        public void Close(SaveOption option)
        {
            lock (application.Worksheets)
                application.Worksheets.Remove(this);
        }

        private ValueResult Input(string alias)
        {
            return Regions.First(r => r.IsInput && r.Alias == alias).Value;
        }

        private void SetUnit(string alias, string unit)
        {
            if (unit != null)
                Input(alias).Units = unit;
        }
    }
}
