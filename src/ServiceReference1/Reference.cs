/*
 * Declares the SOAP contract of the remote compression service and the two data contracts it
 * returns. UploadJobEx8 sends a file's bytes and gets back a JobResult. GetStatus and
 * DownloadResult take the job guid that such a result carries.
 */
namespace PDFCompressorCSCL.ServiceReference1
{
    using System.Runtime.Serialization;
    using System.ServiceModel;

    /// <summary>
    /// Name and Namespace must match what the service sends, or DataContractSerializer will not map
    /// its elements onto this type.
    /// </summary>
    [DataContract(Name = "JobResult", Namespace = "http://schemas.datacontract.org/2004/07/PDFCompressorService")]
    internal class JobResult
    {
        [DataMember]
        internal string JobGuid { get; set; }

        [DataMember]
        internal int PageCount { get; set; }
    }

    [DataContract(Name = "EngineSettings", Namespace = "http://schemas.datacontract.org/2004/07/PDFCompressorService")]
    internal class EngineSettings
    {
        [DataMember]
        internal string Name { get; set; }

        [DataMember]
        internal string Description { get; set; }
    }

    /// <summary>
    /// ConfigurationName is the contract name that an endpoint in the application's config file
    /// must give.
    /// </summary>
    [ServiceContract(ConfigurationName = "ServiceReference1.IWSTService2")]
    internal interface IWSTService2
    {
        [OperationContract]
        JobResult UploadJobEx8(string ext, string settingsName, string gfiName, int maxPages, string additionalOutput, string label, int priority, byte[] data);

        [OperationContract]
        int GetStatus(string jobGuid);

        [OperationContract]
        byte[] DownloadResult(string jobGuid, int index, bool isPdfProjectFile);

        [OperationContract]
        string GetServerVersion();

        [OperationContract]
        EngineSettings[] GetSettingsCollection();
    }
}
