namespace PDFCompressorCSCL.ServiceReference1
{
    using System.ServiceModel;

    internal class WSTService2Client : ClientBase<IWSTService2>, IWSTService2
    {
        internal WSTService2Client(string endpointConfigurationName) : base(endpointConfigurationName)
        {
        }

        public JobResult UploadJobEx8(string ext, string settingsName, string gfiName, int maxPages, string additionalOutput, string label, int priority, byte[] data)
        {
            return Channel.UploadJobEx8(ext, settingsName, gfiName, maxPages, additionalOutput, label, priority, data);
        }

        public int GetStatus(string jobGuid)
        {
            return Channel.GetStatus(jobGuid);
        }

        public byte[] DownloadResult(string jobGuid, int index, bool isPdfProjectFile)
        {
            return Channel.DownloadResult(jobGuid, index, isPdfProjectFile);
        }

        public string GetServerVersion()
        {
            return Channel.GetServerVersion();
        }

        public EngineSettings[] GetSettingsCollection()
        {
            return Channel.GetSettingsCollection();
        }
    }
}
