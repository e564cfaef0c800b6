// Stand-in for the part of WCF's DataContractSerializerOperationBehavior that Mono lacks: Mono's
// creates its serializers without the behavior's DataContractResolver (and drops the known types
// of synchronous operations), so RemoteCommandResolver would never be asked. Compiled into
// ShowMessage; the agent and its client put it in place before they set the resolver.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel.Description;
using System.Xml;

namespace ShowMessage
{
    public class ResolverDataContractSerializerOperationBehavior : DataContractSerializerOperationBehavior
    {
        public ResolverDataContractSerializerOperationBehavior(OperationDescription operation) : base(operation)
        {
        }

        /// <summary>
        /// Puts this behavior in place of each operation's own.
        /// </summary>
        public static void Replace(IEnumerable<ServiceEndpoint> endpoints)
        {
            foreach (ServiceEndpoint endpoint in endpoints)
            {
                foreach (OperationDescription operation in endpoint.Contract.Operations)
                {
                    operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                    operation.Behaviors.Add(new ResolverDataContractSerializerOperationBehavior(operation));
                }
            }
        }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            return new DataContractSerializer(type, name, ns, knownTypes, MaxItemsInObjectGraph, IgnoreExtensionDataObject, false, DataContractSurrogate, DataContractResolver);
        }

        public override XmlObjectSerializer CreateSerializer(Type type, XmlDictionaryString name, XmlDictionaryString ns, IList<Type> knownTypes)
        {
            return new DataContractSerializer(type, name, ns, knownTypes, MaxItemsInObjectGraph, IgnoreExtensionDataObject, false, DataContractSurrogate, DataContractResolver);
        }
    }
}
