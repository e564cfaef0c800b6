/*
 * Implements the Install-MessageAgent cmdlet. It resolves the agent path, falling back to the
 * default executable path, and asks ShouldProcess for confirmation. It creates the agent file if
 * it is missing, verifies it and can emit its FileInfo. It then passes the combined arguments to
 * ManagedInstallerClass.InstallHelper. Each failure is reported through WriteError and ends
 * processing of the record.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Globalization;
using System.IO;
using System.Management.Automation;
using System.Reflection.Emit;

namespace ShowMessage
{
    /// <summary>
    /// Installs the message agent.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Install, "MessageAgent",SupportsShouldProcess=true,ConfirmImpact=ConfirmImpact.Low)]
    public class InstallMessageAgentCommand : MessageAgentCommandBase
    {
        /// <summary>
        /// Gets and sets the path of the message agent file.
        /// </summary>
        [Parameter(Mandatory=false,  Position = 1)]
        public string Path;
        /// <summary>
        /// Arguments to pass to <see cref="ManagedInstallerClass.InstallHelper(string[])"/> method.
        /// </summary>
        [Parameter(Mandatory = false)]
        public string[] InstallArgs;

        /// <summary>
        /// Collects unbound command-line arguments; they reach the installer after InstallArgs and
        /// before the path.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromRemainingArguments = true)]
        public string[] RemainingArgs;

        /// <summary>
        /// When set, outputs <see cref="FileInfo"/> object after installation.
        /// </summary>
        [Parameter(Mandatory =false)]
        public SwitchParameter PassThru = false;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public InstallMessageAgentCommand() { }
        /// <summary>
        /// Creates, verifies and installs the message agent.
        /// </summary>
        protected override void ProcessRecord()
        {

            if (String.IsNullOrEmpty(Path))
            {
                Path = MessageAgent.DefaultExePath;
            }
            else
            {
                // A user-supplied path, possibly relative to the current location, becomes a
                // provider file-system path without requiring the file to exist, since it may be
                // created below.
                Path = SessionState.Path.GetUnresolvedProviderPathFromPSPath(Path);
            }
            // With -WhatIf or a declined confirmation nothing is created, verified or installed.
            if (!ShouldProcess(Path, "install"))
            {
                return;
            }


            // determine if agent exists
            if (!File.Exists(Path))
            {
                WriteVerbose(String.Format(CultureInfo.CurrentCulture, "Agent file '{0}' not found. Creating agent file.", Path));
                try
                {
                    // Only reached when no file exists at the resolved path.
                    MessageAgent.Create(Path, PEFileKinds.ConsoleApplication);
                }
                catch(Exception e)
                {
                    WriteError(e.Message, "", ErrorCategory.NotSpecified, null,e);
                    return;
                }
            }
            // verify the agent is valid
            Exception error = null;
            // Runs for both existing and freshly created files; error supplies the reason used in
            // the message.
            if (!MessageAgent.Verify(Path, out error))
            {
                WriteError(String.Format(CultureInfo.CurrentCulture,"Invalid agent file '{0}': {1}", Path, error.Message), "", ErrorCategory.NotSpecified, null, error);
                return;
            }

            // output file info
            if (PassThru.IsPresent)
            {
                // Written before installation is attempted, so the FileInfo is emitted even if
                // InstallHelper then fails.
                WriteObject(new FileInfo(Path));
            }
            try
            {

                // For example, InstallArgs [A], remaining [B] and path P produce [A, B, P].
                List<String> args = new List<string>();
                if (InstallArgs != null)
                    args.AddRange(InstallArgs);
                if (RemainingArgs != null)
                    args.AddRange(RemainingArgs);
                // The agent path goes last, after all options.
                args.Add(Path);
                WriteVerbose(String.Format(CultureInfo.CurrentCulture, "Installing agent '{0}'.",Path));

                // install
                ManagedInstallerClass.InstallHelper(args.ToArray());
            }
            catch (Exception e)
            {
                WriteError(e.Message, "", ErrorCategory.NotSpecified, null, e);
            }
        }
    }
}
