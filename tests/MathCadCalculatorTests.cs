/*
 * xUnit tests drive MathCadCalculator against the stub application with one sheet of five regions.
 * They check the parameter list and PDF from GetParameters, and which names PutFile accepts. They
 * also check how Calculate applies inputs and a unit callback, that concurrent put-and-calculate
 * calls keep their results apart, and that a background check evicts cached sheets beyond thirty.
 * All tests share the driver's static state, and each uses its own sheet names.
 */
using Jalnovik.EDS.MathCADDriver;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace Jalnovik.EDS.MathCADDriver.Tests
{
    // One class is one collection: the driver's application and cache are static.
    public class MathCadCalculatorTests
    {
        /// <summary>
        /// Matrix values are expected as rows, each ended by Environment.NewLine, with cells joined
        /// by commas, so expected strings are built with NL.
        /// </summary>
        static readonly string NL = Environment.NewLine;

        static readonly byte[] Sheet = Encoding.UTF8.GetBytes(string.Join("\n",
            "input L = 6 | m",
            "input Name = \"beam\"",
            "",
            "input K = [1,2;3,4] | mm",
            "output A = L * 2 | m",
            "output B = A + L"));

        /// <summary>
        /// PutFile by name is expected to look for sheets only in MathWorkPath, and GetParameters
        /// to leave MathTemp as it found it. Both folders lie under the test's base directory.
        /// </summary>
        static readonly string WorkPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MathWorkPath");
        static readonly string TempPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MathTemp");

        [Fact]
        public void GetParametersListsInputsThenComputedOutputsAndRendersPdf()
        {
            Directory.CreateDirectory(TempPath);
            var before = Directory.GetFiles(TempPath);

            var response = MathCadCalculator.GetParameters(Sheet, out var err);

            Assert.Null(err);
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, response.Parameters.Select(p => p.Id));
            Assert.Equal(new[] { "L", "Name", "K", "A", "B" }, response.Parameters.Select(p => p.ParameterName));
            Assert.Equal(new[] { true, true, true, false, false }, response.Parameters.Select(p => p.IsInput));
            // Outputs are computed on open: A = 6 * 2 = 12 and B = 12 + 6 = 18. The matrix
            // [1,2;3,4] comes back as two lines, each ended by NL.
            Assert.Equal(new[] { "6", "beam", "1,2" + NL + "3,4" + NL, "12", "18" }, response.Parameters.Select(p => p.Value));
            Assert.Equal(new[] { "RealResult", "StringResult", "MatrixResult", "RealResult", "RealResult" }, response.Parameters.Select(p => p.DataType));
            Assert.Equal(new[] { "m", "", "mm", "m", "" }, response.Parameters.Select(p => p.Units));
            Assert.StartsWith("%PDF", Encoding.ASCII.GetString(response.PdfFileContent, 0, 4));
            Assert.Equal(before, Directory.GetFiles(TempPath));

            // These bytes form no sheet region, so opening fails. The expected result is an error
            // text and a response whose Parameters is null, not a null response.
            var bad = MathCadCalculator.GetParameters(new byte[] { 0x50, 0x4B, 0x03, 0x04, 0x00 }, out err);

            Assert.NotNull(err);
            Assert.Null(bad.Parameters);
        }

        [Fact]
        public void PutFileByNameOpensOnlySheetsInTheWorkFolder()
        {
            Directory.CreateDirectory(WorkPath);
            File.WriteAllBytes(Path.Combine(WorkPath, "put.mcdx"), Sheet);
            // This copy one folder above the work folder makes "../x.mcdx" name a file that
            // exists. Its false result below therefore shows that names leading out of the folder
            // are refused, not just missing ones.
            File.WriteAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x.mcdx"), Sheet);

            Assert.True(MathCadCalculator.PutFile("put.mcdx"));
            Assert.NotNull(MathCadCalculator.Calculate("put.mcdx", new Dictionary<string, string>(), null, out var err));
            Assert.Null(err);
            Assert.False(MathCadCalculator.PutFile("missing.mcdx"));
            Assert.False(MathCadCalculator.PutFile("../x.mcdx"));
        }

        [Fact]
        public void CalculateSetsInputsAndRecomputesOutputs()
        {
            MathCadCalculator.PutFile(Sheet, "calc.mcdx");
            IList<string> asked = null;
            // "Other" is no alias of the sheet, and K has a short second row, which is expected
            // back padded with 0 as "3,0". K keeps its sheet unit mm although the callback returns
            // "EA" for it.
            var inputs = new Dictionary<string, string> { { "L", "8" }, { "K", "1,2" + NL + "3" }, { "Other", "1" } };

            var response = MathCadCalculator.Calculate("calc.mcdx", inputs, names =>
            {
                asked = names;
                return new Dictionary<string, string> { { "L", "cm" }, { "K", "EA" } };
            }, out var err);

            Assert.Null(err);
            Assert.Equal(new[] { "L", "K" }, asked);
            var values = response.Parameters.ToDictionary(p => p.ParameterName);
            Assert.Equal("8", values["L"].Value);
            Assert.Equal("cm", values["L"].Units);
            Assert.Equal("1,2" + NL + "3,0" + NL, values["K"].Value);
            Assert.Equal("mm", values["K"].Units);
            Assert.Equal("16", values["A"].Value);
            Assert.Equal("24", values["B"].Value);
            Assert.StartsWith("%PDF", Encoding.ASCII.GetString(response.PdfFileContent, 0, 4));

            Assert.Null(MathCadCalculator.Calculate("nope.mcdx", inputs, null, out err));
            Assert.Equal("file name:nope.mcdx can't find!", err);
            Assert.Throws<ArgumentException>(() => MathCadCalculator.PutFile(Sheet, "../x.mcdx"));

            // Callers that put and calculate one sheet at the same time each get their own inputs back.
            var go = new ManualResetEventSlim();
            var results = new ConcurrentQueue<(int L, GetMathCADParamResponse Response)>();
            // Eight threads each put and calculate ten times with L = t*10 to t*10+9, so every L
            // from 0 to 79 is used once; thread 3 at i = 35 must see A = 70. The event releases
            // all threads together.
            var threads = Enumerable.Range(0, 8).Select(t => new Thread(() =>
            {
                go.Wait();
                for (int i = t * 10; i < t * 10 + 10; i++)
                {
                    MathCadCalculator.PutFile(Sheet, "shared.mcdx");
                    results.Enqueue((i, MathCadCalculator.Calculate("shared.mcdx", new Dictionary<string, string> { { "L", i.ToString() } }, null, out _)));
                }
            })).ToList();
            threads.ForEach(t => t.Start());
            go.Set();
            threads.ForEach(t => t.Join());
            foreach (var (l, own) in results)
            {
                Assert.Equal(new[] { l.ToString(), (2 * l).ToString() }, own.Parameters.Where(p => p.ParameterName == "L" || p.ParameterName == "A").Select(p => p.Value));
                // The stub writes its PDF as Latin-1, so decoding it the same way finds "(L = 35
                // m)" for i = 35.
                Assert.Contains("(L = " + l + " m)", Encoding.Latin1.GetString(own.PdfFileContent));
            }
        }

        [Fact]
        public void BackgroundCheckClosesOldestCachedSheetsAboveThirty()
        {
            for (int i = 0; i < 33; i++)
            {
                MathCadCalculator.PutFile(Sheet, "evict" + i + ".mcdx");
                Thread.Sleep(10);
            }

            // The check runs when the application starts and then once a minute.
            Thread.Sleep(65 * 1000);

            var none = new Dictionary<string, string>();
            // Thirty-three sheets put 10 ms apart exceed thirty by three. The oldest three, evict0
            // to evict2, must be gone, while evict3 to evict32 are still found.
            for (int i = 0; i < 3; i++)
                Assert.Null(MathCadCalculator.Calculate("evict" + i + ".mcdx", none, null, out _));
            for (int i = 3; i < 33; i++)
                Assert.NotNull(MathCadCalculator.Calculate("evict" + i + ".mcdx", none, null, out _));
        }
    }
}
