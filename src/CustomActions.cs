/*
 * Windows Installer custom actions that run inside an installer session and read or set its
 * properties, features and the registry. Earlier products are detected through registry keys and
 * uninstalled through msiexec, looping until their keys are gone or the user refuses.
 * PopulateAcadListbox fills AI_LISTBOX_DATA with installed-release registry keys. EnableVCFeature
 * later reads the chosen key from LISTBOX_ACAD, picks matching runtime features, stores name and
 * location properties and clears the menu folder. UpdateActiveSetup raises an Active Setup
 * version, and the Kill actions end running processes by name.
 */
using System;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;

namespace CustomActions
{
    public class CustomActions
    {

        /// <summary>
        /// Process names, without extension, that Kill4Browser passes to KillProcesses.
        /// </summary>
        public static readonly string[] pnamesbowser = new string[] { "Jaltazo.Browser" };
        /// <summary>
        /// Process names that Kill passes to KillProcesses; every running process with either name
        /// is ended.
        /// </summary>
        public static readonly string[] pnamesacad = new string[] { "acad", "PointCloudEngine" }; 

        [CustomAction]
        public static ActionResult RemoveOldVersionsSketchup(Session session)
        {
            string pname = "";
            // Registry.GetValue returns null when the key is missing and "" when the key exists
            // but has no ProductName, so both cases leave pname empty and skip the loop.
            object PN = Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Installer\\Products\\C374C1DD1A6BE4F4DB3841AA09CAC69B", "ProductName", "");
            if (PN != null) pname = (string)PN;

            // Repeats until the product entry disappears: if the uninstall fails or is cancelled,
            // the user is asked again, and only choosing No leaves the loop.
            while (pname.Length > 0)
            {
                DialogResult dialogResult = MessageBox.Show("Old Jaltazo4SketchUp version found, in order to continue you must uninstall it. Do You want to do it now?", "Old Jaltazo4SketchUp Version found", MessageBoxButtons.YesNo, MessageBoxIcon.Error);
                if (dialogResult == DialogResult.No)
                {
                    return ActionResult.UserExit;
                }
                Process proc;
                var path = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
                proc = Process.Start(new ProcessStartInfo(path) { Arguments = "/passive /x {DD1C473C-B6A1-4F4E-BD83-14AA90AC6CB9}" });
                // Waiting is needed so that the registry read below sees the state after msiexec
                // has finished rather than while it is still running.
                proc.WaitForExit();

                PN = Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Installer\\Products\\C374C1DD1A6BE4F4DB3841AA09CAC69B", "ProductName", "");
                pname = "";
                if (PN != null) pname = (string)PN;
            }
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult RemoveOldVersions(Session session)
        {
            string[] guids = { "{6DDD8F06-8519-45CC-B887-408935CEF3BA}", "{E9FF4E9F-EBA5-416C-8B3C-B1712D7CCDE1}", "{BDAA9CF6-BEBE-45A5-A9A0-CFD08A031B8B}", "{200FB63A-4512-4B68-9BD5-4DF8ACBE3197}", "{FD186CF8-67B5-4F3E-BCD0-F730F0670940}" };
            foreach (string guid in guids)
            {
                // Stops at the first product whose removal the user declines, returning UserExit;
                // later GUIDs are then not checked at all.
                var ar = RemoveOld(guid);
                if (ar != ActionResult.Success)
                {
                    return ar;
                }
            }
            return ActionResult.Success;
        }

        private static ActionResult RemoveOld(string guid)
        {
            string uninstallString = "";
            // UninstallString is only tested for presence; the uninstall itself below is driven by
            // the GUID, not by this string.
            object value = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" +guid , "UninstallString", "");
            if (value != null) uninstallString = (string)value;
            
            while (uninstallString.Length > 0)
            {
                DialogResult dialogResult = MessageBox.Show("Old Jaltazo version found, in order to continue you must uninstall it. Do You want to do it now?", "Old Jaltazo Version found", MessageBoxButtons.YesNo, MessageBoxIcon.Error);
                if(dialogResult == DialogResult.No)
                {
                    return ActionResult.UserExit;
                }
                Process proc;
                var path = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
                // /x removes the product by its code, and /passive shows only a progress bar
                // without asking questions.
                proc = Process.Start(new ProcessStartInfo(path) { Arguments = "/passive /x " + guid});
                proc.WaitForExit();

                value = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + guid, "UninstallString", "");
                uninstallString = "";
                if (value != null) uninstallString = (string)value;
            }
            return ActionResult.Success;
        }

       


        [CustomAction]
        public static ActionResult SetLanguage(Session session)
        {
            // The LCID property is only written for this one culture; for any other culture it
            // keeps whatever value the session already had.
            if (Thread.CurrentThread.CurrentCulture.LCID == 1041)
            {
                session["LCID"] = Thread.CurrentThread.CurrentCulture.LCID.ToString();
            }
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult UpdateActiveSetup(Session session)
        {
            try
            {
                // In a deferred action, session properties are not available directly, so the
                // Active Setup component name arrives through CustomActionData.
                string installComponent = session["CustomActionData"];

                int version = 1;
                try
                {
                    // A missing key makes GetValue return null and Convert.ToInt32(null) gives 0,
                    // while a missing value yields the default "0"; either way version becomes 1.
                    // A stored "3" becomes 4, and a non-numeric value throws and falls back to 1.
                    version = Convert.ToInt32(Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Active Setup\\Installed Components\\" + installComponent, "Version", "0"));
                    version++;
                }
                catch
                {
                    version= 1;
                }
           
                // The same version string is written to both the machine and the current-user
                // hive, so both hold an equal Version value after this action.
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Active Setup\\Installed Components\\"+ installComponent, "Version", version.ToString(), RegistryValueKind.String);
                Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Active Setup\\Installed Components\\" + installComponent, "Version", version.ToString(), RegistryValueKind.String);

            }
            catch (Exception e)
            {
                session.Log(e.ToString());
                return ActionResult.Failure;
            }
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult EnableVCFeature(Session session)
        {
            session.Log("Begin EnableVCFeature");

            //LISTBOX_ACAD => ACAD  / ProductNameGlob / AcadLocation
            if (session["LISTBOX_ACAD"] == null || session["LISTBOX_ACAD"].Length == 0)
            {
                return ActionResult.Success;
            }
            
            session["ACAD"] = session["LISTBOX_ACAD"];
            // All three release-specific features are first requested Absent, so only the one
            // picked below is installed; if no release test matches, all three stay Absent and
            // Feature_vc140 is not changed.
            session.Features["Feature_vc140_ACAD2019"].RequestState = InstallState.Absent;
            session.Features["Feature_vc140_ACAD2021"].RequestState = InstallState.Absent;
            session.Features["Feature_vc143_ACAD2025"].RequestState = InstallState.Absent;
            
            // Tests run in order and the first substring match wins; a key such as
            // R24.3\ACAD-8105:409 matches the R24.3 test and selects Feature_vc140 plus
            // Feature_vc140_ACAD2021.
            if (session["LISTBOX_ACAD"].Contains("Autodesk\\AutoCAD\\R23.0"))
            {
                session.Features["Feature_vc140"].RequestState = InstallState.Local;
                session.Features["Feature_vc140_ACAD2019"].RequestState = InstallState.Local;
            }
            else if (session["LISTBOX_ACAD"].Contains("Autodesk\\AutoCAD\\R23.1"))
            {
                session.Features["Feature_vc140"].RequestState = InstallState.Local;
                session.Features["Feature_vc140_ACAD2019"].RequestState = InstallState.Local;
            }
            else if (session["LISTBOX_ACAD"].Contains("Autodesk\\AutoCAD\\R24.0"))
            {
                session.Features["Feature_vc140"].RequestState = InstallState.Local;
                session.Features["Feature_vc140_ACAD2021"].RequestState = InstallState.Local;
            }
            else if (session["LISTBOX_ACAD"].Contains("Autodesk\\AutoCAD\\R24.1"))
            {
                session.Features["Feature_vc140"].RequestState = InstallState.Local;
                session.Features["Feature_vc140_ACAD2021"].RequestState = InstallState.Local;
            }
            else if (session["LISTBOX_ACAD"].Contains("Autodesk\\AutoCAD\\R24.2"))
            {
                session.Features["Feature_vc140"].RequestState = InstallState.Local;
                session.Features["Feature_vc140_ACAD2021"].RequestState = InstallState.Local;
            }
            else if (session["LISTBOX_ACAD"].Contains("Autodesk\\AutoCAD\\R24.3"))
            {
                session.Features["Feature_vc140"].RequestState = InstallState.Local;
                session.Features["Feature_vc140_ACAD2021"].RequestState = InstallState.Local;
            }
            else if (session["LISTBOX_ACAD"].Contains("Autodesk\\AutoCAD\\R25.0"))
            {
                session.Features["Feature_vc140"].RequestState = InstallState.Local;
                session.Features["Feature_vc143_ACAD2025"].RequestState = InstallState.Local;
            }
            else if (session["LISTBOX_ACAD"].Contains("Autodesk\\AutoCAD\\R25.1"))
            {
                session.Features["Feature_vc140"].RequestState = InstallState.Local;
                session.Features["Feature_vc143_ACAD2025"].RequestState = InstallState.Local;
            }

            // ACAD holds a path relative to HKEY_LOCAL_MACHINE\SOFTWARE; the product name and
            // install folder are read from that key's values.
            session["ACADNAME"] = (String)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\" + session["ACAD"], "ProductNameGlob", "");
            session["ACADLOCATION"] = (String)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\" + session["ACAD"], "AcadLocation", "");

            // DeleteMenu does not use its session argument, so passing null here works.
            DeleteMenu(null);

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult DeleteMenu(Session session)
        {
            // Only subfolders of the Menu folder are removed, each recursively; files lying
            // directly in Menu are kept, and a missing folder is a no-op.
            string pathToJaltazoFolder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"Jaltazo\Jaltazo for AutoCAD\Menu");
            if (Directory.Exists(pathToJaltazoFolder))
            {
                var dirs = new DirectoryInfo(pathToJaltazoFolder).EnumerateDirectories();
                foreach (var dir in dirs)
                {
                    dir.Delete(true);
                }
            }
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult Kill(Session session)
        {
            KillProcesses(pnamesacad);
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult Kill4Browser(Session session)
        {
            KillProcesses(pnamesbowser);
            return ActionResult.Success;
        }

        public static void KillProcesses(string[] pnames)
        {
            try
            {
                // A process that is already gone, or that may not be ended (access denied), is
                // skipped and the others are still ended. The action always reports Success.
                foreach (var pname in pnames)
                {                    
                    // GetProcessesByName matches names without the .exe extension and returns an
                    // empty array when none are running.
                    foreach (var process in Process.GetProcessesByName(pname))
                    {                       
                        try
                        {
                            process.Kill();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        [CustomAction] //PopulateAcadListbox CustomAction
        public static ActionResult PopulateAcadListbox(Session session)
        {
            session.Log("Begin PopulateAcadListbox");
            // Autodesk\AutoCAD\R23.0\ACAD-8105:409
            // Autodesk\AutoCAD\R24.3\ACAD-8105:415


            List<string> releases = new List<string>();
            releases.Add("24.3");
            releases.Add("25.0");
            releases.Add("25.1");

            List<string> langIds = new List<string>();
            langIds.Add("409");
            langIds.Add("407");
            langIds.Add("40C");
            langIds.Add("410");
            langIds.Add("40A");
            langIds.Add("415");
            langIds.Add("40E");
            langIds.Add("405");
            langIds.Add("419");
            langIds.Add("416");
            langIds.Add("804");
            langIds.Add("809");
            langIds.Add("404");
            langIds.Add("412");
            langIds.Add("411");
            langIds.Add("040C");
            langIds.Add("040A");
            langIds.Add("040E");


            List<string> appIds = new List<string>();
            appIds.Add("7100");
            appIds.Add("7101");
            appIds.Add("7102");
            appIds.Add("7104");
            appIds.Add("7105");
            appIds.Add("7106");
            appIds.Add("7107");
            appIds.Add("7108");
            appIds.Add("7116");
            appIds.Add("7117");
            appIds.Add("7130");

            appIds.Add("8100");
            appIds.Add("8101");
            appIds.Add("8102");
            appIds.Add("8104");
            appIds.Add("8105");
            appIds.Add("8106");
            appIds.Add("8107");
            appIds.Add("8108");
            appIds.Add("8116");
            appIds.Add("8117");
            appIds.Add("8130");

            appIds.Add("9100");
            appIds.Add("9101");
            appIds.Add("9102");
            appIds.Add("9104");
            appIds.Add("9105");
            appIds.Add("9106");
            appIds.Add("9107");
            appIds.Add("9108");
            appIds.Add("9116");
            appIds.Add("9117");
            appIds.Add("9130");


            // The data string starts with the name of the property the chosen entry is meant to
            // land in, the same LISTBOX_ACAD that EnableVCFeature reads.
            session["AI_LISTBOX_DATA"] = "LISTBOX_ACAD";

            
            
            foreach (var release in releases)
            {
                foreach (var appId in appIds)
                {
                    foreach (var langId in langIds)
                    {
                        //Key
                        string key = @"Autodesk\AutoCAD\R" + release + @"\ACAD-" + appId + ":" + langId;
                        // A key that does not exist yields null and a key without ProductName
                        // yields "", and both are skipped by the check below.
                        string pn = (String)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\" + key, "ProductName", "");
                        if (pn != null && pn.Length > 0)
                        {
                            // Each hit appends "|key#ProductName", so entries follow loop order:
                            // release, then application code, then language code. The key before
                            // "#" has the form EnableVCFeature tests for its release substrings.
                            session["AI_LISTBOX_DATA"] = session["AI_LISTBOX_DATA"] + "|" + key + "#" + pn;
                        }
                    }
                }
            }

            return ActionResult.Success;

        }

    }
}
