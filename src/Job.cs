/*
 * Takes one PDF file through a remote compression service and writes the result to disk.
 * ProcessOneStep runs UploadFile and then DownloadFile, and Status lets repeated calls resume
 * where the last one stopped: a collected job is uploaded, an uploaded job is polled and
 * downloaded, and a downloaded job is cleaned up and finished. All jobs share the static client.
 * Every assignment to Error also counts one attempt, which the dispatcher compares with
 * MaxAttempts to decide on a retry. Code that clears _error directly leaves that count alone. Log
 * records go into Errors under a lock, and the dispatcher later copies them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;

namespace PDFCompressorCSCL
{
    internal class Job
    {
        /// <summary>
        /// The numeric values are not read. Only stopped and finished make the dispatcher drop the
        /// job. Error is always turned into finished, with exit code -1, before DownloadFile
        /// returns.
        /// </summary>
        internal enum jobStatus
        {
            collected = 0,
            stopped = 1,
            uploaded = 2,
            downloaded = 3,
            finished = 4,
            error = 5
        }

        /// <summary>
        /// One service client is shared by every Job and is taken from PdfCompressHelper. While it
        /// is null, UploadFile returns without doing anything and the job stays collected.
        /// </summary>
        internal static ServiceReference1.WSTService2Client client = PdfCompressHelper.client;

        /// <summary>
        /// After a failed step the dispatcher sets this to now plus WaitingTime. GetNextJob ignores
        /// it while CountAttempts is still 0.
        /// </summary>
        internal DateTime AllowedStartTime;

        /// <summary>
        /// Static across all jobs and changed only through Interlocked, so concurrent worker
        /// threads keep it exact. It is raised for the length of each UploadJob call.
        /// </summary>
        private static int _uploadCounter;

        private int _maxAttempts;

        private int _waitingTime;

        private string _error;

        internal List<ErrorRecord> Errors = new List<ErrorRecord>();

        /// <summary>
        /// Each record is stamped with the current time and this job's Id. Errors is locked because
        /// the dispatcher copies it from other worker threads.
        /// </summary>
        private void AddRecordToLog(int typeMessage, string errorKeyword, string shortText, string inFile, string profile, string errorMessage, string action, string endFolder)
        {
            lock (Errors)
            {
                var errorRecord = new ErrorRecord
                {
                    TypeMessage = typeMessage,
                    DateTime = DateTime.Now.ToString(CultureInfo.CurrentCulture),
                    ErrorKeyword = errorKeyword,
                    ShortText = shortText,
                    InFilePath = inFile,
                    Profile = profile,
                    Id = Id,
                    ErrorMessage = errorMessage,
                    Action = action,
                    EndFolderPath = endFolder
                };
                Errors.Add(errorRecord);
            }
        }

        /// <summary>
        /// Stays 0 until GetNextJob first hands the job out.
        /// </summary>
        internal int Id { get; set; }

        /// <summary>
        /// 0 by default, 1 when a locked file is skipped, and -1 once an error status is turned
        /// into finished.
        /// </summary>
        internal int ExitStatusCode { get; set; }

        internal string InputFile { get; set; }

        internal bool DelInFile { get; set; }

        internal bool SkipLockedFile { get; set; }

        /// <summary>
        /// When set, this file is uploaded instead of InputFile, and after a download its whole
        /// containing folder is deleted.
        /// </summary>
        internal string TempFile { get; set; }

        internal string OutputFile { get; set; }

        /// <summary>
        /// Copied from PdfCompressHelper in the constructor. When false, CopyFile writes beside an
        /// existing output under a numbered name instead of replacing it.
        /// </summary>
        internal bool Overwrite { get; set; }

        internal string Profile { get; set; }

        /// <summary>
        /// Set only when the upload returns a GUID with a page count above 0. Otherwise it stays
        /// unset, and GetStatus then yields 0.
        /// </summary>
        internal string JobGuId { get; set; }

        /// <summary>
        /// Counted in seconds, because DownloadFile sleeps 1000 ms per poll.
        /// </summary>
        internal int ProcessingTimeout { get; set; }

        private string Guid { get; set; }

        /// <summary>
        /// A file name that may hold {date}, {time}, {origname}, {origext} or {profile}. When set,
        /// it replaces the output file name at download time.
        /// </summary>
        internal string NewFileName { get; set; }

        /// <summary>
        /// A stored value of 0 or less reads as 1, so every job gets at least one attempt.
        /// </summary>
        internal int MaxAttempts
        {
            get
            {
                if (_maxAttempts > 0)
                    return _maxAttempts;
                return 1;
            }
            set
            {
                _maxAttempts = value;
            }
        }

        /// <summary>
        /// A stored value of 0 or less reads as 10. The dispatcher adds this as seconds to
        /// reschedule a failed job.
        /// </summary>
        internal int WaitingTime
        {
            get
            {
                if (_waitingTime > 0)
                    return _waitingTime;
                return 10;
            }
            set
            {
                _waitingTime = value;
            }
        }

        internal int CountAttempts { get; set; }

        /// <summary>
        /// Each set, even to an empty string, adds one attempt. For example, with MaxAttempts 1 the
        /// first Error = message moves CountAttempts from 0 to 1, and the dispatcher then drops the
        /// job.
        /// </summary>
        internal string Error
        {
            get { return _error; }
            set
            {
                _error = value;
                CountAttempts += 1;
            }
        }

        /// <summary>
        /// The dispatcher sets this inside its lock to claim the job for one worker, and clears it
        /// when it reschedules the job.
        /// </summary>
        internal bool Working { get; set; }

        internal jobStatus Status { get; set; }

        private static void IncrementUploadCounter()
        {
            Interlocked.Increment(ref _uploadCounter);
        }

        private static void DecrementUploadCounter()
        {
            Interlocked.Decrement(ref _uploadCounter);
        }

        /// <summary>
        /// Sets _error directly rather than through Error, so a new job starts with CountAttempts 0
        /// and can be handed out at once.
        /// </summary>
        internal Job(string inputFile, string outputFile, string profile, int maxAttempts, int waitingTime, int processingTimeout, bool delInFile, bool skipLockedFile, string newFileName)
        {
            InputFile = inputFile;
            DelInFile = delInFile;
            OutputFile = outputFile;
            Profile = profile;
            MaxAttempts = maxAttempts;
            WaitingTime = waitingTime;
            ProcessingTimeout = processingTimeout;
            SkipLockedFile = skipLockedFile;
            Overwrite = PdfCompressHelper.Overwrite;
            NewFileName = newFileName;
            Guid = System.Guid.NewGuid().ToString().Trim('{', '}');
            Status = jobStatus.collected;
            Working = false;
            _error = "";
        }

        /// <summary>
        /// Matching ignores case, and each placeholder is looked for in a lowered copy of the path
        /// as passed in. For example, with InputFile C:\in\Scan.PDF, the name {origname}.{origext}
        /// becomes Scan.pdf.
        /// </summary>
        private string GetPathWithoutVariables(string path)
        {
            var lowerPath = path.ToLower();
            if (lowerPath.Contains("{date}"))
                path = Regex.Replace(path, "{date}", DateTime.Now.ToString("yyyy.MM.dd"), RegexOptions.IgnoreCase);

            if (lowerPath.Contains("{time}"))
                path = Regex.Replace(path, "{time}", DateTime.Now.ToString("HH.mm.ss.fff"), RegexOptions.IgnoreCase);

            if (lowerPath.Contains("{origname}"))
                path = Regex.Replace(path, "{origname}", System.IO.Path.GetFileNameWithoutExtension(InputFile), RegexOptions.IgnoreCase);

            if (lowerPath.Contains("{origext}"))
                path = Regex.Replace(path, "{origext}", System.IO.Path.GetExtension(InputFile).ToLower().TrimStart('.'), RegexOptions.IgnoreCase);

            if (lowerPath.Contains("{profile}"))
                path = Regex.Replace(path, "{profile}", Profile, RegexOptions.IgnoreCase);

            return path;
        }

        /// <summary>
        /// Returns false only when the file exists and can be opened for writing. A missing file
        /// also reports true. OpenWrite does not truncate, so the probe leaves the content as it
        /// was.
        /// </summary>
        internal static bool IsLocked(string filePath)
        {
            if (System.IO.File.Exists(filePath))
            {
                try
                {
                    using (var fileStream = System.IO.File.OpenWrite(filePath)) fileStream.Close();
                    return false;
                }
                catch
                {
                    // ignored
                }
            }

            return true;
        }

        private static bool IsFileReadOnly(string filePath)
        {
            var fileInfo = new System.IO.FileInfo(filePath);
            return fileInfo.IsReadOnly;
        }

        /// <summary>
        /// Runs on the calling thread. It swallows every failure and then leaves JobGuId unset.
        /// That shows up later as status 0 from GetStatus.
        /// </summary>
        private void UploadJob(UploadJobData uploadData)
        {
            IncrementUploadCounter();
            try
            {
                // The extension is sent in upper case, and the whole file is read into memory for
                // the call.
                var jobResult = client.UploadJobEx8(uploadData.Ext.ToUpper(), uploadData.SettingsName, uploadData.GfiName, uploadData.MaxPages, uploadData.AdditionalOutput, uploadData.Label, uploadData.Priority, System.IO.File.ReadAllBytes(uploadData.FilePath));


                // A GUID with zero pages is not kept, so such an upload later reads as status 0.
                if (!string.IsNullOrEmpty(jobResult.JobGuid) && jobResult.PageCount > 0)
                    JobGuId = jobResult.JobGuid;
            }
            catch
            {
                // ignored
            }
            finally
            {
                DecrementUploadCounter();
            }
        }

        internal void UploadFile()
        {
            // Any status other than collected returns here, so ProcessOneStep on an uploaded or
            // downloaded job goes straight to DownloadFile.
            if (Status != jobStatus.collected)
                return;
            if (!System.IO.File.Exists(InputFile))
            {
                // Setting Error counts one attempt. The stopped status makes the dispatcher drop
                // the job and set its own exit code to -1.
                Error = PDFCompressorCSCL.Properties.Resources.FileNotExist;
                Status = jobStatus.stopped;
                return;
            }
            // The read-only flag is cleared so that the write probe in IsLocked and a later delete
            // can succeed. If clearing fails, the lock check below decides.
            if (IsFileReadOnly(InputFile))
            {
                try
                {
                    System.IO.File.SetAttributes(InputFile, System.IO.FileAttributes.Normal);
                }
                catch
                {
                }
            }

            // The marker sits beside the input as name.pdf.lock. When a marker exists, AddJobs and
            // AddFilesToList skip that input in later runs.
            var tempLockFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(InputFile), System.IO.Path.GetFileName(InputFile) + ".lock");

            if (IsLocked(InputFile))
            {
                if (SkipLockedFile)
                {
                    try
                    {
                        if (!System.IO.File.Exists(tempLockFile))
                            System.IO.File.Create(tempLockFile).Dispose();
                    }
                    catch
                    {
                    }

                    // The job finishes with code 1. The dispatcher keeps that code only while its
                    // own code is still 0.
                    ExitStatusCode = 1;
                    Status = jobStatus.finished;
                    AddRecordToLog(2, "ERROR", PDFCompressorCSCL.Properties.Resources.FileIsBlocked, InputFile, Profile, "Ok", PDFCompressorCSCL.Properties.Resources.LockFileIsCreated, "");
                    return;
                }
                // No Error is set and the status stays collected, so CountAttempts does not grow.
                // GetNextJob hands the job out again at once, and this pause spaces the retries
                // until the file is free.
                Thread.Sleep(100);
                return;
            }

            if (client == null)
                return;
            try
            {
                // The temp copy is uploaded when one exists. The label is its file name.
                var tempFile = !string.IsNullOrWhiteSpace(TempFile) ? TempFile : InputFile;

                var maxPages = -1;
                var fileName = System.IO.Path.GetFileName(tempFile);
                var ext = System.IO.Path.GetExtension(tempFile).ToLower().TrimStart('.');

                UploadJobData uploadData = new UploadJobData
                {
                    Ext = ext,
                    SettingsName = Profile,
                    MaxPages = maxPages,
                    Label = fileName,
                    FilePath = tempFile,
                    Priority = 5,
                    GfiName = ""
                };

                UploadJob(uploadData);

                // Checking the status right after the upload confirms that the service accepted
                // the job. A missing GUID also gives 0 here.
                var statusCode = GetStatus();
                if (statusCode == 0)
                {
                    Error = PDFCompressorCSCL.Properties.Resources.strConnectionFailed;
                    Status = jobStatus.stopped;
                    return;
                }
                // Codes 1 to 5 count as accepted. _error is cleared directly so the attempt count
                // stays as it was. Codes of 6 or more leave the job collected with no new error,
                // so the next step uploads it again.
                if (statusCode > 0 && statusCode < 6)
                {
                    _error = string.Empty;
                    AddRecordToLog(2, "EVENT", PDFCompressorCSCL.Properties.Resources.eventUploaded, InputFile, Profile, "Ok", "", "");
                    Status = jobStatus.uploaded;
                }
            }
            catch (Exception e)
            {
                // The exception counts one attempt, and the job stays collected for a retry.
                Error = e.Message;
            }

        }

        /// <summary>
        /// The three blocks below are each guarded by Status and run in order, so one call can
        /// download, clean up and finish a job.
        /// </summary>
        internal void DownloadFile()
        {
            if (Status == jobStatus.uploaded)
            {
                var statusCode = GetStatus();

                // Polls once per second while the code is between 1 and 3. For example, with
                // ProcessingTimeout 120 there are at most 121 waits. The loop ends early on 0 or
                // on any code of 4 or more.
                for (var i = 0; (i) <= ProcessingTimeout && (statusCode != 0 && statusCode < 4); i++)
                {
                    Thread.Sleep(1000);
                    statusCode = GetStatus();
                }
                // Only code 4 leads to a download.
                if (statusCode == 4)
                {
                    var bytesData = client.DownloadResult(JobGuId, 0, false);

                    // An empty result counts one attempt. The status stays uploaded, so the next
                    // step polls and downloads again.
                    if (bytesData == null || bytesData.Length == 0)
                    {
                        Error = PDFCompressorCSCL.Properties.Resources.DownloadFailed;
                        return;
                    }
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(NewFileName))
                        {
                           
                            // The new name goes into the output's current folder, with its
                            // placeholders expanded.
                            OutputFile = GetPathWithoutVariables(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(OutputFile), NewFileName));
                        }
                      
                        var dir = System.IO.Path.GetDirectoryName(OutputFile);

                         if (!System.IO.Directory.Exists(dir))
                             System.IO.Directory.CreateDirectory(dir);

                        // The check runs before the write, so the overwrite event is logged only
                        // when an existing file was replaced.
                        var isFileExist = System.IO.File.Exists(OutputFile);
                        
                        CopyFile(bytesData, OutputFile, Overwrite);
                        // The status is set to downloaded here so that the cleanup block below
                        // runs in this same call.
                        Status = jobStatus.downloaded;
                        _error = string.Empty;
                        AddRecordToLog(2, "EVENT", PDFCompressorCSCL.Properties.Resources.eventDownload, InputFile, Profile, "Ok", "", System.IO.Path.GetDirectoryName(OutputFile));
                        if (isFileExist && Overwrite )
                        {
                            AddRecordToLog(2, "EVENT", PDFCompressorCSCL.Properties.Resources.FileIsOverwritten, InputFile, Profile, "Ok", "", System.IO.Path.GetDirectoryName(OutputFile));
                        }
                    }
                    catch (Exception e)
                    {
                        Error = e.Message;
                    }
                }
                else if (statusCode == 0)
                {
                    // A 0 after a successful upload means the status could not be read.
                    AddRecordToLog(1, "ERROR", "", InputFile, Profile, PDFCompressorCSCL.Properties.Resources.strConnectionFailed, "", "");
                    Status = jobStatus.error;
                    Thread.Sleep(500);
                    return;
                }
                else if (statusCode >= 6)
                {
                    AddRecordToLog(1, "ERROR", "", InputFile, Profile, PDFCompressorCSCL.Properties.Resources.ErrorCompressing, "", "");
                    Status = jobStatus.error;
                }
                else
                {
                    // Reached when a code of 1 to 3 is still pending at the end of the wait, and
                    // also for code 5, which leaves the loop without being 4.
                    AddRecordToLog(1, "ERROR", "", InputFile, Profile, PDFCompressorCSCL.Properties.Resources.TimeLimitExceeded, "", "");
                    Status = jobStatus.error;
                    return;
                }
            }

            if (Status == jobStatus.downloaded)
            {
                try
                {
                    // Delete Temporary Directory
                    if (!string.IsNullOrWhiteSpace(TempFile) && System.IO.File.Exists(TempFile))
                    {
                        // The entire folder that holds TempFile is deleted recursively, not just
                        // the file.
                        var dir = System.IO.Path.GetDirectoryName(TempFile);

                        if (System.IO.Directory.Exists(dir))
                        {
                            System.IO.Directory.Delete(dir, true);
                            AddRecordToLog(2, "EVENT", PDFCompressorCSCL.Properties.Resources.eventDeleted, InputFile, Profile, "Ok", "", dir);
                        }
                    }
                    // Delete In File
                    if (InputFile.ToUpper() != OutputFile.ToUpper()|| !Overwrite)
                    {
                        if (DelInFile)
                        {
                            System.IO.File.Delete(InputFile);
                            AddRecordToLog(2, "EVENT", PDFCompressorCSCL.Properties.Resources.eventDeleted, InputFile, Profile, "Ok", "", "");
                        }
                    }

                    // Finishing resets the attempt count and clears _error without counting.
                    Status = jobStatus.finished;
                    _error = string.Empty;
                    CountAttempts = 0;
                }
                catch (Exception e)
                {
                    // The status stays downloaded. The next step skips upload and download and
                    // retries only this cleanup.
                    Error = e.Message;
                }
            }

            if (Status == jobStatus.error)
            {
                Status = jobStatus.finished;
                ExitStatusCode = -1;
            }

        }

        /// <summary>
        /// When overwrite is off and the target exists, the first free numbered name is used. For
        /// example, if out.pdf and out_1.pdf both exist, the data goes to out_2.pdf.
        /// </summary>
        private void CopyFile(byte[] data, string outFile, bool overwrite = true)
        {
            var dir = System.IO.Path.GetDirectoryName(outFile);
            if (!System.IO.Directory.Exists(dir))
            {
                // A failure to create the folder is ignored here. WriteAllBytes then throws into
                // DownloadFile's catch, which records the message as Error.
                try
                {
                    System.IO.Directory.CreateDirectory(dir);
                }
                catch
                {
                }
            }
            if (!overwrite)
            {
                if (System.IO.File.Exists(outFile))
                {

                    var number = 0;
                    string tempOut;
                    do
                    {
                        number++;
                        tempOut = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(outFile), System.IO.Path.GetFileNameWithoutExtension(outFile) + "_" + number + System.IO.Path.GetExtension(outFile));
                    } while (System.IO.File.Exists(tempOut));
                    outFile = tempOut;
                }

                if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(outFile)))
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(outFile));

            }

            System.IO.File.WriteAllBytes(outFile, data);
        }

        /// <summary>
        /// Upload comes before download, so a fresh job can go from collected to finished in a
        /// single call. Later calls resume from the current Status.
        /// </summary>
        internal void ProcessOneStep()
        {
            UploadFile();
            DownloadFile();
        }

        /// <summary>
        /// Any exception from the service call maps to 0, and every caller reads 0 as failure.
        /// </summary>
        private int GetStatus()
        {
            try
            {
                return client.GetStatus(JobGuId);
            }
            catch
            {
                return 0;
            }
        }


        private delegate void AddJobSyncDelegate(ServiceReference1.JobResult jobResult);

        /// <summary>
        /// Holds the arguments for UploadJobEx8. The constructor fills empty strings and priority
        /// 5, and UploadFile sets the rest except AdditionalOutput.
        /// </summary>
        private class UploadJobData
        {
            internal string Ext { get; set; }

            internal string SettingsName { get; set; }

            internal int MaxPages { get; set; }

            internal string AdditionalOutput { get; set; }

            internal string Label { get; set; }

            internal string FilePath { get; set; }

            internal int Priority { get; set; }

            internal string GfiName { get; set; }

            internal UploadJobData()
            {
                Ext = "";
                SettingsName = "";
                AdditionalOutput = "";
                Priority = 5;
                GfiName = "";
            }
        }
    }
}
