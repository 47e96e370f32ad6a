// Compares two PDF files through the comparison server:
// dotnet run --project example -- EXPECTED.pdf ACTUAL.pdf [SERVICE-PATH]
using System;
using PDFCNUnit.Solrivik.Pdfc;

namespace PDFCNUnit.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length > 2)
            {
                PdfcAssert.SetServicePath(args[2]);
            }
            try
            {
                PdfcAssert.AssertPdfEquals(args[0], args[1]);
                Console.WriteLine("equal");
                return 0;
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                return 1;
            }
        }
    }
}
