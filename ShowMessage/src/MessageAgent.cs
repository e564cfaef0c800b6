using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.ServiceModel;
using System.Threading;

namespace ShowMessage
{
    /// <summary>
    /// Writes, checks, starts and runs the message agent, the program that shows messages for
    /// other processes.
    /// </summary>
    public static class MessageAgent
    {
        private const string ProgramTypeName = "ShowMessage.MessageAgentProgram";
        private const string InstallerTypeName = "ShowMessage.MessageAgentProgramInstaller";

        /// <summary>
        /// The address that an agent started without one listens at.
        /// </summary>
        public static readonly Uri DefaultUri = new Uri("net.tcp://localhost:8733/MessageAgent");

        private static readonly TraceSource Trace = new TraceSource("MessageAgent", SourceLevels.All);

        /// <summary>
        /// MessageAgent.exe beside ShowMessage.dll.
        /// </summary>
        public static string DefaultExePath
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(MessageAgent).Assembly.Location), "MessageAgent.exe"); }
        }

        /// <summary>
        /// Writes the agent file: a program whose entry point loads this assembly and runs the
        /// agent, and whose installer starts it at logon.
        /// </summary>
        public static void Create(string path, PEFileKinds kind)
        {
            path = Path.GetFullPath(path);
            string fileName = Path.GetFileName(path);
            AssemblyName name = new AssemblyName(Path.GetFileNameWithoutExtension(path));
            AssemblyBuilder assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, Path.GetDirectoryName(path));
            ModuleBuilder module = assembly.DefineDynamicModule(fileName, fileName);

            // static void Main(string[] args) { Assembly.LoadFrom(<this assembly>).GetType("ShowMessage.MessageAgent").GetMethod("Run").Invoke(null, new object[] { args }); }
            TypeBuilder program = module.DefineType(ProgramTypeName, TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            MethodBuilder main = program.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(void), new Type[] { typeof(string[]) });
            ILGenerator il = main.GetILGenerator();
            il.Emit(OpCodes.Ldstr, typeof(MessageAgent).Assembly.Location);
            il.Emit(OpCodes.Call, typeof(Assembly).GetMethod("LoadFrom", new Type[] { typeof(string) }));
            il.Emit(OpCodes.Ldstr, typeof(MessageAgent).FullName);
            il.Emit(OpCodes.Callvirt, typeof(Assembly).GetMethod("GetType", new Type[] { typeof(string) }));
            il.Emit(OpCodes.Ldstr, "Run");
            il.Emit(OpCodes.Callvirt, typeof(Type).GetMethod("GetMethod", new Type[] { typeof(string) }));
            il.Emit(OpCodes.Ldnull);
            il.Emit(OpCodes.Ldc_I4_1);
            il.Emit(OpCodes.Newarr, typeof(object));
            il.Emit(OpCodes.Dup);
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Stelem_Ref);
            il.Emit(OpCodes.Callvirt, typeof(MethodBase).GetMethod("Invoke", new Type[] { typeof(object), typeof(object[]) }));
            il.Emit(OpCodes.Pop);
            il.Emit(OpCodes.Ret);
            program.CreateType();

            TypeBuilder installer = module.DefineType(InstallerTypeName, TypeAttributes.Public, typeof(MessageAgentInstaller));
            installer.SetCustomAttribute(new CustomAttributeBuilder(typeof(System.ComponentModel.RunInstallerAttribute).GetConstructor(new Type[] { typeof(bool) }), new object[] { true }));
            installer.DefineDefaultConstructor(MethodAttributes.Public);
            installer.CreateType();

            assembly.SetEntryPoint(main, kind);
            assembly.Save(fileName);
        }

        /// <summary>
        /// True for a file that <see cref="Create"/> wrote; otherwise false with the reason.
        /// </summary>
        public static bool Verify(string path, out Exception error)
        {
            error = null;
            try
            {
                Assembly assembly = Assembly.LoadFile(Path.GetFullPath(path));
                Type installer = assembly.GetType(InstallerTypeName);
                if (assembly.EntryPoint == null || assembly.EntryPoint.DeclaringType.FullName != ProgramTypeName ||
                    installer == null || !typeof(MessageAgentInstaller).IsAssignableFrom(installer))
                {
                    error = new InvalidDataException(string.Format("'{0}' is not a message agent.", path));
                }
            }
            catch (Exception e)
            {
                error = e;
            }
            return error == null;
        }

        public static void Log(TraceEventType eventType, string format, params object[] args)
        {
            Trace.TraceEvent(eventType, 0, format, args);
        }

        /// <summary>
        /// Connects to the agent at <paramref name="listenUri"/>; with <paramref name="startAgent"/>
        /// it first starts the agent file there.
        /// </summary>
        public static MessageAgentClient CreateClient(Uri listenUri, bool startAgent, TimeSpan openTimeout)
        {
            Process agent = null;
            if (startAgent)
            {
                if (!File.Exists(DefaultExePath))
                {
                    Create(DefaultExePath, PEFileKinds.ConsoleApplication);
                }
                agent = Process.Start(new ProcessStartInfo(DefaultExePath, listenUri.ToString()) { UseShellExecute = false });
            }
            return new MessageAgentClient(listenUri, openTimeout, agent);
        }

        /// <summary>
        /// The agent program: serves one <see cref="MessageAgentService"/> at the address on its
        /// command line until it is ended.
        /// </summary>
        public static void Run(string[] args)
        {
            Uri uri = args.Length > 0 ? new Uri(args[0]) : DefaultUri;
            ServiceHost host = new ServiceHost(new MessageAgentService(), uri);
            host.AddServiceEndpoint(typeof(IMessageAgent), new NetTcpBinding(SecurityMode.None), uri);
            ResolverDataContractSerializerOperationBehavior.Replace(host.Description.Endpoints);
            RemoteCommandResolver.AppendDataContractSerializerOperationBehavior(host.Description.Endpoints);
            host.Open();
            Log(TraceEventType.Information, "Message agent listening at {0}.", uri);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
