/*
 * Holds xUnit end-to-end tests that drive the program through its command-line switches. They
 * check exit codes, output files, log lines and registry values. Each test gets a fresh temp
 * folder and an emptied registry key from the constructor, and Dispose removes the folder and
 * resets the working directory. The helpers call Ghostscript to make two-page PDFs and to count
 * pages, so results are judged by page count rather than by bytes. Tests run one at a time, which
 * matters because they all share the registry key, the current directory and the service.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PDFCompressorCSCL.Tests
{
    /// <summary>
    /// Runs the built program as its users do, against the stand-in service that the README's test
    /// command starts on the default ServiceURL. Each run executes PDFCompressorCSCL.exe with its
    /// own config in a new AppDomain of this process, so a file this process holds open is locked
    /// for it too (Mono enforces file locks only within one process).
    /// </summary>
    public class JobsTests : IDisposable
    {
        /// <summary>
        /// This is the key the program itself writes to, as the German test's check of "language"
        /// shows, so values such as ServiceURL or LastJobID set here reach the run.
        /// </summary>
        private const string RegistryPath = @"Software\PDFCompressorCSCL";

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "pdfcscl" + Guid.NewGuid().ToString("N"));

        public JobsTests()
        {
            // Passing false means a missing key raises no error.
            Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // Resets the directory that the log test changes, so relative paths in later tests
            // resolve as before.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            Directory.Delete(_dir, true);
        }

        private static string Exec(string file, string arguments)
        {
            var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                // Reads stdout to the end before WaitForExit, so a full pipe cannot block the
                // child. The output is trimmed so that comparisons such as "401" match exactly.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Trim();
            }
        }

        private string NewPdf(string relativePath)
        {
            var path = Path.Combine(_dir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The PostScript "showpage showpage" emits two blank pages, which is why every output
            // below is expected to have 2 pages.
            Exec("gs", "-q -sDEVICE=pdfwrite -o \"" + path + "\" -c \"showpage showpage\"");
            return path;
        }

        private static int Pages(string pdf)
        {
            // Ghostscript prints the page count, and the trimmed output must be only that number
            // for int.Parse to succeed.
            return int.Parse(Exec("gs", "-q -dNODISPLAY -dNOSAFER -c \"(" + pdf + ") (r) file runpdfbegin pdfpagecount = quit\""));
        }

        private static void SetRegistry(string name, object value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                key.SetValue(name, value);
        }

        private static object GetRegistry(string name)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                return key.GetValue(name);
        }

        private static int Run(params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PDFCompressorCSCL.exe");
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = exe + ".config" };
            // ExecuteAssembly runs on this thread, so any culture the program sets, as with /lang,
            // is restored here before the test's asserts.
            var culture = Thread.CurrentThread.CurrentCulture;
            var uiCulture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                // A new domain for each run gives the program fresh static state, as a separate
                // process would, and ExecuteAssembly returns Main's value as the exit code.
                return AppDomain.CreateDomain("PDFCompressorCSCL" + Guid.NewGuid(), null, setup).ExecuteAssembly(exe, args);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = uiCulture;
            }
        }

        private string Log
        {
            // Throws if the run wrote no log, which fails the test at that point.
            get { return File.ReadAllText(Path.Combine(_dir, "run.log")); }
        }

        private string LogSwitch
        {
            get { return "/log=" + Path.Combine(_dir, "run.log"); }
        }

        [Fact]
        public void UnreachableServiceEndsWithMinusOneAndLogLine()
        {
            // Port 1 is not expected to have a listener, so the first run cannot connect at all.
            SetRegistry("ServiceURL", "https://localhost:1/PDFCompressorServiceCSSOAP");

            Assert.Equal(-1, Run("/src=" + NewPdf("two.pdf"), LogSwitch));
            Assert.Contains("Could not connect to the service", Log);

            // A second stand-in that stops while a folder is being processed: halfway through
            // polling for the second file's result.
            File.Delete(Path.Combine(_dir, "run.log"));
            var many = Path.Combine(_dir, "many");
            Directory.CreateDirectory(many);
            // Twenty inputs leave files still pending when the service is killed.
            for (var i = 0; i < 20; i++)
                File.Copy(Path.Combine(_dir, "two.pdf"), Path.Combine(many, i + ".pdf"));
            var dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/PdfCompressorService/bin/Debug/net10.0/PdfCompressorService.dll");
            // Port 8009 avoids the default 8007 service, and service logging is silenced.
            using (var service = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --port 8009 --Logging:LogLevel:Default=None") { UseShellExecute = false }))
            {
                for (var i = 0; i < 60 && Exec("curl", "-sk -o /dev/null -w %{http_code} https://localhost:8009/") != "401"; i++)
                    Thread.Sleep(500);
                SetRegistry("ServiceURL", "https://localhost:8009/PDFCompressorServiceCSSOAP");
                SetRegistry("MaxThreads", 1);
                var stop = Task.Run(() =>
                {
                    // Waits at most 600 × 50 ms = 30 s for the folder to hold more than 20 files.
                    // That happens once the first result, such as 0_1.pdf, lands beside the inputs
                    // as a run without /dst does. The service is killed 500 ms after that.
                    for (var i = 0; i < 600 && Directory.GetFiles(many).Length == 20; i++)
                        Thread.Sleep(50);
                    Thread.Sleep(500);
                    service.Kill();
                });

                var exitCode = Run("/src=" + many, LogSwitch);
                // Makes sure the kill has happened before the exit code is checked.
                stop.Wait();
                Assert.Equal(-1, exitCode);
            }
            Assert.Contains("Could not connect to the service", Log);
        }

        [Fact]
        public void CompressesOnePdfIntoFolder()
        {
            Assert.Equal(0, Run("/src=" + NewPdf("two.pdf"), "/dst=" + Path.Combine(_dir, "out"), "/config=ebook", LogSwitch));
            Assert.Equal(2, Pages(Path.Combine(_dir, "out", "two.pdf")));
            // The chosen profile name appears as its own semicolon-separated field in the log
            // line.
            Assert.Contains(";ebook;", Log);

            // The switch names are matched without regard to case.
            Assert.Equal(0, Run("/SRC=" + NewPdf("upper.pdf"), "/DST=" + Path.Combine(_dir, "out")));
            Assert.Equal(2, Pages(Path.Combine(_dir, "out", "upper.pdf")));
        }

        [Theory]
        [InlineData("")]
        [InlineData("/*.pdf")]
        public void CompressesFolderOrWildcardKeepingSubfolders(string pattern)
        {
            NewPdf(Path.Combine("in", "a.pdf"));
            NewPdf(Path.Combine("in", "sub", "b.pdf"));

            Assert.Equal(0, Run("/src=" + Path.Combine(_dir, "in") + pattern, "/dst=" + Path.Combine(_dir, "out"), "/subfolders=true"));
            Assert.Equal(2, Pages(Path.Combine(_dir, "out", "a.pdf")));
            Assert.Equal(2, Pages(Path.Combine(_dir, "out", "sub", "b.pdf")));
            // No result may be written beside the nested input when a /dst is given.
            Assert.False(File.Exists(Path.Combine(_dir, "in", "sub", "b_1.pdf")));
        }

        [Fact]
        public void CompressesList()
        {
            var list = Path.Combine(_dir, "list.txt");
            // A list line is "source;destination" or a bare source. The bare b.pdf gets b_1.pdf
            // beside itself, as the asserts check.
            File.WriteAllLines(list, new[] { NewPdf("a.pdf") + ";" + Path.Combine(_dir, "out", "x.pdf"), NewPdf("b.pdf") });

            Assert.Equal(0, Run("/src=" + list));
            Assert.Equal(2, Pages(Path.Combine(_dir, "out", "x.pdf")));
            Assert.Equal(2, Pages(Path.Combine(_dir, "b_1.pdf")));
        }

        [Fact]
        public void NamesResultsFromPlaceholdersNumbersTakenNamesAndOverwrites()
        {
            var src = "/src=" + NewPdf("two.pdf");
            var dst = "/dst=" + Path.Combine(_dir, "out", "{origname}_{profile}.{origext}");

            // The first run writes two_default.pdf. The second finds that name taken and writes
            // two_default_1.pdf. The third, with /overwrite, replaces a file instead of adding
            // two_default_2.pdf, so exactly two files remain.
            Assert.Equal(0, Run(src, dst));
            Assert.Equal(0, Run(src, dst));
            Assert.Equal(0, Run(src, dst, "/overwrite=true", LogSwitch));
            Assert.Equal(new[] { "two_default.pdf", "two_default_1.pdf" }, Directory.GetFiles(Path.Combine(_dir, "out")).Select(Path.GetFileName).OrderBy(f => f));
            Assert.Contains("File overwritten", Log);
        }

        [Fact]
        public void DeletesInputAfterSavingResult()
        {
            var input = NewPdf("two.pdf");

            Assert.Equal(0, Run("/src=" + input, "/dst=" + Path.Combine(_dir, "out"), "/del=true"));
            Assert.False(File.Exists(input));
            Assert.Equal(2, Pages(Path.Combine(_dir, "out", "two.pdf")));
        }

        [Fact]
        public void SkipsLockedInputWithMarkerOrWaitsForIt()
        {
            var input = NewPdf("two.pdf");
            var dst = "/dst=" + Path.Combine(_dir, "out");
            // FileShare.None holds the input exclusively, and the runs see the lock because they
            // share this process.
            using (var held = new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                // A locked input ends the run with 1 and leaves a .lock marker beside the file.
                Assert.Equal(1, Run("/src=" + input, dst, LogSwitch));
                Assert.True(File.Exists(input + ".lock"));
                Assert.Contains("The file is locked by another process", Log);

                // While the marker exists, the next run skips the file and logs that.
                Run("/src=" + input, dst, LogSwitch);
                Assert.Contains("A .lock marker file exists;;File skipped;" + input, Log);

                File.Delete(input + ".lock");
                // Releases the handle after 1.5 s while the /locked=wait run is waiting, so that
                // run must still succeed.
                Task.Delay(1500).ContinueWith(t => held.Dispose());
                Assert.Equal(0, Run("/src=" + input, dst, "/locked=wait"));
            }
            Assert.Equal(2, Pages(Path.Combine(_dir, "out", "two.pdf")));
        }

        [Fact]
        public void LogAppendsWithJobIdsGoingOnFromRunToRun()
        {
            // The stored 41 is the first run's job ID and the second run's is 42. Each run logs an
            // upload and a download line, which gives 4 lines in all.
            SetRegistry("LastJobID", 41);
            var src = "/src=" + NewPdf("two.pdf");

            Run(src, LogSwitch);
            Environment.CurrentDirectory = _dir;
            // A relative /log path resolves against the current directory, so this run appends to
            // the same file.
            Run(src, "/log=run.log");

            var lines = File.ReadAllLines(Path.Combine(_dir, "run.log"));
            Assert.Equal(4, lines.Length);
            Assert.Contains(";#41;EVENT;File uploaded;", lines[0]);
            Assert.Contains(";#41;EVENT;File downloaded;", lines[1]);
            Assert.Contains(";#42;EVENT;File uploaded;", lines[2]);
        }

        [Fact]
        public void GermanLanguageSetsLogMessagesAndRegistry()
        {
            Assert.Equal(0, Run("/src=" + NewPdf("two.pdf"), "/lang=DE", LogSwitch));
            Assert.Contains("Datei heruntergeladen", Log);
            // DE is stored as language "2".
            Assert.Equal("2", GetRegistry("language"));
        }

        [Theory]
        [InlineData("pdfcompress", 0)]
        [InlineData("wrong", -1)]
        public void RegistryPasswordIsDecryptedFromOpenSslFormat(string password, int exitCode)
        {
            SetRegistry("password", Exec("bash", "-c \"printf %s " + password + " | openssl enc -aes-256-cbc -pbkdf2 -a -A -pass pass:secretphrase\""));

            Assert.Equal(exitCode, Run("/src=" + NewPdf("two.pdf"), LogSwitch));
            Assert.Equal(exitCode != 0, Log.Contains("Could not connect to the service"));
        }

        [Theory]
        [InlineData(null, "The /src parameter is missing or invalid")]
        [InlineData("/src={0}/missing.pdf", "The file does not exist")]
        [InlineData("/src={0}/missing", "The file does not exist")]
        [InlineData("/config=nosuchprofile", "Connection to the service failed")]
        public void FailuresEndWithMinusOneAndLogLine(string argument, string message)
        {
            // With a null argument only the log switch is passed. Otherwise {0} becomes this
            // test's temp folder.
            var args = argument == null ? new[] { LogSwitch } : new[] { "/src=" + NewPdf("two.pdf"), string.Format(argument, _dir), LogSwitch };

            Assert.Equal(-1, Run(args));
            Assert.Contains(message, Log);
        }
    }
}
