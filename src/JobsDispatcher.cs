/*
 * Turns a source argument into compression jobs and runs them on worker threads until none remain.
 * CreateJobs accepts a single PDF, a folder, a wildcard mask, or a .txt list of source;destination
 * lines, and stores one Job per input path in a dictionary. Start restores the last job ID from
 * the registry, starts a thread that probes the service connection, and then runs NumThreads
 * workers. Each worker claims a job through GetNextJob, runs one step, and then removes the job or
 * reschedules it after WaitingTime seconds. ShouldStop is a shared flag that ends every loop.
 * ExitStatusCode and errors gather the outcome across all jobs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using PDFCompressorCSCL.Properties;

namespace PDFCompressorCSCL
{
    internal class JobsDispatcher
    {
        /// <summary>
        /// Keyed by input path, so the same file listed twice yields one job. Every access takes a
        /// lock on this dictionary.
        /// </summary>
        private Dictionary<string, Job> jobs = new Dictionary<string, Job>();

        /// <summary>
        /// Collects the dispatcher's own records plus the records copied from each job when it
        /// leaves the dictionary. Writers lock the list.
        /// </summary>
        internal List<ErrorRecord> errors = new List<ErrorRecord>();

        /// <summary>
        /// Set by the probe when the connection is lost, or by a worker once the dictionary is
        /// empty. Every worker and the probe leave their loops at the next check.
        /// </summary>
        internal bool ShouldStop;

        private int _numThreads;

        private int _processingTimeout;

        /// <summary>
        /// 0 means success and -1 means failure, and a job may contribute another code such as 1.
        /// It is a field so that Interlocked can take it by reference.
        /// </summary>
        internal int ExitStatusCode;

        /// <summary>
        /// Used for folder sources without a wildcard, so only PDF files are picked up.
        /// </summary>
        private string[] filters = new[] { "*.pdf" };

        /// <summary>
        /// A stored value of 0 or less reads as one worker thread.
        /// </summary>
        internal int NumThreads
        {
            get
            {
                if (_numThreads > 0)
                    return _numThreads;
                return 1;
            }
            set
            {
                _numThreads = value;
            }
        }

        /// <summary>
        /// A stored value of 0 or less reads as 120. Each new Job gets this value as its number of
        /// one-second polls.
        /// </summary>
        internal int ProcessingTimeout
        {
            get
            {
                if (_processingTimeout > 0)
                    return _processingTimeout;
                return 120;
            }
            set
            {
                _processingTimeout = value;
            }
        }

        /// <summary>
        /// Unlike the Job version, these records carry no job Id.
        /// </summary>
        private void AddRecordToLog(int typeMessage, string errorKeyword, string shortText, string inFile, string profile, string errorMessage, string action, string endFolder)
        {
            lock (errors)
            {
                var errorRecord = new ErrorRecord
                {
                    TypeMessage = typeMessage,
                    DateTime = DateTime.Now.ToString(CultureInfo.CurrentCulture),
                    ErrorKeyword = errorKeyword,
                    InFilePath = inFile,
                    Profile = profile,
                    ShortText = shortText,
                    ErrorMessage = errorMessage,
                    Action = action,
                    EndFolderPath = endFolder
                };
                errors.Add(errorRecord);
            }
        }

        /// <summary>
        /// Copies every record of the job into the dispatcher's list. With addJobError set, it
        /// first appends a record built from job.Error, which is how a stopped job's reason gets
        /// logged.
        /// </summary>
        private void AddError(Job job, bool addJobError)
        {
            if (addJobError)
            {
                var errorRecord = new ErrorRecord
                {
                    TypeMessage = 1,
                    DateTime = DateTime.Now.ToString(CultureInfo.CurrentCulture),
                    ErrorKeyword = "ERROR",
                    InFilePath = job.InputFile,
                    Id = job.Id,
                    Profile = job.Profile,
                    ErrorMessage = job.Error,
                    Action = "",
                    EndFolderPath = ""
                };

                lock (job.Errors)
                    job.Errors.Add(errorRecord);
            }
            foreach (var error in job.Errors)
                lock (errors)
                    errors.Add(error);
        }

        /// <summary>
        /// A job is eligible when no worker holds it, it has attempts left, and it has either never
        /// failed (CountAttempts 0, so it starts at once) or its retry time has passed. With
        /// CreateJobs' limit of 1, only jobs still at 0 attempts qualify. Claiming inside the lock
        /// means two workers never get the same job. A null result does not mean the dictionary is
        /// empty.
        /// </summary>
        internal Job GetNextJob()
        {
            lock (jobs)
            {
                foreach (var item in jobs.Values)
                    if (!item.Working && ((item.CountAttempts > 0 && item.AllowedStartTime <= DateTime.Now) || item.CountAttempts == 0) && item.CountAttempts < item.MaxAttempts)
                    {
                        // A job gets its Id the first time it is handed out. It takes the shared
                        // ProcessId.Id, which is read from the registry in Start and saved back in
                        // RunWorkers.
                        if (item.Id == 0)
                            item.Id = ProcessId.Id;
                        item.Working = true;
                        return item;
                    }
            }
            return null;
        }

        /// <summary>
        /// Removes by InputFile, the same key CreateJobs used.
        /// </summary>
        internal void RemoveJob(Job job)
        {
            lock (jobs)
                jobs.Remove(job.InputFile);
        }

        /// <summary>
        /// The connection probe starts first, so it watches the service while the workers run.
        /// RunWorkers then blocks until every worker has ended.
        /// </summary>
        internal void Start()
        {
            // Job ids continue from the value the previous run saved at the end of RunWorkers.
            using (var key = Registry.CurrentUser.CreateSubKey(Resources.RegistryKey + Resources.AppName))
            {
                // If the key does not exist, Registry.CurrentUser.CreateSubKey will create and return it. 
                if (key != null)
                    // Reading a value and giving a default value if it doesn't exist
                    ProcessId.Id = Convert.ToInt32(key.GetValue("LastJobID", 1));
            }
            var probe = new System.Threading.Thread(TestingConnection);

            // Copying the cultures makes resource strings and date formatting on the probe thread
            // match the calling thread.
            probe.CurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            probe.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
            probe.Start();
            RunWorkers();
        }

        /// <summary>
        /// Polls the server every 300 ms. The first failed call stops every worker, logs the loss
        /// and sets -1. The probe ends without logging once the workers set ShouldStop.
        /// </summary>
        private void TestingConnection()
        {
            while (true)
            {
                if (ShouldStop)
                    break;
                if (!IsConnect())
                {
                    ShouldStop = true;
                    AddRecordToLog(1, "ERROR", "", "", "", Resources.ConnectionFalied, "", "");
                    ExitStatusCode = -1;
                    return;
                }
                System.Threading.Thread.Sleep(300);
            }
        }

        /// <summary>
        /// Any exception from GetServerVersion counts as a lost connection.
        /// </summary>
        protected bool IsConnect()
        {
            try
            {
                Job.client.GetServerVersion();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks every 500 ms whether any worker is still alive, and returns only after all have
        /// ended. The shared ProcessId.Id is then written back so the next run continues from it.
        /// </summary>
        private void RunWorkers()
        {
            var threads = new Thread[NumThreads];

            for (var i = 0; i < NumThreads; ++i)
            {
                threads[i] = new Thread(ProcessJobs)
                {
                    CurrentCulture = Thread.CurrentThread.CurrentCulture,
                    CurrentUICulture = Thread.CurrentThread.CurrentUICulture
                };
                threads[i].Start();
            }

            while (true)
            {
                var allEnded = true;
                for (var i = 0; i < NumThreads; ++i)
                {
                    if (!threads[i].IsAlive) continue;
                    allEnded = false;
                    break;
                }
                if (allEnded)
                    break;
                Thread.Sleep(500);
            }
            using (var key = Registry.CurrentUser.CreateSubKey(Resources.RegistryKey + Resources.AppName))
            {
                key.SetValue("LastJobID", ProcessId.Id);
            }
        }

        /// <summary>
        /// Chooses a path by the source's extension: an empty extension, .pdf or .* goes straight
        /// to AddJobs, .txt is read as a list, and anything else is logged as a bad parameter with
        /// -1. For example, C:\in is treated as a folder and C:\in\*.pdf as a mask. New jobs get
        /// one attempt and a 5-second wait.
        /// </summary>
        internal void CreateJobs(string sourceFilePath, string destinationFilePath, string profile, bool processSubfolders, bool delInFile, bool skipLockedFile)
        {
            var src = sourceFilePath;
            var dst = destinationFilePath;
            const int maxAttempts = 1;
            const int waitingTime = 5;

            var tempListFiles = new List<Job>();

            var ext = String.Empty;
            try
            {
                ext = Path.GetExtension(src);
            }
            catch
            {
                AddRecordToLog(1, "ERROR", "", "", profile, Resources.ParameterSRC, "", "");
                ExitStatusCode = -1;
            }
            if (ext.ToUpper() == "" || ext.ToUpper() == ".PDF" || ext == ".*")
            {
                // одиночный файл или группа с маской              
                AddJobs(ref tempListFiles, ext, src, dst, processSubfolders, maxAttempts, waitingTime, profile, delInFile, skipLockedFile);
            }
            else if (ext.ToUpper() == ".TXT")
            {
                if (File.Exists(src))
                {
                    try
                    {

                        // Blank lines are skipped. In a line with a semicolon, only the first two
                        // fields are used, as source and destination. A line without one gets an
                        // empty destination, so its output goes next to the input.
                        foreach (var line in File.ReadLines(src))
                        {
                            if (String.IsNullOrWhiteSpace(line))
                                continue;
                            if (line.Contains(";"))
                            {
                                var words = line.Split(';');
                                src = words[0];
                                dst = words[1];
                                ext = Path.GetExtension(src);
                                AddJobs(ref tempListFiles, ext, src, dst, processSubfolders, maxAttempts, waitingTime, profile, delInFile, skipLockedFile);
                            }
                            else
                            {
                                ext = Path.GetExtension(line);
                                AddJobs(ref tempListFiles, ext, line, "", processSubfolders, maxAttempts, waitingTime, profile, delInFile, skipLockedFile);
                            }

                        }
                    }
                    catch
                    {
                        AddRecordToLog(1, "ERROR", "", "", profile, Resources.ParameterSRC, "", "");
                        ExitStatusCode = -1;
                    }
                }
                else
                {
                    AddRecordToLog(1, "ERROR", "", src, profile, Resources.FileNotExist, "", "");
                    ExitStatusCode = -1;
                }

            }
            else
            {
                AddRecordToLog(1, "ERROR", "", src, profile, Resources.ParameterSRC, "", "");
                ExitStatusCode = -1;
            }

            // Jobs are merged only after the whole source has been read, each under the dictionary
            // lock.
            foreach (var item in tempListFiles)
                lock (jobs)
                    try
                    {
                        jobs.Add(item.InputFile, item);
                    }
                    catch (ArgumentException)
                    {

                        // Add throws when the input path is already present, and the existing job
                        // is then reset. Error is set before CountAttempts is zeroed, because the
                        // Error setter adds an attempt that the next line undoes.
                        jobs[item.InputFile].Error = "";
                        jobs[item.InputFile].CountAttempts = 0;
                        jobs[item.InputFile].Status = Job.jobStatus.collected;
                    }

        }

        /// <summary>
        /// Handles one source. A plain .pdf path becomes one job, while a folder or any path with *
        /// or ? is expanded through AddFilesToList. Inputs with a .lock marker beside them are
        /// logged and skipped.
        /// </summary>
        private void AddJobs(ref List<Job> tempListFiles, string ext, string inPath, string outPath, bool processSubfolders, int maxAttempts, int waitingTime, string profile, bool delInFile, bool skipLockedFile)
        {

            var newFileName = string.Empty;
            var isWildcard = false;

            if (inPath.Contains("*") || inPath.Contains("?"))
                isWildcard = true;
            if (ext.ToUpper() == ".PDF" && !isWildcard)
            {
                if (string.IsNullOrWhiteSpace(outPath))
                {
                    // Replacing the lowered extension with .pdf leaves a path ending in .pdf or
                    // .PDF unchanged, so the output goes to the input's own path. That path is
                    // then either overwritten or given a numbered name by CopyFile.
                    outPath = inPath.Replace(System.IO.Path.GetExtension(inPath).ToLower(), ".pdf");
                }
                else
                {
                    // A destination without a .pdf or .{origext} extension is treated as a folder.
                    // For example, D:\out with input a.pdf becomes D:\out\a.pdf and NewFileName
                    // a.pdf, while D:\out\{origname}_small.pdf is kept and its name becomes
                    // NewFileName.
                    if (Path.GetExtension(outPath).ToLower() != ".pdf" && Path.GetExtension(outPath).ToLower() != ".{origext}")
                        outPath = Path.Combine(outPath, Path.GetFileName(inPath));

                    if (!outPath.Contains("*") && !outPath.Contains("?"))
                        newFileName = Path.GetFileName(outPath);


                }
                // A masked destination such as D:\out\*.pdf keeps only its folder and takes the
                // input's file name, giving D:\out\a.pdf.
                if (outPath.Contains("*") || outPath.Contains("?"))
                    outPath = Path.Combine(Path.GetDirectoryName(outPath), Path.GetFileName(inPath));

                if (!File.Exists(Path.Combine(Path.GetDirectoryName(inPath), Path.GetFileName(inPath) + ".lock")))
                {
                    var item = new Job(inPath, outPath, profile, maxAttempts, waitingTime, ProcessingTimeout, delInFile, skipLockedFile, newFileName);
                    try
                    {
                        tempListFiles.Add(item);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    AddRecordToLog(1, "ERROR", Resources.LockIsExist, inPath, profile, "", Resources.FileIsSkipped, "");
                }
            }
            else if (ext.ToUpper() == "" | isWildcard)
            {
                // A destination with an extension is split into a folder and a file name, and the
                // name is passed on as NewFileName for every matched file.
                if (!String.IsNullOrWhiteSpace( Path.GetExtension(outPath)))
                {
                    newFileName = Path.GetFileName(outPath);
                    outPath = Path.GetDirectoryName(outPath);
                }
                    
                var currentFilters = filters;
                // For a mask such as C:\in\scan*.pdf, the only filter is scan*.pdf, searched in
                // C:\in.
                if (isWildcard)
                    currentFilters = new[] { Path.GetFileName(inPath) };
                foreach (var filter in currentFilters)
                {
                    AddFilesToList(ref tempListFiles, inPath, outPath, processSubfolders, maxAttempts, waitingTime, profile, filter, delInFile, skipLockedFile, isWildcard, newFileName);
                }
            }



        }

        /// <summary>
        /// Makes one job per file matching the filter. With subfolders on, the folder structure is
        /// kept by swapping the inFolder prefix (a wildcard's folder part) for outFolder. The output
        /// name always gets the .pdf extension.
        /// </summary>
        private void AddFilesToList(ref List<Job> list, string inFolder, string outFolder, bool subfolders, int maxAttempts, int waitingTime, string profile, string filter, bool delInFile, bool skipLockedFile, bool isWildcard, string newFileName)
        {

            string[] files = null;
            try
            {
                // A folder that cannot be searched is logged with -1 and adds no jobs.
                files = Directory.GetFiles(isWildcard ? Path.GetDirectoryName(inFolder) : inFolder, filter, subfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            }
            catch
            {
                AddRecordToLog(1, "ERROR", "", inFolder, profile, Resources.FileNotExist, "", "");
                ExitStatusCode = -1;
            }

            if (files != null)
            {
                foreach (var src in files)
                {
                    var dst = outFolder;
                    // With no output folder each result goes beside its source. With subfolders
                    // on, the source root is swapped for the output folder: for example,
                    // C:\in\a\b.pdf with C:\in and D:\out gives D:\out\a. With subfolders off, all
                    // results go flat into the output folder.
                    if (string.IsNullOrWhiteSpace(outFolder))
                        dst = Path.GetDirectoryName(src);
                    else if (subfolders)
                        dst = Path.GetDirectoryName(src.Replace(isWildcard ? Path.GetDirectoryName(inFolder) : inFolder, outFolder));

                    if (!File.Exists(Path.Combine(Path.GetDirectoryName(src), Path.GetFileName(src) + ".lock")))
                    {
                        // Корректировка расширения на pdf для аудита файлов

                        var outFileName = Path.GetFileNameWithoutExtension(src) + ".pdf";

                        var item = new Job(src, Path.Combine(dst, outFileName), profile, maxAttempts, waitingTime, ProcessingTimeout, delInFile, skipLockedFile, newFileName);
                        try
                        {
                            list.Add(item);
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        AddRecordToLog(1, "ERROR", Resources.LockIsExist, src, profile, "", Resources.FileIsSkipped, "");
                    }



                }
            }
        }

        /// <summary>
        /// Each worker loops until ShouldStop. When no job is eligible but the dictionary is not
        /// empty, because other jobs are claimed or waiting out their retry time, it loops again at
        /// once. The first worker that finds the dictionary empty stops everyone.
        /// </summary>
        private void ProcessJobs()
        {
            while (true)
            {
                if (ShouldStop)
                    break;

                var  job = GetNextJob();
                if (job == null)
                {
                    lock (jobs)
                    {
                        if (jobs.Count == 0)
                        {
                            ShouldStop = true;
                            break;
                        }
                    }
                    continue;
                }

                job.ProcessOneStep();
                if (job.Status == Job.jobStatus.stopped)
                {
                    // A stopped job always makes the run fail, regardless of the job's own code.
                    ExitStatusCode = -1;
                }

                if (job.Status == Job.jobStatus.stopped || job.Status == Job.jobStatus.finished)
                {
                    // -1 always wins. Otherwise the first nonzero code from a job (for example 1
                    // for a skipped locked file) is kept: it is set only while the code is still 0,
                    // in one step, so a -1 from another worker is not overwritten.
                    if (job.ExitStatusCode == -1)
                        ExitStatusCode = -1;
                    else
                        Interlocked.CompareExchange(ref ExitStatusCode, job.ExitStatusCode, 0);
                    // Stopped jobs also log their Error as a record. Finished jobs pass on only
                    // the records they already hold.
                    AddError(job, job.Status == Job.jobStatus.stopped);
                    RemoveJob(job);
                }
                else
                {

                    // Attempts are used up, so the job is dropped with -1, and its message is
                    // logged if it has one.
                    if (job.CountAttempts >= job.MaxAttempts)
                    {
                        ExitStatusCode = -1;
                        if (!string.IsNullOrWhiteSpace(job.Error))
                            AddError(job, true);
                        RemoveJob(job);
                    }
                    else if (job.CountAttempts < job.MaxAttempts)
                    {
                        lock (jobs)
                        {
                            // Reschedules the job. For example, with WaitingTime 5 and 1 of 2
                            // attempts used, it becomes eligible again 5 seconds from now. A job
                            // still at 0 attempts, such as one waiting on a locked file, is handed
                            // out again immediately.
                            jobs[job.InputFile].AllowedStartTime = DateTime.Now.AddSeconds(job.WaitingTime);
                            jobs[job.InputFile].CountAttempts = job.CountAttempts;
                        }
                        // Releasing the claim last lets GetNextJob see the new retry time together
                        // with the cleared flag.
                        job.Working = false;
                    }
                    job = null;
                }
            }
        }

        private delegate string[] GetJobGuidsSyncDelegate();

        private class JobStatusData
        {
            internal string Status { get; set; }

            internal string Error { get; set; }
        }
    }
}
