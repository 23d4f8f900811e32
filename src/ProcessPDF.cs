/*
 * Runs one command-line PDF compression job against a SOAP service. The constructor reads the
 * service address, credentials and limits from the current user's registry key and creates a
 * shared client. It then parses "/name=value" arguments into properties whose setters strip the
 * prefix and resolve bare names against the current directory. Start loads the profile list from
 * the service, checks that a source and a profile are known, and hands the work to JobsDispatcher,
 * taking over its exit status. Problems are gathered as ErrorRecord entries and, only when a log
 * path was given, merged with the dispatcher's errors and written to that file.
 */
namespace PDFCompressorCSCL
{
    using System;
    using System.Collections.Generic;
    using System.Collections;
    using System.Linq;
    using System.Data;
    using System.IO;
    using PDFCompressorCSCL.ServiceReference1;
    using SO.Client.Misc;
    using System.Net;
    using PDFCompressorCSCL.Properties;
    using System.ServiceModel;
    using System.Windows.Forms;
    using System.Text.RegularExpressions;
    /// <summary>
    /// Each read of Id returns the current counter and then increments it, so successive reads give
    /// 1, 2, 3 and so on. Assigning Id restarts the sequence from the assigned value.
    /// </summary>
    internal static class ProcessId
    {
        private static int _id = 1;
        internal static int Id
        {
            get
            {
                int id = _id;
                _id++;
                return id;
            }
            set
            {
                _id = value;
            }
        }
    }

    class PdfCompressHelper
    {

        #region Variables
        /// <summary>
        /// Appended to the registry root to form the per-application key under HKEY_CURRENT_USER
        /// that the constructor, ErrorsFolder and UserInterfaceLanguage all open with CreateSubKey.
        /// </summary>
        private readonly string AppName = Resources.AppName;
        /// <summary>
        /// Static and created only while it is null, so it is shared by every instance. A later
        /// InitClient call with another URL or other credentials leaves the existing client
        /// unchanged.
        /// </summary>
        internal static ServiceReference1.WSTService2Client client;
        /// <summary>
        /// url for soap web service
        /// </summary>
        string ServiceUrl { get; set; }
        string User { get; set; }
        string Password { get; set; }

        /// <summary>
        /// MaxThreads and ProcessingTimeout come from the registry, with defaults of 5 and 120, and
        /// are copied onto the dispatcher at the start of Start.
        /// </summary>
        int MaxThreads { get; set; }
        int ProcessingTimeout { get; set; }
        /// <summary>
        /// the full path to compress pdf file
        /// </summary>
        private string _sourceFilePath;
        internal string SourceFilePath
        {
            get { return _sourceFilePath; }
            // A value with no colon, slash or backslash is treated as a bare file name in the
            // current directory, and ".PDF" is appended to it. For example "/src=report" becomes
            // the current directory plus "\report.PDF". When no /src argument is given, the field
            // stays null, and Start reports that as an error.
            set
            {
                string path = GetParameterValue(value, "src", false);
                if (!path.Contains(":") && !path.Contains("/") && !path.Contains("\\"))
                {
                    path = CurrentDirectory() + "\\" + path + ".PDF";
                }
                _sourceFilePath = path;
            }
        }
        private string _ZUGFeRDXML;
        internal string ZUGFeRDXML
        {
            get
            {
                return _ZUGFeRDXML;
            }
            set
            {
                // Both the lowercase and uppercase prefix forms are removed. The three-character
                // sequence [\"] is removed before double quotes so no stray brackets remain.
                _ZUGFeRDXML = value.Replace("/zfxml=", string.Empty).Replace("/ZFXML=", string.Empty).Replace("[\"]", string.Empty).Replace("\"", string.Empty);

            }
        }
        /// <summary>
        /// full path to save compressed file
        /// </summary>
        private string _destinationFilePath;
        internal string DestinationFilePath
        {
            get { return _destinationFilePath; }
            // Resolved like SourceFilePath, except that an empty value stays empty rather than
            // becoming a path. The constructor sets it to "", so without /dst an empty destination
            // is passed to CreateJobs.
            set
            {
                string path = GetParameterValue(value, "dst", false);
                if (!string.IsNullOrWhiteSpace(path) && !path.Contains(":") && !path.Contains("/") && !path.Contains("\\"))
                {
                    path = CurrentDirectory() + "\\" + path + ".PDF";
                }
                _destinationFilePath = path;
            }
        }
        /// <summary>
        /// name of profile to use for compress
        /// </summary>
        private string _profile;
        internal string Profile
        {
            get { return _profile; }
            // An empty value is ignored, so the profile read from the registry survives. Start
            // also assigns a plain profile name through this setter, and that name passes through
            // GetParameterValue unchanged unless it contains quotes.
            set
            {
                string profile = GetParameterValue(value, "config", false);
                if (!string.IsNullOrWhiteSpace(profile))
                {
                    _profile = profile;
                }
            }
        }
        //List of profiles availables
        List<EngineSettings> engineSettings = new List<EngineSettings>();

        string _errorsFolder;
        internal string ErrorsFolder
        {
            // When no folder was set, the registry value "ErrorsFolder" is read on every access.
            // Its default is the current blank field, so a missing registry value gives that blank
            // value back.
            get
            {
                if (string.IsNullOrWhiteSpace(_errorsFolder))
                {
                    using (Microsoft.Win32.RegistryKey rkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Resources.RegistryKey + AppName))
                    {
                        return rkey.GetValue("ErrorsFolder", _errorsFolder) as string;
                    }
                }
                else
                {
                    return _errorsFolder;
                }
            }
            set

            {
                // The literal [\"] sequence is removed before the prefix and the quotes. A bare
                // name is resolved against the current directory without adding any extension.
                string path = GetParameterValue(value.Replace("[\"]", string.Empty), "err", false);
                if (!string.IsNullOrWhiteSpace(path) && !path.Contains(":") && !path.Contains("/") && !path.Contains("\\"))
                {
                    path = CurrentDirectory() + "\\" + path;
                }
                _errorsFolder = path;
            }
        }
        private string _logFilePath;
        internal string LogFilePath
        {
            get { return _logFilePath; }
            set
            {
                // An empty value is ignored, so the constructor's "" leaves the field null. Start
                // writes a log only when this is non-blank.
                string path = GetParameterValue(value, "log", false);
                if (!string.IsNullOrWhiteSpace(path))
                {
                    _logFilePath = path;
                }
            }
        }
        private string _userInterfaceLanguage;

        internal string UserInterfaceLanguage
        {
            get { return _userInterfaceLanguage; }
            set
            {
                // The value is uppercased, so "de" and "DE" both match. EN gives "1" and an en-US
                // culture for the current thread, DE gives "2" and de-DE, and any other non-empty
                // value gives "0". Every non-empty value is saved as "language" in the registry.
                // Because the culture changes here, timestamps in later log entries follow it.
                string param = GetParameterValue(value, "lang", true);
                if (!string.IsNullOrWhiteSpace(param))
                {
                    if (param == "EN")
                    {
                        _userInterfaceLanguage = "1";
                        try
                        {
                            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
                        }
                        catch { }
                    }
                    else if (param == "DE")
                    {
                        _userInterfaceLanguage = "2";
                        try
                        {
                            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("de-DE"); 
                        }
                        catch { }
                    }
                    else
                    {
                        _userInterfaceLanguage = "0";
                    }
                    using (Microsoft.Win32.RegistryKey rkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Resources.RegistryKey + AppName))
                    {
                        rkey.SetValue("language", _userInterfaceLanguage);
                    }
                }
            }
        }

        bool _processSubfolders;
        private void SetProcessSubfolders(string str)
        {
            string param = GetParameterValue(str, "subfolders", true);
            // After uppercasing, the flag is true only for "TRUE", so "true" and "True" turn it on
            // while "1" or "yes" do not.
            _processSubfolders = (param == "TRUE");
        }

        /// <summary>
        /// Static, so the value is shared across instances. The constructor resets it to false
        /// before parsing.
        /// </summary>
        internal static bool Overwrite { get; set; }
        private void SetOverwrite(string str)
        {
            // The value is compared after uppercasing and after removing a literal "[]".
            Overwrite = GetParameterValue(str, "overwrite", true).Replace("[]", string.Empty) == "TRUE";
        }

        internal int ExitStatusCode;
        bool _deleteInFile;
        private void SetDeleteInFile(string str)
        {
            string param = GetParameterValue(str, "del", true).Replace("[]", string.Empty);
            _deleteInFile = (param.ToUpper() == "TRUE");
        }

        bool _skipLockedFile;
        private void SetSkipLockedFile(string str)
        {
            string param = GetParameterValue(str, "locked", true);
            // Skipping stays on for any value except "wait" in any casing. The constructor also
            // starts with skipping on.
            _skipLockedFile = (param.ToLower() == "wait" ? false : true);
        }

        /// <summary>
        /// Returns "" if the directory cannot be read, so a bare name then becomes "\name.PDF",
        /// which is rooted at the current drive.
        /// </summary>
        private static string CurrentDirectory()
        {
            try
            {
                return Directory.GetCurrentDirectory();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Removes the "/name=" prefix in any casing, as Parser matches it, and every double quote,
        /// then optionally uppercases. For example, "/DST=\"C:\\out\"" becomes "C:\\out".
        /// </summary>
        private static string GetParameterValue(string str, string parameter, bool valueToUpper)
        {
            // The parameter name is inserted into the regex pattern as it stands, and every
            // occurrence of "/name=" is removed, not only a leading one.
            str = Regex.Replace(str, "/" + parameter + "=", string.Empty, RegexOptions.IgnoreCase).Replace("\"", string.Empty);
            str = valueToUpper ? str.ToUpper() : str;
            return str;
        }

        JobsDispatcher jobs = new JobsDispatcher();
        /// <summary>
        /// Every access here takes a lock on this list, because entries are added in AddRecordToLog
        /// and merged and enumerated in SaveToLog.
        /// </summary>
        List<ErrorRecord> errors = new List<ErrorRecord>();

        /// <summary>
        /// Holds the system default proxy, captured on the first SetupProxy call, so that a later
        /// call with proxying disabled can put it back.
        /// </summary>
        private static IWebProxy defaultWebProxy;
        #endregion

        #region Functions

        /// <summary>
        /// Id is never set, so it stays 0 and the written line has no "#Id". The timestamp uses the
        /// current culture, which a /lang argument may have changed.
        /// </summary>
        private void AddRecordToLog(int typeMessage, string errorKeyword, string shortText, string inFile, string profile, string errorMessage, string action, string endFolder)
        {

            lock (errors)
            {
                ErrorRecord r = new ErrorRecord()
                {
                    TypeMessage = typeMessage
                    ,
                    DateTime = System.DateTime.Now.ToString(System.Globalization.CultureInfo.CurrentCulture)
                    ,
                    ErrorKeyword = errorKeyword
                    ,
                    InFilePath = inFile
                    ,
                    Profile = profile
                    ,
                    ShortText = shortText
                    ,
                    ErrorMessage = errorMessage
                    ,
                    Action = action
                    ,
                    EndFolderPath = endFolder
                };
                errors.Add(r);
            }
        }

        /// <summary>
        /// The steps run in this order: install the certificate callback, read the registry, create
        /// the client, reset defaults, then parse. Parsing comes last so that command-line values
        /// override registry values, and a repeated argument overrides an earlier one.
        /// </summary>
        internal PdfCompressHelper(string[] parameters)
        {
            System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(RemoteCertValidation);

            using (Microsoft.Win32.RegistryKey rkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Resources.RegistryKey + AppName))
            {
                ServiceUrl = rkey.GetValue("ServiceURL", "https://localhost:8007/PDFCompressorServiceCSSOAP") as string;
                User = rkey.GetValue("user", "admin") as string;
                // The password is stored encrypted and decrypted with StringCipher. When nothing
                // is stored, a built-in default is used.
                string cipherPassword = rkey.GetValue("password", "") as string;
                if (!string.IsNullOrEmpty(cipherPassword))
                {
                    Password = StringCipher.Decrypt(cipherPassword, "secretphrase");
                }
                else
                {
                    Password = "pdfcompress";
                }
                // Convert.ToInt32 throws on a non-numeric registry value, and the constructor then
                // fails.
                MaxThreads = Convert.ToInt32(rkey.GetValue("MaxThreads", 5));
                ProcessingTimeout = Convert.ToInt32(rkey.GetValue("ProcessingTimeout", 120));
                // A stored string is read as it is. A missing value returns the boxed int 0, which
                // "as string" turns into null.
                _userInterfaceLanguage = rkey.GetValue("language", 0) as string;
                _profile = rkey.GetValue("last-profile", "default") as string;
                _skipLockedFile = true;
            }
            _deleteInFile = false;
            InitClient(ServiceUrl, User, Password);

            DestinationFilePath = "";
            LogFilePath = "";
            _processSubfolders = Overwrite = false;

            Parser(parameters);
        }

        internal void Start()
        {
            // The same global callback is installed again, so any earlier change by other code in
            // the process is overridden before the service is called.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(RemoteCertValidation);
            jobs.NumThreads = MaxThreads;
            jobs.ProcessingTimeout = ProcessingTimeout;
            engineSettings.Clear();

            try
            {
                //load profiles
                var settings = client.GetSettingsCollection();

                if (settings != null)
                {
                    // add profiles to list
                    foreach (var item in settings)
                    {
                        engineSettings.Add(item);
                    }

                    // Falls back to the first service profile only when no profile came from the
                    // registry or the arguments.
                    if (string.IsNullOrWhiteSpace(Profile) && engineSettings.Count > 0)
                    {
                        Profile = engineSettings[0].Name;
                    }

                    // The source is checked before the profile, so when both are missing only the
                    // source error is logged. Each failure path sets the exit code to -1.
                    if (string.IsNullOrWhiteSpace(SourceFilePath))
                    {
                        AddRecordToLog(1, "ERROR", "", "", Profile, Resources.ParameterSRC, Resources.CLStopped, "");
                        ExitStatusCode = -1;
                    }
                    else if (string.IsNullOrWhiteSpace(Profile))
                    {
                        AddRecordToLog(1, "ERROR", "", "", Profile, Resources.ParameterCONFIG, Resources.CLStopped, "");
                        ExitStatusCode = -1;
                    }
                    else
                    {
                        jobs.CreateJobs(SourceFilePath, this.DestinationFilePath, Profile, _processSubfolders, _deleteInFile, _skipLockedFile);
                        jobs.Start();
                        ExitStatusCode = jobs.ExitStatusCode;
                    }
                }
                else
                {
                    AddRecordToLog(1, "ERROR", "", "", Profile, Resources.ConnectionFalied, Resources.CLStopped, "");
                    ExitStatusCode = -1;
                }
            }
            catch (Exception er)
            {
                AddRecordToLog(1, "ERROR", "", "", Profile, Resources.ConnectionFalied + ". " + er.Message, Resources.CLStopped, "");
                ExitStatusCode = -1;
            }
            if (!string.IsNullOrWhiteSpace(LogFilePath))
            {
                SaveToLog();
            }
        }

        /// <summary>
        /// The dispatcher's errors are copied under the dispatcher's own lock, so they follow this
        /// instance's records in the file. An existing file is appended to, and a missing one is
        /// created. Exceptions on the create path are swallowed, while exceptions on the append
        /// path leave Start.
        /// </summary>
        private void SaveToLog()
        {

            lock (jobs.errors)
            {
                errors.AddRange(jobs.errors);
            }

            // For a bare file name this is empty, so no directory is created and the file lands in
            // the current directory.
            string outPutDirectory = Path.GetDirectoryName(LogFilePath);
            if (!string.IsNullOrEmpty(outPutDirectory) && !Directory.Exists(outPutDirectory))
            {
                Directory.CreateDirectory(outPutDirectory);
            }
            if (System.IO.File.Exists(LogFilePath))
            {
                using (StreamWriter streamWriter = new StreamWriter(new FileStream(LogFilePath, FileMode.Append, FileAccess.Write)))
                {
                    lock (errors)
                    {
                        foreach (ErrorRecord r in errors)
                        {
                            streamWriter.WriteLine(r.FullDescription);
                        }
                    }
                    streamWriter.Close();
                }
            }
            else
            {
                try
                {
                    using (StreamWriter streamWriter = new StreamWriter(new FileStream(LogFilePath, FileMode.Create, FileAccess.Write)))
                    {
                        lock (errors)
                        {
                            foreach (ErrorRecord r in errors)
                            {
                                streamWriter.WriteLine(r.FullDescription);
                            }
                        }
                        streamWriter.Close();
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Each argument goes to the first option whose "/name=" appears anywhere in it, matched
        /// case-insensitively, so the order of the checks decides conflicts. Unrecognized arguments
        /// are ignored. For example, "/LANG=de" reaches UserInterfaceLanguage and becomes "DE".
        /// </summary>
        private void Parser(IList<string> parameters)
        {
            if (parameters.Count > 0)
            {
                for (int i = 0; i < parameters.Count; i++)
                {
                    string param = parameters[i];
                    if (param.ToLower().Contains("/src="))
                    {
                        SourceFilePath = param;
                    }
                    else if (param.ToLower().Contains("/dst="))
                    {
                        DestinationFilePath = param;
                    }
                    else if (param.ToLower().Contains("/config="))
                    {
                        Profile = param;
                    }
                    else if (param.ToLower().Contains("/log="))
                    {
                        LogFilePath = param;
                    }
                    else if (param.ToLower().Contains("/lang="))
                    {
                        UserInterfaceLanguage = param;
                    }
                    else if (param.ToLower().Contains("/subfolders="))
                    {
                        SetProcessSubfolders(param);
                    }
                    else if (param.ToLower().Contains("/del="))
                    {
                        SetDeleteInFile(param);
                    }
                    else if (param.ToLower().Contains("/locked="))
                    {
                        SetSkipLockedFile(param);
                    }
                    else if (param.ToLower().Contains("/err="))
                    {
                        ErrorsFolder = param;
                    }
                    else if (param.ToLower().Contains("/overwrite="))
                    {
                        SetOverwrite(param);
                    }
                }
            }
        }

        private static void InitClient(string serviceUrl, string userName, string password)
        {
            try
            {
                if (client == null)
                {
                    // The SSL endpoint configuration is used unless both the user name and the
                    // password are empty, in which case the plain binding is used without
                    // credentials.
                    string endpointName = "basicHttpBindingSSL_IWSTService2";
                    bool haveUserAndPWD = true;

                    if (string.IsNullOrEmpty(userName) && string.IsNullOrEmpty(password))
                    {
                        endpointName = "basicHttpBinding_IWSTService2";
                        haveUserAndPWD = false;
                    }
                    bool useProxy = false;
                    bool bypass = false;
                    string proxyAddress = "";
                    SetupProxy(out useProxy, out proxyAddress, out bypass);
                    client = new ServiceReference1.WSTService2Client(endpointName);
                    // The endpoint address is replaced with the URL from the registry.
                    client.Endpoint.Address = new EndpointAddress(serviceUrl);
                    if (useProxy)
                    {
                        try
                        {
                            BasicHttpBinding binding = client.Endpoint.Binding as BasicHttpBinding;
                            if (binding != null)
                            {
                                // Because useProxy is true here, this turns the default proxy off
                                // and uses the explicit address instead. Errors such as an invalid
                                // proxy URI are ignored, and the binding then keeps its previous
                                // proxy settings.
                                binding.UseDefaultWebProxy = !useProxy;
                                binding.ProxyAddress = new Uri(proxyAddress);
                                binding.BypassProxyOnLocal = bypass;
                            }
                        }
                        catch { }
                    }
                    if (haveUserAndPWD)
                    {
                        client.ClientCredentials.UserName.UserName = userName;
                        client.ClientCredentials.UserName.Password = password;
                    }
                }
            }
            catch (Exception er)
            {
                // On failure the client stays null, and a message box shows the error and stack
                // trace. Start later hits the null client and logs a connection failure.
                client = null;
                MessageBox.Show("Initclient:" + er.Message + "\r\n" + er.StackTrace);
            }
        }

        /// <summary>
        /// Takes the settings from MainForm.GetProxySettings. When proxying is enabled, it installs
        /// a WebProxy as the process-wide WebRequest default, with either default or explicit
        /// credentials. Otherwise it restores the saved system proxy. It also passes enabled,
        /// address and bypass back so that InitClient can configure the binding.
        /// </summary>
        private static void SetupProxy(out bool enabled, out string address, out bool bypass)
        {
            if (defaultWebProxy == null)
                defaultWebProxy = System.Net.WebRequest.DefaultWebProxy;

            bool useDefaultCredentials = false;
            string userName = "";
            string password = "";
            address = "";
            enabled = false;
            bypass = false;

            MainForm.GetProxySettings(out enabled, out address, out useDefaultCredentials,
                                                      out userName, out password, out bypass);
            if (enabled)
            {
                WebProxy proxy = new WebProxy(address);
                proxy.BypassProxyOnLocal = bypass;
                proxy.UseDefaultCredentials = useDefaultCredentials;

                if (!useDefaultCredentials)
                    proxy.Credentials = new NetworkCredential(userName, password);

                System.Net.WebRequest.DefaultWebProxy = proxy;
            }
            else
            {
                System.Net.WebRequest.DefaultWebProxy = defaultWebProxy;
            }
        }
        /// <summary>
        /// Certificates without policy errors are accepted. A certificate with errors is accepted
        /// only when the sender is an HttpWebRequest whose URI is a loopback address, such as a
        /// localhost service URL. All other cases are rejected. This applies to every connection in
        /// the process, because the callback is global.
        /// </summary>
        private static bool RemoteCertValidation(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                return true;
            HttpWebRequest request = sender as HttpWebRequest;
            return request != null && request.RequestUri != null && request.RequestUri.IsLoopback;
        }
        #endregion
    }
}
