/*
 * Reads a sheet file, prints the parameters GetParameters reports and writes its PDF beside the
 * sheet. It then puts the same bytes under the bare file name and recalculates with the
 * alias=value arguments, writing a second PDF ending in .calculated.pdf. A null response or an
 * error text ends the process with exit code 1 through Fail.
 */
using Jalnovik.EDS.MathCADDriver;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Jalnovik.EDS.MathCADDriver.Example
{
    /// <summary>
    /// Reads a sheet's parameters, then recalculates it with the alias=value pairs given.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 0)
                Fail("usage: <sheet> [alias=value ...]");

            var sheet = args[0];
            var fileContent = File.ReadAllBytes(sheet);
            string err;
            var response = MathCadCalculator.GetParameters(fileContent, out err);
            Print(response, err, Path.ChangeExtension(sheet, ".pdf"));

            var fileName = Path.GetFileName(sheet);
            MathCadCalculator.PutFile(fileContent, fileName);
            // Each argument splits at its first '=' only, so "s=a=b" sets s to "a=b" and a bare
            // "s" sets s to "". The same alias given twice makes ToDictionary throw.
            var inputs = args.Skip(1).Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
            response = MathCadCalculator.Calculate(fileName, inputs, null, out err);
            Console.WriteLine("calculated with " + string.Join(" ", args.Skip(1)) + ":");
            Print(response, err, Path.ChangeExtension(sheet, ".calculated.pdf"));
        }

        static void Print(GetMathCADParamResponse response, string err, string pdfFileName)
        {
            if (response == null || err != null)
                Fail(err);
            foreach (var parameter in response.Parameters)
                Console.WriteLine(parameter);
            File.WriteAllBytes(pdfFileName, response.PdfFileContent);
            Console.WriteLine("PDF: " + pdfFileName);
        }

        static void Fail(string message)
        {
            Console.Error.WriteLine(message);
            Environment.Exit(1);
        }
    }
}
