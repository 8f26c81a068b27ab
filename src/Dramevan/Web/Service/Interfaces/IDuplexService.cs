/*
 * Duplex WCF contracts: clients send DuplexMessage objects one-way to the service, and the service
 * pushes them back one-way through an asynchronous callback contract. Both sending operations
 * apply the data contract resolver.
 */
using System;
using System.ServiceModel;
using Dramevan.Web.Service.Messages;
using CSharp.Library.Resolver;

namespace Dramevan.Web.Service.Interfaces
{
    [ServiceContract]
    public interface IUniversalDuplexCallbackContract
    {
        [OperationContract(IsOneWay = true, AsyncPattern = true)]
        [ApplyDataContractResolver]
        IAsyncResult BeginSendToClient(DuplexMessage msg, AsyncCallback acb, object state);
        /// <summary>
        /// Under AsyncPattern, this end method pairs with BeginSendToClient and so carries no
        /// OperationContract of its own.
        /// </summary>
        void EndSendToClient(IAsyncResult iar);
    }

    [ServiceContract(Name = "DuplexService",
                     CallbackContract = typeof(IUniversalDuplexCallbackContract))]
    public interface IUniversalDuplexContract
    {
        [OperationContract(IsOneWay = true)]
        [ApplyDataContractResolver]
        void SendToService(DuplexMessage msg);
    }
}
