namespace PDFCompressorCSCL.ServiceReference1
{
    using System.ServiceModel;

    /// <summary>
    /// Mono's WCF client fills its cache of message serializers without a lock, so calls made at
    /// the same time by the dispatcher's worker threads can corrupt it; they go one at a time.
    /// </summary>
    internal class WSTService2Client : ClientBase<IWSTService2>, IWSTService2
    {
        private readonly object _callLock = new object();

        internal WSTService2Client(string endpointConfigurationName) : base(endpointConfigurationName)
        {
        }

        public JobResult UploadJobEx8(string ext, string settingsName, string gfiName, int maxPages, string additionalOutput, string label, int priority, byte[] data)
        {
            lock (_callLock)
                return Channel.UploadJobEx8(ext, settingsName, gfiName, maxPages, additionalOutput, label, priority, data);
        }

        public int GetStatus(string jobGuid)
        {
            lock (_callLock)
                return Channel.GetStatus(jobGuid);
        }

        public byte[] DownloadResult(string jobGuid, int index, bool isPdfProjectFile)
        {
            lock (_callLock)
                return Channel.DownloadResult(jobGuid, index, isPdfProjectFile);
        }

        public string GetServerVersion()
        {
            lock (_callLock)
                return Channel.GetServerVersion();
        }

        public EngineSettings[] GetSettingsCollection()
        {
            lock (_callLock)
                return Channel.GetSettingsCollection();
        }
    }
}
