/*
 * Wraps one shared Mathcad Prime automation application behind two flows. GetParameters(byte[]) is
 * one-shot: it writes the bytes to a temp file, opens it read-only, reads every input and output,
 * exports a PDF and deletes both files. PutFile opens a sheet from the work folder into a cache
 * keyed by the caller's file name, and Calculate later finds it by that name, writes inputs,
 * re-reads values and exports a PDF. The application, its start error, the cache (also the lock)
 * and a background eviction thread are shared by all of them, so PutFile must precede Calculate
 * for a name.
 */
using Ptc.MathcadPrime.Automation;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Jalnovik.EDS.MathCADDriver
{
    /// <summary>
    /// One input or output read from a sheet; DataType holds the ValueResultTypes name that
    /// SetValue compares against.
    /// </summary>
    public class ParameterDto
    {
        /// <summary>
        /// Position across the whole list, numbered from 1, inputs first and outputs after them.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Holds the alias from GetAliasByIndex; Calculate matches its input dictionary keys and
        /// unit handler results against it.
        /// </summary>
        public string ParameterName { get; set; }

        public string Alias { get; set; }
        public string Value { get; set; }
        public string DataType { get; set; }
        public string Units { get; set; }
        public bool IsInput { get; set; }

        public override string ToString()
        {
            return string.Format("(Name:{0} DateType:{1} Value:{2} Units:{3} isInput:{4})", ParameterName, DataType, Value, Units, IsInput);
        }
    }

    /// <summary>
    /// Result of both GetParameters and Calculate: the exported PDF bytes and the parameters read
    /// from the sheet.
    /// </summary>
    public class GetMathCADParamResponse
    {
        public byte[] PdfFileContent { get; set; }
        public IList<ParameterDto> Parameters { get; set; }
    }

    /// <summary>
    /// Hosts one shared application instance and a cache of open sheets keyed by file name. The
    /// eviction thread and callers touch the cache and its sheets only while holding a lock on it.
    /// </summary>
    public static class MathCadCalculator
    {
        /// <summary>
        /// Text of the exception from creating the application; once set, mcApp never retries and
        /// every public method returns early.
        /// </summary>
        static string startException;
        /// <summary>
        /// Cached sheets by caller file name; the dictionary is also the lock object for creation,
        /// eviction and all cached-sheet use.
        /// </summary>
        private static IDictionary<string, MathCADWorkSheetEx> workSheets = new Dictionary<string, MathCADWorkSheetEx>();
        private static ApplicationCreator _mcApp;

        private static string _tempPath;
        private static Thread thread;

        private static string _workPath;

        /// <summary>
        /// Resolved once from the MathCADTempPath setting, else a MathTemp folder under the base
        /// directory, and created if absent.
        /// </summary>
        static string tempPath
        {
            get
            {
                if (string.IsNullOrEmpty(_tempPath))
                {
                    _tempPath = ConfigurationManager.AppSettings["MathCADTempPath"];
                    if (string.IsNullOrEmpty(_tempPath))
                        _tempPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MathTemp");

                    if (!Directory.Exists(_tempPath))
                        Directory.CreateDirectory(_tempPath);
                }
                return _tempPath;
            }
        }

        /// <summary>
        /// Resolved once from the MathWorkPath setting, else a MathWorkPath folder under the base
        /// directory; PutFile resolves file names against it.
        /// </summary>
        static string workPath
        {
            get
            {
                if (string.IsNullOrEmpty(_workPath))
                {
                    _workPath = ConfigurationManager.AppSettings["MathWorkPath"];
                    if (string.IsNullOrEmpty(_workPath))
                        _workPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MathWorkPath");

                    if (!Directory.Exists(_workPath))
                        Directory.CreateDirectory(_workPath);
                }
                return _workPath;
            }
        }

        /// <summary>
        /// Returns null when start failed, so callers test startException after touching this
        /// property rather than the returned value.
        /// </summary>
        static ApplicationCreator mcApp
        {
            get
            {
                if (string.IsNullOrEmpty(startException) && _mcApp == null)
                {
                    // The lock is taken only while nothing is started yet, and the test is
                    // repeated under it so that concurrent first callers start one application.
                    lock (workSheets)
                    {
                        if (string.IsNullOrEmpty(startException) && _mcApp == null)
                        {
                            try
                            {
                                _mcApp = new ApplicationCreatorClass();
                                _mcApp.Visible = true;
                                // The eviction thread is started here, on the first successful creation,
                                // so it runs once per process, in the background so it does not keep
                                // the host process alive.
                                thread = new Thread(CheckWorksheets);
                                thread.Name = "CheckWorksheets";
                                thread.IsBackground = true;
                                thread.Start();
                            }
                            catch (Exception ex)
                            {
                                // Storing the text makes the outer test false on later calls, so a
                                // failed start is not retried.
                                startException = ex.ToString();
                            }
                        }
                    }
                }


                return _mcApp;
            }
        }

        /// <summary>
        /// Runs on the background thread for as long as the application exists, checking once a
        /// minute.
        /// </summary>
        private static void CheckWorksheets()
        {
            _ = mcApp;

            while (string.IsNullOrEmpty(startException) && mcApp != null)
            {
                // Only the open-sheet count of the application decides eviction. With 35 open
                // sheets, closeCount is 5, and the 5 cached sheets with the oldest LastUseTime are
                // closed.
                // A failure, such as the application or a sheet closed by the user, is left for
                // the next check instead of ending the process.
                try
                {
                    lock (workSheets)
                    {
                        if (mcApp.Worksheets.Count > 30)
                        {
                            var closeCount = mcApp.Worksheets.Count - 30;
                            // Eviction needs strictly more cached entries than closeCount: with 35
                            // open sheets and 5 cached, nothing closes. Sheets opened outside the
                            // cache, such as one-shot ones still open, count toward the total but
                            // are never picked.
                            if (workSheets.Count > closeCount)
                            {
                                // ToList takes a snapshot first, so removing entries inside ForEach does
                                // not change the collection being iterated. An entry is removed before
                                // its sheet is closed, so a sheet that fails to close is not retried.
                                workSheets.OrderBy(o => o.Value.LastUseTime).Take(closeCount).ToList().ForEach(w =>
                                    {
                                        workSheets.Remove(w.Key);
                                        w.Value.worksheet.Close(SaveOption.Discard);
                                    });
                            }

                        }
                    }
                }
                catch (Exception)
                {
                }

                // The sleep is outside the lock, so callers can use the cache between checks.
                Thread.Sleep(1000 * 60);
            }


        }

        /// <summary>
        /// Returns null with err on a failed start; after any other failure it returns the response
        /// with err set and its fields left unset.
        /// </summary>
        public static GetMathCADParamResponse GetParameters(byte[] fileContent, out string err)
        {
            GetMathCADParamResponse response = new GetMathCADParamResponse();
            err = null;
            try
            {
                _ = mcApp;
                if (!string.IsNullOrEmpty(startException))
                {
                    err = startException;
                    return null;
                }

                // A fresh GUID name keeps concurrent callers' temp files apart; this sheet is
                // never added to the cache, so eviction never picks it.
                var tempFileName = Path.Combine(tempPath, Guid.NewGuid().ToString() + ".mcdx");

                File.WriteAllBytes(tempFileName, fileContent);

                // The PDF goes in the same folder under the temp file's name with a .pdf
                // extension.
                var pdfFileName = Path.Combine(Path.GetDirectoryName(tempFileName) , Path.GetFileNameWithoutExtension(tempFileName) + ".pdf");
                IMathcadPrimeWorksheet3 worksheet = null;
                try
                {
                    var openOption = mcApp.CreateWorksheetReadonlyOptions();

                    worksheet = mcApp.OpenEx(tempFileName, openOption);

                    var parameters = GetParameters(worksheet);

                    worksheet.SaveAs(pdfFileName);

                    response.PdfFileContent = File.ReadAllBytes(pdfFileName);

                    response.Parameters = parameters;
                }
                finally
                {
                    // The temp files, and the sheet when it opened, are removed on failure too.
                    File.Delete(pdfFileName);
                    if (worksheet != null)
                        worksheet.Close(SaveOption.Discard);
                    File.Delete(tempFileName);
                }
            }
            catch (Exception ex)
            {
                err = ex.ToString();
            }
            return response;
        }

        /// <summary>
        /// Reads each value by alias. With 2 inputs and 3 outputs, inputs get Ids 1 and 2 and
        /// outputs 3 to 5.
        /// </summary>
        private static IList<ParameterDto> GetParameters(IMathcadPrimeWorksheet3 ws)
        {
            IList<ParameterDto> parameters = new List<ParameterDto>();
            int i = 0;
            var ps = ws.Inputs;
            for (int index = 0; index < ps.Count; index++)
            {
                ParameterDto parameter = new ParameterDto();
                parameter.Id = ++i;
                parameter.ParameterName = ps.GetAliasByIndex(index);
                parameter.IsInput = true;
                var result = ws.InputGetValue(parameter.ParameterName);
                parameter.Value = GetValue(result);
                parameter.DataType = result.ResultType.ToString();
                parameter.Units = result.Units;

                parameters.Add(parameter);
            }

            var os = ws.Outputs;
            for (int index = 0; index < os.Count; index++)
            {
                ParameterDto parameter = new ParameterDto();
                parameter.Id = ++i;
                parameter.ParameterName = os.GetAliasByIndex(index);
                parameter.IsInput = false;
                var result = ws.OutputGetValue(parameter.ParameterName);
                parameter.Value = GetValue(result);
                parameter.DataType = result.ResultType.ToString();
                parameter.Units = result.Units;

                parameters.Add(parameter);
            }

            return parameters;
        }

        /// <summary>
        /// Returns true when the name is already cached or its file was opened, false when the path
        /// leaves the work folder or the file does not exist, and true at once when start failed.
        /// </summary>
        public static bool PutFile(string fileName)
        {

            if (!string.IsNullOrEmpty(startException))
            {
                return true;
            }

            lock (workSheets)
            {
                // Only the name is checked, so a file changed on disk after caching is not
                // reopened.
                if (workSheets.ContainsKey(fileName))
                {
                    return true;
                }
                // Path.Combine returns fileName alone when it is rooted, and it may contain "..",
                // so the containment check follows the combine.
                var tempFileName = Path.Combine(workPath, fileName);
                if (!IsInWorkPath(tempFileName))
                {
                    return false;
                }
                if (File.Exists(tempFileName))
                {
                    // mcApp may create the application here; its getter locks workSheets again,
                    // which the same thread can do since the lock is reentrant.
                    var openOption = mcApp.CreateWorksheetReadonlyOptions();

                    var worksheet = mcApp.OpenEx(tempFileName, openOption);

                    MathCADWorkSheetEx ws = new MathCADWorkSheetEx();
                    ws.worksheet = worksheet;
                    ws.FileName = fileName;
                    ws.LastUseTime = DateTime.Now;
                    workSheets [fileName] = ws;

                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// When the name is already cached the new bytes are ignored and the open sheet keeps its
        /// old content.
        /// </summary>
        public static void PutFile(byte[] fileContent, string fileName)
        {
            if (!string.IsNullOrEmpty(startException))
            {
                return;
            }

            lock (workSheets)
            {
                if (!workSheets.ContainsKey(fileName))
                {
                    var tempFileName = Path.Combine(workPath, fileName);
                    // Unlike the other overload, an outside path throws here instead of returning
                    // false.
                    if (!IsInWorkPath(tempFileName))
                        throw new ArgumentException("file name:" + fileName + " is outside the work path.", "fileName");

                    if (File.Exists(tempFileName))
                        File.Delete(tempFileName);

                    File.WriteAllBytes(tempFileName, fileContent);

                    var openOption = mcApp.CreateWorksheetReadonlyOptions();

                    var worksheet = mcApp.OpenEx(tempFileName, openOption);

                    MathCADWorkSheetEx ws = new MathCADWorkSheetEx();
                    ws.worksheet = worksheet;
                    ws.FileName = fileName;
                    ws.LastUseTime = DateTime.Now;
                    workSheets[fileName] = ws;
                }
            }
        }

        /// <summary>
        /// Both paths go through GetFullPath, so ".." segments are resolved before comparing, and
        /// the comparison ignores case.
        /// </summary>
        private static bool IsInWorkPath(string filePath)
        {
            // The trailing separator stops a sibling folder from matching: with base C:\w\,
            // C:\w2\a.mcdx fails the prefix test while C:\w\a.mcdx passes.
            var basePath = Path.GetFullPath(workPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(filePath).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes the given inputs into the cached sheet, then returns its new values and PDF.
        /// Returns null with err on a failed start, an unknown name or any exception.
        /// </summary>
        public static GetMathCADParamResponse Calculate(string fileName, IDictionary<string, string> inputParameters, Func<IList<string>, IDictionary<string, string>> getParameterUnitHandler, out string err)
        {
            err = null;
            GetMathCADParamResponse response = new GetMathCADParamResponse();
            try
            {
                _ = mcApp;
                if (!string.IsNullOrEmpty(startException))
                {
                    err = startException;
                    return null;
                }

                // The lock keeps eviction and other callers off the sheet until its values and PDF
                // are read.
                lock (workSheets)
                {
                    if (!workSheets.ContainsKey(fileName))
                    {
                        err = "file name:" + fileName + " can't find!";
                        return null;
                    }

                    var ws = workSheets[fileName];
                    // Refreshing the use time moves this sheet to the back of the eviction order.
                    ws.LastUseTime = DateTime.Now;
                    var worksheet = ws.worksheet;
                    var parameters = GetParameters(worksheet);

                    if (getParameterUnitHandler != null)
                    {
                        // The handler receives distinct names of parameters, inputs or outputs,
                        // that appear in inputParameters, and returns a unit per name.
                        var parameterUnits=getParameterUnitHandler(parameters.Where(o => inputParameters.ContainsKey(o.ParameterName)).Select(o => o.ParameterName).Distinct().ToList());
                        if (parameterUnits != null)
                        {
                            foreach (var parameter in parameters)
                            {
                                // A handler unit replaces the sheet's unit only when non-empty
                                // and, upper-cased, not NONE, EA or 件; otherwise the sheet's own
                                // unit is kept.
                                if (parameterUnits.ContainsKey(parameter.ParameterName)
                                && !string.IsNullOrEmpty(parameterUnits[parameter.ParameterName])
                                && parameterUnits[parameter.ParameterName].ToUpper()!="NONE"
                                && parameterUnits[parameter.ParameterName].ToUpper()!="EA"
                                && parameterUnits[parameter.ParameterName].ToUpper()!="件")
                                {
                                    parameter.Units = parameterUnits[parameter.ParameterName];
                                }
                            }
                        }
                    }

                    // Only inputs named in the dictionary are written; keys naming outputs or
                    // unknown aliases are ignored.
                    foreach (var parameter in parameters)
                    {
                        if (parameter.IsInput && inputParameters.ContainsKey(parameter.ParameterName))
                        {
                            SetValue(worksheet, parameter.ParameterName, inputParameters[parameter.ParameterName], parameter.Units, parameter.DataType);
                        }
                    }

                    worksheet.Synchronize();
                    // The first read served only for types and units; this second read after
                    // Synchronize is what the caller receives.
                    response.Parameters = GetParameters(worksheet);

                    // The PDF is written beside the cached sheet's file under a GUID name and
                    // deleted once read.
                    var pdfFileName = Path.Combine(Path.GetDirectoryName(ws.worksheet.FullName), Guid.NewGuid().ToString() + ".pdf");

                    worksheet.SaveAs(pdfFileName);

                    response.PdfFileContent = File.ReadAllBytes(pdfFileName);

                    File.Delete(pdfFileName);


                    return response;
                }
            }
            catch (Exception ex)
            {
                err = ex.ToString();
            }
            // Reached only after an exception, since every path inside the lock returns.
            return null;
        }

        /// <summary>
        /// Dispatches on the DataType text; any other type, IntegerResult included, writes nothing.
        /// </summary>
        private static void SetValue(IMathcadPrimeWorksheet3 sheet, string alias, string value, string unit, string dataType)
        {

            if (dataType == ValueResultTypes.MatrixResult.ToString())
            {
                // Reads the format GetValue writes: rows split on Environment.NewLine, cells on
                // commas, empty rows and cells dropped.
                var rows = value.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                List<IList<double>> rs = new List<IList<double>>();
                for (int i = 0; i < rows.Length; i++)
                {
                    var temp = new List<double>();
                    var r = rows[i];
                    var vs = r.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var v in vs)
                    {
                        double d = 0;
                        // Text that fails to parse becomes 0, and parsing uses the invariant
                        // culture, so a decimal comma never meets the cell separator.
                        double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
                        temp.Add(d);
                    }
                    rs.Add(temp);
                }

                var maxRowCount = rs.Count;
                // Ragged rows are padded with 0: "1,2" and "3" give a 2 by 2 matrix of 1,2 and
                // 3,0. Text with no rows leaves rs empty and Max throws, which Calculate reports
                // in err.
                var maxColumCount = rs.Max(s => s.Count);
                var matrix=sheet.CreateMatrix(rs.Count, maxColumCount);
                
                for (int i = 0; i < maxRowCount; i++)
                {
                    for (int j = 0; j < maxColumCount; j++)
                    {
                        double element = 0;
                        if(rs[i].Count>j)
                        {
                            element=rs[i][j];
                        }
                        matrix.SetMatrixElement(i, j, element);
                    }
                }

                sheet.SetMatrixValue(alias, matrix, unit);


            }
            else if (dataType == ValueResultTypes.RealResult.ToString())
            {
                double dvalue = 0;
                // Parsed with the current culture, unlike matrix cells; text that fails to parse
                // becomes 0.
                double.TryParse(value, out dvalue);
                sheet.SetRealValue(alias, dvalue, unit);
               
            }
            else if (dataType == ValueResultTypes.StringResult.ToString())
            {                
                sheet.SetStringValue(alias, value);
            }
        }

        /// <summary>
        /// Renders a result as text; matrices use invariant formatting, the other numbers the
        /// current culture.
        /// </summary>
        private static string GetValue(IMathcadPrimeGetValueResult result)
        {
            if (result.ResultType == ValueResultTypes.MatrixResult)
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < result.MatrixResult.Rows; i++)
                {
                    string row = "";
                    for (int j = 0; j < result.MatrixResult.Columns; j++)
                    {
                        double d = 0;
                        result.MatrixResult.GetMatrixElement(i, j, ref d);

                        // Cells are written with invariant formatting, and each row ends with a
                        // newline, including the last one.
                        row = row + d.ToString(CultureInfo.InvariantCulture) + ",";
                    }
                    // Drops the comma after the last cell, so cells 1 and 2 become "1,2".
                    row = row.TrimEnd(new[] { ',' });
                    sb.Append(row+Environment.NewLine);
                }
                return sb.ToString();
            }
            else if (result.ResultType == ValueResultTypes.IntegerResult)
            {
                // Integer results are read from RealResult as well.
                return result.RealResult.ToString();
            }
            else if (result.ResultType == ValueResultTypes.RealResult)
            {
                return result.RealResult.ToString();
            }

            else if (result.ResultType == ValueResultTypes.StringResult)
            {
                return result.StringResult;
            }

            // Any other result type falls back to the RealResult text.
            return result.RealResult.ToString();
        }
    }

    /// <summary>
    /// Cache entry: the open sheet, its caller file name and the time it was opened or last used by
    /// Calculate, which orders eviction.
    /// </summary>
    class MathCADWorkSheetEx
    {
        public IMathcadPrimeWorksheet3 worksheet { get; set; }
        public string FileName { get; set; }

        public DateTime LastUseTime { get; set; }
    }
}
