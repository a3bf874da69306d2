/*
 * Installs the CountTime Windows service to run as LocalSystem with automatic start, and hooks two
 * install phases. Before install, a CountTimeService.exe already present in the target folder is
 * uninstalled through its own installers. After commit, the built-in Users group gets write access
 * to the app folder, and the service is started if it is stopped.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using Valrator.CountTime.Lib;
using System.IO;

namespace TimeControl
{
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : Installer
    {

        private ServiceProcessInstaller serviceProcessInstaller;
        private ServiceInstaller serviceInstaller;
        private System.ComponentModel.IContainer components = null;

        public ProjectInstaller()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Adds an Allow rule giving built-in Users the Write right, merged into the folder's
        /// existing ACL. Because no inheritance flags are given, it covers the folder itself but
        /// not its children.
        /// </summary>
        private void SetFolderPermissions()
        {
            string path = Utils.GetAppFolderPath();
            DirectoryInfo dr = new DirectoryInfo(path);
            DirectorySecurity ds = dr.GetAccessControl();
            SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            ds.AddAccessRule(
                new FileSystemAccessRule(
                    sid,
                    FileSystemRights.Write,
                    AccessControlType.Allow));

            dr.SetAccessControl(ds);
        }

        private void ProjectInstaller_Committed(object sender, InstallEventArgs e)
        {
            try
            {
                SetFolderPermissions();
                // This runs after every installer has committed, so the service is registered by
                // now. A service that is running or in a pending state is left alone.
                ServiceController sc = new ServiceController(serviceInstaller.ServiceName);
                if (sc.Status == ServiceControllerStatus.Stopped)
                    sc.Start();
            }
            catch (Exception ex)
            {
                Log(ex);
                // Rethrowing after logging makes the failure show in the install run instead of
                // hiding it.
                throw;
            }
        }

        private void Log(Exception ex)
        {
            Log("Exception: " + ex.Message);
            // Each inner exception is logged one level deeper: the first gets two spaces before
            // the arrow, the second four, and so on.
            string l = "  ->";
            ex = ex.InnerException;
            while (ex != null)
            {
                Log(l + " " + ex.Message);
                ex = ex.InnerException;
                l = "  " + l;
            }
        }

        private void Log(String text)
        {
            Context.LogMessage(text);
        }

        private void ProjectInstaller_BeforeInstall(object sender, InstallEventArgs e)
        {
            Log("Install");
            if (Context.Parameters.ContainsKey("TargetDir"))
            {
                string dir = Context.Parameters["TargetDir"];
                dir = Path.Combine(dir, "CountTimeService.exe");
                Log(dir);
                if (File.Exists(dir))
                {
                    try
                    {
                        // Errors here, such as a failed uninstall, are logged and swallowed so
                        // that the new install still goes ahead.
                        ServiceController sc = new ServiceController("CountTime");
                        if (sc.ServiceName == "CountTime")
                        {
                            Log("Create installer from: " + dir);
                            AssemblyInstaller installer = new AssemblyInstaller(dir, null);
                            // Runs the uninstall logic of the copy already on disk, so the service
                            // is removed before this install registers it again.
                            installer.Uninstall(e.SavedState);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log(ex);
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.serviceProcessInstaller = new ServiceProcessInstaller();
            this.serviceInstaller = new ServiceInstaller();
            this.serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;
            this.serviceInstaller.Description = "Service to support Count Timey application";
            this.serviceInstaller.DisplayName = "Count Time Service";
            this.serviceInstaller.ServiceName = "CountTime";
            this.serviceInstaller.StartType = ServiceStartMode.Automatic;
            this.Installers.AddRange(new Installer[] {
                this.serviceProcessInstaller,
                this.serviceInstaller});
            this.Committed += new InstallEventHandler(this.ProjectInstaller_Committed);
            this.BeforeInstall += new InstallEventHandler(this.ProjectInstaller_BeforeInstall);
        }
    }
}
