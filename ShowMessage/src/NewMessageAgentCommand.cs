/*
 * Cmdlet that writes the message agent executable to disk. It resolves the target path and asks
 * for confirmation. It refuses to overwrite a file or create a missing folder unless -Force is
 * given. It then builds the file through MessageAgent.Create and emits the file's FileInfo.
 */
using System.IO;
using System.Management.Automation;
using System.Reflection.Emit;

namespace ShowMessage
{
    /// <summary>
    /// SupportsShouldProcess adds -WhatIf and -Confirm; with Low impact the prompt appears only
    /// when $ConfirmPreference is set to Low.
    /// </summary>
    [Cmdlet(VerbsCommon.New, "MessageAgent", SupportsShouldProcess = true, ConfirmImpact = ConfirmImpact.Low)]
    public class NewMessageAgentCommand : PSCmdlet
    {
        [Parameter(Mandatory = false)]
        public SwitchParameter WindowApplication = false;

        [Parameter(Mandatory = false)]
        public SwitchParameter Force = false;

        /// <summary>
        /// 生成先のパスの指定
        /// </summary>
        [Parameter(Mandatory = false, Position = 1)]
        public string Path;

        protected override void ProcessRecord()
        {
            // With no path, MessageAgent.DefaultExePath is used; a given path is resolved against
            // the current PowerShell location without requiring that it exist yet.
            Path = string.IsNullOrEmpty(Path) ? MessageAgent.DefaultExePath : SessionState.Path.GetUnresolvedProviderPathFromPSPath(this.Path);

            // A path naming an existing folder gets the default file name appended, so "C:\tools"
            // becomes "C:\tools\MessageAgent.exe".
            if (Directory.Exists(Path))
            {
                Path = System.IO.Path.Combine(Path, "MessageAgent.exe");
            }
            // 確認で拒否された場合は中止
            if (!ShouldProcess(Path, "create message agent application"))
            {
                return;
            }
            // ファイルが存在する場合はForceがなければ中止
            if (File.Exists(Path) && !this.Force.IsPresent)
            {
                WriteWarning(string.Format("File '{0}' already exists. Specify -Force to overwrite.", Path));
                return;
            }
            string Folder = System.IO.Path.GetDirectoryName(Path);

            // ディレクトリが存在しない場合はForceがなければ中止
            if (!Directory.Exists(Folder) && !this.Force.IsPresent)
            {
                WriteWarning(string.Format("Directory '{0}' does not exist. Specify -Force to create.", Folder));
                return;
            }
            try
            {
                // ディレクトリがなければ作成
                if (!Directory.Exists(Folder))
                {
                    Directory.CreateDirectory(Folder);
                }

                // メッセージエージェントの実行ファイルを作成する
                MessageAgent.Create(Path, this.WindowApplication.IsPresent ? PEFileKinds.WindowApplication : PEFileKinds.ConsoleApplication);
                WriteObject(new FileInfo(Path));
            }
            catch (System.Exception E)
            {
                throw E;
            }
        }
    }
}
