/*
 * Defines the WCF duplex client for the tips service. Each PAServiceClient method passes its
 * arguments unchanged to the channel that DuplexClientBase opens, then returns the service's
 * answer. Because the client is duplex, every constructor needs an InstanceContext that wraps the
 * object receiving the service's callbacks. The calls that take tokens send the access token,
 * refresh token and account type with each request.
 */
namespace Tordadex.MsiEditor.Wpf.TipsServiceRef {
    using System.Runtime.Serialization;
    using System.ServiceModel;

    // The data contracts of IPAService's GetMsiTables and GetUserPermissions, and the client of the
    // service. Nothing reads their members, so the contracts keep what the service sends in ExtensionData.

    [DataContract(Name="MsiTable", Namespace="http://schemas.datacontract.org/2004/07/PackageAdvicesWpfLib.Entities")]
    public partial class MsiTable : IExtensibleDataObject {
        /// <summary>
        /// Under IExtensibleDataObject, the data contract serializer stores here every member it
        /// receives that the contract does not declare, and writes them out again if the object is
        /// sent back.
        /// </summary>
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Name="Permissions", Namespace="http://schemas.datacontract.org/2004/07/PackageAdvicesWpfLib.Entities")]
    public partial class Permissions : IExtensibleDataObject {
        /// <summary>
        /// Holds the received Permissions members for the same round trip.
        /// </summary>
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// Joins the service contract with IClientChannel, so one channel object can be called and also
    /// opened, closed or aborted like any WCF client channel.
    /// </summary>
    public interface IPAServiceChannel : IPAService, IClientChannel {
    }

    /// <summary>The client of the tips service; its endpoint is the "TipsServiceRef.IPAService" client endpoint of the program's configuration.</summary>
    public partial class PAServiceClient : DuplexClientBase<IPAService>, IPAService {
        public PAServiceClient(InstanceContext callbackInstance) : base(callbackInstance) {
        }

        public PAServiceClient(InstanceContext callbackInstance, string endpointConfigurationName) : base(callbackInstance, endpointConfigurationName) {
        }

        /// <summary>
        /// Each call blocks until the service answers; faults and communication errors come back as
        /// exceptions from Channel.
        /// </summary>
        public FindAdviceResult[] ShowMsiTableTips(string accessToken, string refreshToken, UserAccountType accountType, string applicationCode, string[] msiTableNameList) {
            return Channel.ShowMsiTableTips(accessToken, refreshToken, accountType, applicationCode, msiTableNameList);
        }

        public bool SubmitTableAdvice(string accessToken, string refreshToken, UserAccountType accountType, string applicationCode, string[] msiTableNameList, Advice advice) {
            return Channel.SubmitTableAdvice(accessToken, refreshToken, accountType, applicationCode, msiTableNameList, advice);
        }

        public MsiTable[] GetMsiTables(string accessToken, string refreshToken, UserAccountType accountType) {
            return Channel.GetMsiTables(accessToken, refreshToken, accountType);
        }

        public Permissions GetUserPermissions(string accessToken, string refreshToken, UserAccountType accountType) {
            return Channel.GetUserPermissions(accessToken, refreshToken, accountType);
        }

        public bool Subscribe() {
            return Channel.Subscribe();
        }

        public bool Unsubscribe() {
            return Channel.Unsubscribe();
        }

        public string Ping(string name) {
            return Channel.Ping(name);
        }
    }
}
