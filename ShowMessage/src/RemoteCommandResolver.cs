/*
 * Maps types to and from xsi:type names for DataContractSerializer on each operation of the given
 * endpoints, so types not declared as known can still be written and read. When writing,
 * TryResolveType falls back to the CLR name and namespace and remembers each type under its full
 * name and under the written 'namespace.name' key. When reading, ResolveName tries the built-in
 * resolver first, then those remembered keys, Type.GetType, this assembly and the loaded
 * assemblies. The Type.GetType and loaded-assembly steps keep only types that IsAllowed accepts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel.Description;
using System.Xml;

namespace ShowMessage
{
    public class RemoteCommandResolver : DataContractResolver
    {
        /// <summary>
        /// Keys compare ignoring case. Entries come only from TryResolveType on this same instance,
        /// and each operation gets its own instance, so names written by one operation are unknown
        /// to another.
        /// </summary>
        private ConcurrentDictionary<string, Type> dictionary = new ConcurrentDictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        private Assembly assembly = Assembly.GetExecutingAssembly();

        /// <summary>
        /// An operation without a DataContractSerializerOperationBehavior gets a new one, so every
        /// listed operation ends up using a fresh resolver.
        /// </summary>
        public static void AppendDataContractSerializerOperationBehavior(IEnumerable<ServiceEndpoint> endpoints)
        {
            foreach (ServiceEndpoint endpoint in endpoints)
            {
                foreach (OperationDescription operationDescription in endpoint.Contract.Operations)
                {
                    DataContractSerializerOperationBehavior b = operationDescription.Behaviors.Find<DataContractSerializerOperationBehavior>();
                    if (b == null)
                    {
                        b = new DataContractSerializerOperationBehavior(operationDescription);
                        operationDescription.Behaviors.Add(b);
                    }
                    b.DataContractResolver = new RemoteCommandResolver();
                }
            }
        }

        /// <summary>
        /// Arrays are judged by their element type; besides these simple types, any type declared
        /// in this assembly passes.
        /// </summary>
        private bool IsAllowed(Type type)
        {
            while (type.IsArray)
            {
                type = type.GetElementType();
            }
            return type.IsPrimitive || type.IsEnum ||
                type == typeof(string) || type == typeof(decimal) ||
                type == typeof(DateTime) || type == typeof(TimeSpan) || type == typeof(Guid) ||
                type.Assembly == this.assembly;
        }

        private void AddResult(List<string> results, string resolver, Type result)
        {
            results.Add(string.Format("[{0}]: {1}", resolver, result != null ? result.FullName : "(null)"));
        }

        /// <summary>
        /// Returns null when no step finds a type. Results from the known-type resolver, the
        /// remembered keys and this assembly's own GetType are not checked by IsAllowed.
        /// </summary>
        public override System.Type ResolveName(string typeName, string typeNamespace, System.Type declaredType, DataContractResolver knownTypeResolver)
        {
            Type rv = null;

            string type = "?";
            List<string> results = new List<string>();

            if (knownTypeResolver != null)
            {
                type = knownTypeResolver.GetType().FullName;
                rv = knownTypeResolver.ResolveName(typeName, typeNamespace, declaredType, null);
                AddResult(results, type, rv);
            }

            string key = string.Format("{0}.{1}", typeNamespace, typeName);

            Uri uri = null;
            // A namespace that is an absolute URI is first looked up whole, then cut to the last
            // segment of its path. A namespace path ending in '/ShowMessage' with name
            // 'RemoteCommand' gives key 'ShowMessage.RemoteCommand', a CLR full name for the later
            // steps.
            if (rv == null && Uri.TryCreate(key, UriKind.Absolute, out uri))// URI
            {
                type = string.Format("{0}({1})", this.GetType().FullName, key);
                rv = this.dictionary.ContainsKey(key) ? this.dictionary[key] : null;
                AddResult(results, type, rv);
                key = Path.GetFileName(uri.LocalPath);
            }

            if (rv == null)
            {
                type = this.GetType().FullName;
                rv = this.dictionary.ContainsKey(key) ? this.dictionary[key] : null;
                AddResult(results, type, rv);
            }

            if (rv == null)
            {
                type = typeof(System.Type).FullName;
                rv = System.Type.GetType(key);
                if (rv != null && !IsAllowed(rv))
                {
                    rv = null;
                }
                AddResult(results, type, rv);
            }

            if (rv == null)
            {
                type = assembly.FullName;
                rv = assembly.GetType(key);
                AddResult(results, type, rv);
            }

            if (rv == null)
            {
                // Loaded assemblies are scanned in AppDomain order, and the first allowed match
                // ends the scan; a disallowed match is reset to null and the scan goes on.
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    type = string.Format("[AppDomain]{0}", assembly.FullName);
                    rv = assembly.GetType(key);
                    if (rv != null && !IsAllowed(rv))
                    {
                        rv = null;
                    }
                    AddResult(results, type, rv);
                    if (rv != null)
                    {
                        break;
                    }
                }
            }

            return rv;
        }

        /// <summary>
        /// Always returns true. When the known-type resolver declines, the type is written under
        /// its bare CLR name and namespace, which is empty for a type without one. Both keys are
        /// stored so that a later ResolveName on this instance can map the name back. For a nested
        /// or generic type the two keys differ, since Name lacks the outer type and the type
        /// arguments that FullName carries.
        /// </summary>
        public override bool TryResolveType(System.Type type, System.Type declaredType, DataContractResolver knownTypeResolver, out XmlDictionaryString typeName, out XmlDictionaryString typeNamespace)
        {
            typeName = null;
            typeNamespace = null;

            bool resolved = false;

            if (knownTypeResolver != null)
            {
                resolved = knownTypeResolver.TryResolveType(type, declaredType, null, out typeName, out typeNamespace);
            }

            if (!resolved)
            {
                typeName = new XmlDictionaryString(XmlDictionary.Empty, type.Name, 0);
                typeNamespace = new XmlDictionaryString(XmlDictionary.Empty, type.Namespace ?? string.Empty, 0);
                resolved = true;
            }

            if (resolved)
            {
                if (!this.dictionary.ContainsKey(type.FullName))
                {
                    this.dictionary.TryAdd(type.FullName, type);
                }
                string key = string.Format("{0}.{1}", typeNamespace.Value, typeName.Value);
                if (!this.dictionary.ContainsKey(key))
                {
                    this.dictionary.TryAdd(key, type);
                }
            }
            return resolved;
        }
    }
}
