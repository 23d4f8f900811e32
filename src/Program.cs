/*
 * Runs PdfCompressHelper on the arguments, and its ExitStatusCode becomes the exit code.
 */
namespace PDFCompressorCSCL
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var helper = new PdfCompressHelper(args);
            helper.Start();
            return helper.ExitStatusCode;
        }
    }
}
