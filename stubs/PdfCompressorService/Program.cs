// Stand-in for the PDF compression service that PDFCompressorCSCL sends its files to, which can't
// be had here. It answers the client's SOAP 1.1 messages (SoapCore on Kestrel) over HTTPS on
// localhost with a self-signed certificate made at its start, asks for HTTP Basic credentials and
// compresses for real with Ghostscript's pdfwrite. Its contract is the client's own proxy.
// Switches: --port (8007), --path (/PDFCompressorServiceCSSOAP), --user (admin), --password
// (pdfcompress).
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text;
using PDFCompressorCSCL.ServiceReference1;
using SoapCore;

var builder = WebApplication.CreateBuilder(args);
// Read from the switches alone: the environment has its own PATH and USER.
var switches = new ConfigurationBuilder().AddCommandLine(args).Build();
var port = int.Parse(switches["port"] ?? "8007");
var path = switches["path"] ?? "/PDFCompressorServiceCSSOAP";
var credentials = (switches["user"] ?? "admin") + ":" + (switches["password"] ?? "pdfcompress");

using var rsa = RSA.Create(2048);
var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Limits.MaxRequestBodySize = null;
    kestrel.ListenLocalhost(port, listen => listen.UseHttps(certificate));
});
builder.Services.AddSoapCore();
builder.Services.AddSingleton<IWSTService2, WSTService2>();

var app = builder.Build();
app.Use(async (context, next) =>
{
    var authorization = context.Request.Headers.Authorization.ToString();
    if (!authorization.StartsWith("Basic "))
    {
        context.Response.StatusCode = 401;
        context.Response.Headers.WWWAuthenticate = "Basic realm=\"PdfCompressorService\"";
        return;
    }
    if (Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))) != credentials)
    {
        context.Response.StatusCode = 403;
        return;
    }
    await next();
});
((IApplicationBuilder)app).UseSoapEndpoint<IWSTService2>(path, new SoapEncoderOptions(), SoapSerializer.DataContractSerializer);
app.Run();

internal class WSTService2 : IWSTService2
{
    private const int Queued = 1, Working = 2, Done = 4, Failed = 6;

    // Each profile and the Ghostscript -dPDFSETTINGS it stands for.
    private static readonly Dictionary<string, string> Profiles = new()
    {
        ["default"] = "/default",
        ["screen"] = "/screen",
        ["ebook"] = "/ebook",
        ["printer"] = "/printer",
        ["prepress"] = "/prepress"
    };

    private readonly ConcurrentDictionary<string, Job> _jobs = new();

    private class Job
    {
        public int Status = Queued;
        public byte[] Result;
    }

    // Read once: the client's connection probe may ask for it every 300 ms.
    private static readonly string Version = "PdfCompressorService stand-in 1.0 (Ghostscript " + RunGhostscript("--version").Trim() + ")";

    public string GetServerVersion() => Version;

    public EngineSettings[] GetSettingsCollection() =>
        Profiles.Select(p => new EngineSettings { Name = p.Key, Description = "Ghostscript -dPDFSETTINGS=" + p.Value }).ToArray();

    public JobResult UploadJobEx8(string ext, string settingsName, string gfiName, int maxPages, string additionalOutput, string label, int priority, byte[] data)
    {
        if (settingsName == null || !Profiles.TryGetValue(settingsName, out var pdfSettings))
            throw new FaultException("The profile '" + settingsName + "' is not offered.");
        var input = Path.GetTempFileName();
        File.WriteAllBytes(input, data ?? Array.Empty<byte>());
        var pageText = RunGhostscript("-q", "-dNODISPLAY", "-dNOSAFER", "-c", "(" + input + ") (r) file runpdfbegin pdfpagecount = quit");
        int.TryParse(pageText.Trim().Split('\n').Last(), out var pageCount);
        if (pageCount <= 0)
        {
            File.Delete(input);
            return new JobResult { PageCount = 0 };
        }
        var guid = Guid.NewGuid().ToString();
        var job = _jobs[guid] = new Job();
        Task.Run(() => Compress(job, input, pdfSettings));
        return new JobResult { JobGuid = guid, PageCount = pageCount };
    }

    private static void Compress(Job job, string input, string pdfSettings)
    {
        job.Status = Working;
        var output = input + ".out.pdf";
        try
        {
            RunGhostscript("-q", "-dNOPAUSE", "-dBATCH", "-dSAFER", "-sDEVICE=pdfwrite", "-dPDFSETTINGS=" + pdfSettings, "-sOutputFile=" + output, input);
            job.Result = File.Exists(output) && new FileInfo(output).Length > 0 ? File.ReadAllBytes(output) : null;
        }
        finally
        {
            job.Status = job.Result != null ? Done : Failed;
            File.Delete(input);
            File.Delete(output);
        }
    }

    public int GetStatus(string jobGuid) => FindJob(jobGuid).Status;

    public byte[] DownloadResult(string jobGuid, int index, bool isPdfProjectFile)
    {
        var job = FindJob(jobGuid);
        if (index != 0 || job.Status != Done)
            throw new FaultException("No result " + index + " for job " + jobGuid + ".");
        return job.Result;
    }

    private Job FindJob(string jobGuid)
    {
        if (string.IsNullOrEmpty(jobGuid) || !_jobs.TryGetValue(jobGuid, out var job))
            throw new FaultException("Unknown job '" + jobGuid + "'.");
        return job;
    }

    private static string RunGhostscript(params string[] arguments)
    {
        var start = new ProcessStartInfo("gs") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start);
        var errors = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        errors.Wait();
        return output;
    }
}
