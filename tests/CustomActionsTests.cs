/*
 * Each test calls a custom action directly with a fresh in-memory session, after laying the
 * registry keys and folders it needs and recording an undo for each in cleanup, which Dispose runs
 * newest first. Under Mono the registry lives in folders, so a key that the msiexec child process
 * deletes is checked in its folder by RemovedByAnotherProcess. Answering replies to the action's
 * message boxes from a Windows Forms timer and counts them in asked. AssertEnds starts copies of
 * sleep under chosen names to check that the kill actions end them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;
using Actions = CustomActions.CustomActions;

namespace CustomActions.Tests
{
    // One class, so that the tests, which share the registry and folders, run one after another.
    public class CustomActionsTests : IDisposable
    {
        /// <summary>
        /// RemoveOldVersionsSketchup finds the old product under this key, and the test expects
        /// msiexec to delete it.
        /// </summary>
        const string SketchupKey = @"Software\Microsoft\Installer\Products\C374C1DD1A6BE4F4DB3841AA09CAC69B";
        /// <summary>
        /// Ends in a backslash so a product code can be appended directly.
        /// </summary>
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        const string ActiveSetupKey = @"SOFTWARE\Microsoft\Active Setup\Installed Components\JaltazoTests";
        /// <summary>
        /// Falls back to the default path when the environment variable is unset; LocalMachine is
        /// the subfolder that holds the machine hive's keys.
        /// </summary>
        static readonly string MachineFolder = Path.Combine(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") ?? "/etc/mono/registry", "LocalMachine");
        static readonly string UserFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mono/registry/CurrentUser");
        static readonly string CommonFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        /// <summary>
        /// EnableVCFeature and DeleteMenu work on this folder, as the menu tests show.
        /// </summary>
        static readonly string MenuFolder = Path.Combine(CommonFolder, @"Jaltazo\Jaltazo for AutoCAD\Menu");

        /// <summary>
        /// Undo steps in the order their changes were made.
        /// </summary>
        readonly List<Action> cleanup = new List<Action>();
        readonly Session session = new Session();
        /// <summary>
        /// xUnit builds a new instance for each test, so the count starts at 0 in every test.
        /// </summary>
        int asked;

        public CustomActionsTests()
        {
            // The actions start msiexec.exe from the working directory; the build puts its stand-in here.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        }

        public void Dispose()
        {
            // Newest first: in AssertEnds, for example, the processes are killed before their
            // folder is deleted.
            cleanup.Reverse();
            cleanup.ForEach(undo => undo());
        }

        // Dispose removes the outermost part of the key that does not exist yet.
        void Own(RegistryKey hive, string key)
        {
            var parts = key.Split('\\');
            // Example: for SOFTWARE\A\B with only SOFTWARE present, n=1 exists and n=2 is missing,
            // so the tree SOFTWARE\A is queued for deletion. If the whole key already exists,
            // nothing is queued and the key is left alone.
            for (int n = 1; n <= parts.Length; n++)
            {
                string part = string.Join("\\", parts, 0, n);
                if (hive.OpenSubKey(part) == null)
                {
                    // The false keeps the undo from throwing when the key is already gone.
                    cleanup.Add(() => hive.DeleteSubKeyTree(part, false));
                    return;
                }
            }
        }

        void Set(RegistryKey hive, string key, string name, string value)
        {
            // Must run before CreateSubKey; afterwards the key would exist and no undo would be
            // queued.
            Own(hive, key);
            hive.CreateSubKey(key).SetValue(name, value);
        }

        // Mono keeps a key in a folder of its lower-cased path, and each process keeps its own copy of
        // the keys it has read. Whether another process removed the key shows in the folder, which is
        // then laid again so that Dispose deletes the key and this process's copy with it.
        static bool RemovedByAnotherProcess(string hiveFolder, string key)
        {
            // Example: Software\Microsoft\Installer\Products under the user hive maps to its
            // folder plus software/microsoft/installer/products.
            string folder = Path.Combine(hiveFolder, key.Replace('\\', '/').ToLowerInvariant());
            bool removed = !Directory.Exists(folder);
            Directory.CreateDirectory(folder);
            return removed;
        }

        // Answers each question that the action asks with the next answer, No once they run out.
        ActionResult Answering(Func<Session, ActionResult> action, params DialogResult[] answers)
        {
            // A Forms timer ticks on this thread, and it can do so while the action is blocked
            // because the action's modal dialog pumps messages.
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (sender, e) =>
                {
                    var forms = Application.OpenForms;
                    // No dialog is open yet, so the timer waits for the next tick.
                    if (forms.Count == 0) return;
                    // Stopping and then starting again restarts the 100 ms wait, so a form that is
                    // still closing is not answered twice.
                    timer.Stop();
                    // The last open form is taken as the question on top; setting its DialogResult
                    // closes the modal dialog with that answer. With answers {Yes}, the first
                    // question gets Yes and the second gets No.
                    forms[forms.Count - 1].DialogResult = asked < answers.Length ? answers[asked] : DialogResult.No;
                    asked++;
                    timer.Start();
                };
                timer.Start();
                // Returns once the action stops asking, with asked holding how many questions it
                // asked.
                return action(session);
            }
        }

        // Lays the menu folder with a file and a subfolder that holds one; returns the subfolder.
        string MenuWithItem()
        {
            string jaltazo = Path.Combine(CommonFolder, "Jaltazo");
            // The undo is queued only when this call creates the top folder, so a folder that
            // already existed is kept.
            if (!Directory.Exists(jaltazo)) cleanup.Add(() => Directory.Delete(jaltazo, true));
            string item = Path.Combine(MenuFolder, "Tools");
            Directory.CreateDirectory(Path.Combine(item, "Icons"));
            // The file is empty because only its existence matters.
            File.WriteAllText(Path.Combine(item, @"Icons\tool.png"), "");
            File.WriteAllText(Path.Combine(MenuFolder, "Jaltazo.mnr"), "");
            return item;
        }

        // Starts a copy of sleep under each name, runs the action and checks that every copy ended.
        void AssertEnds(Func<Session, ActionResult> action, params string[] names)
        {
            // A random folder keeps the copies from clashing with other runs.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            cleanup.Add(() => Directory.Delete(folder, true));
            var processes = names.Select(name =>
            {
                // The copy's file name becomes the process name that the kill actions look for.
                File.Copy("/bin/sleep", Path.Combine(folder, name));
                // Sixty seconds outlasts the test, so a copy that has ended must have been ended
                // by the action.
                var process = Process.Start(new ProcessStartInfo(Path.Combine(folder, name), "60") { UseShellExecute = false });
                // Kills any survivor when the assertion fails.
                cleanup.Add(() => { if (!process.HasExited) process.Kill(); });
                return process;
            }).ToList();

            Assert.Equal(ActionResult.Success, action(session));
            // Allows each process up to five seconds to exit.
            Assert.All(processes, process => Assert.True(process.WaitForExit(5000)));
        }

        [Fact]
        public void RemoveOldVersionsSketchup_YesUninstallsTheOldVersion()
        {
            Set(Registry.CurrentUser, SketchupKey, "ProductName", "Jaltazo4SketchUp");

            // Mono still shows this process the removed key, so the question comes again: No.
            Assert.Equal(ActionResult.UserExit, Answering(Actions.RemoveOldVersionsSketchup, DialogResult.Yes));
            // Two questions: Yes, then No for the key this process still sees.
            Assert.Equal(2, asked);
            // True means the msiexec child process deleted the key's folder.
            Assert.True(RemovedByAnotherProcess(UserFolder, SketchupKey));
        }

        [Fact]
        public void RemoveOldVersions_AsksInArrayOrderAndStopsAtNo()
        {
            const string second = UninstallKey + "{E9FF4E9F-EBA5-416C-8B3C-B1712D7CCDE1}", fourth = UninstallKey + "{200FB63A-4512-4B68-9BD5-4DF8ACBE3197}";
            // Set in reverse order, so the order in which questions are asked comes from the
            // action and not from how the keys were created.
            Set(Registry.LocalMachine, fourth, "UninstallString", "MsiExec.exe /X");
            Set(Registry.LocalMachine, second, "UninstallString", "MsiExec.exe /X");

            // Yes for the second product code; Mono still shows it, and the No then ends the action.
            Assert.Equal(ActionResult.UserExit, Answering(Actions.RemoveOldVersions, DialogResult.Yes));
            Assert.Equal(2, asked);
            Assert.True(RemovedByAnotherProcess(MachineFolder, second));
            // The No to the second question ends the action before it asks about the fourth
            // product, so its key stays.
            Assert.False(RemovedByAnotherProcess(MachineFolder, fourth));
        }

        [Fact]
        public void OldVersions_NothingRegisteredAsksNothing()
        {
            // With no answers, any question would get No and give UserExit; Success together with
            // asked of 0 shows that none was asked.
            Assert.Equal(ActionResult.Success, Answering(Actions.RemoveOldVersionsSketchup));
            Assert.Equal(ActionResult.Success, Answering(Actions.RemoveOldVersions));
            Assert.Equal(0, asked);
        }

        [Fact]
        public void SetLanguage_SetsLcidForJapaneseOnly()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // Preset so that an unchanged value shows the action leaves LCID alone for other
                // cultures.
                session["LCID"] = "1031";
                Thread.CurrentThread.CurrentCulture = new CultureInfo("pl-PL");
                Assert.Equal(ActionResult.Success, Actions.SetLanguage(session));
                Assert.Equal("1031", session["LCID"]);

                Thread.CurrentThread.CurrentCulture = new CultureInfo("ja-JP");
                Assert.Equal(ActionResult.Success, Actions.SetLanguage(session));
                Assert.Equal("1041", session["LCID"]);
            }
            finally
            {
                // Restores the thread's culture so later tests run under the culture they started
                // with.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void UpdateActiveSetup_CountsTheVersionUpForMachineAndUser()
        {
            Own(Registry.CurrentUser, ActiveSetupKey);
            Own(Registry.LocalMachine, ActiveSetupKey);
            // Names the component key under Installed Components.
            session["CustomActionData"] = "JaltazoTests";
            // Each run raises Version by one on both hives: missing becomes "1", then "2".
            foreach (var version in new[] { "1", "2" })
            {
                Assert.Equal(ActionResult.Success, Actions.UpdateActiveSetup(session));
                Assert.Equal(version, Registry.LocalMachine.OpenSubKey(ActiveSetupKey).GetValue("Version"));
                Assert.Equal(version, Registry.CurrentUser.OpenSubKey(ActiveSetupKey).GetValue("Version"));
            }

            // When the machine Version is not a number, the user Version comes out as "1" again.
            Registry.LocalMachine.OpenSubKey(ActiveSetupKey, true).SetValue("Version", "beta");
            Assert.Equal(ActionResult.Success, Actions.UpdateActiveSetup(session));
            Assert.Equal("1", Registry.CurrentUser.OpenSubKey(ActiveSetupKey).GetValue("Version"));

            // With a 300-character component name the action returns Failure.
            session["CustomActionData"] = new string('x', 300);
            Assert.Equal(ActionResult.Failure, Actions.UpdateActiveSetup(session));
        }

        [Fact]
        public void EnableVCFeature_SetsUpTheChosenAutoCad()
        {
            // The same form that the listbox value holds, relative to SOFTWARE.
            const string key = @"Autodesk\AutoCAD\R24.3\ACAD-8105:415";
            Set(Registry.LocalMachine, @"SOFTWARE\" + key, "ProductNameGlob", "AutoCAD 2021 - Polski");
            Set(Registry.LocalMachine, @"SOFTWARE\" + key, "AcadLocation", @"C:\Program Files\Autodesk\AutoCAD 2021");
            string item = MenuWithItem();
            session["LISTBOX_ACAD"] = key;

            Assert.Equal(ActionResult.Success, Actions.EnableVCFeature(session));
            Assert.Equal(key, session["ACAD"]);
            Assert.Equal("AutoCAD 2021 - Polski", session["ACADNAME"]);
            Assert.Equal(@"C:\Program Files\Autodesk\AutoCAD 2021", session["ACADLOCATION"]);
            // Choosing a product deletes the menu's subfolders.
            Assert.False(Directory.Exists(item));
        }

        [Theory]
        [InlineData(@"Autodesk\AutoCAD\R23.0\ACAD-7101:409", "Feature_vc140_ACAD2019")]
        [InlineData(@"Autodesk\AutoCAD\R24.3\ACAD-8105:415", "Feature_vc140_ACAD2021")]
        [InlineData(@"Autodesk\AutoCAD\R25.1\ACAD-9101:407", "Feature_vc143_ACAD2025")]
        [InlineData(@"Autodesk\AutoCAD\R22.0\ACAD-1001:409", null)]
        public void EnableVCFeature_RequestsTheRuntimeOfTheRelease(string key, string runtime)
        {
            session["LISTBOX_ACAD"] = key;

            Assert.Equal(ActionResult.Success, Actions.EnableVCFeature(session));
            foreach (var feature in new[] { "Feature_vc140_ACAD2019", "Feature_vc140_ACAD2021", "Feature_vc143_ACAD2025" })
            {
                // Only the runtime feature that matches the release is Local, and the rest are
                // Absent. For example, R24.3 maps to the 2021 feature, and R22.0 to none.
                Assert.Equal(feature == runtime ? InstallState.Local : InstallState.Absent, session.Features[feature].RequestState);
            }
            // The shared Feature_vc140 is Local whenever any runtime is chosen, the vc143 row
            // included.
            Assert.Equal(runtime != null, session.Features["Feature_vc140"].RequestState == InstallState.Local);
        }

        [Fact]
        public void EnableVCFeature_WithNothingChosenKeepsTheMenu()
        {
            string item = MenuWithItem();

            // LISTBOX_ACAD is unset and so reads as "", which means nothing is chosen.
            Assert.Equal(ActionResult.Success, Actions.EnableVCFeature(session));
            Assert.True(Directory.Exists(item));
        }

        [Fact]
        public void DeleteMenu_DeletesSubfoldersAndKeepsFiles()
        {
            // Runs before MenuWithItem has laid anything and still succeeds.
            Assert.Equal(ActionResult.Success, Actions.DeleteMenu(session));
            string item = MenuWithItem();

            Assert.Equal(ActionResult.Success, Actions.DeleteMenu(session));
            Assert.False(Directory.Exists(item));
            Assert.True(File.Exists(Path.Combine(MenuFolder, "Jaltazo.mnr")));
        }

        [Fact]
        public void Kill_EndsTheAutoCadProcesses()
        {
            AssertEnds(Actions.Kill, "acad", "PointCloudEngine");
        }

        [Fact]
        public void Kill4Browser_EndsTheBrowser()
        {
            AssertEnds(Actions.Kill4Browser, "Jaltazo.Browser");
        }

        [Fact]
        public void PopulateAcadListbox_ListsTheNamedAutoCads()
        {
            Set(Registry.LocalMachine, @"SOFTWARE\Autodesk\AutoCAD\R25.0\ACAD-9101:409", "ProductName", "AutoCAD 2025 - English");
            Set(Registry.LocalMachine, @"SOFTWARE\Autodesk\AutoCAD\R24.3\ACAD-8105:415", "ProductName", "AutoCAD 2021 - Polski");
            // A product with an empty name is left out of the list.
            Set(Registry.LocalMachine, @"SOFTWARE\Autodesk\AutoCAD\R25.1\ACAD-9101:407", "ProductName", "");

            Assert.Equal(ActionResult.Success, Actions.PopulateAcadListbox(session));
            // The property name comes first, then key#name for each product, ordered by key: R24.3
            // comes before R25.0 even though it was set later.
            Assert.Equal(@"LISTBOX_ACAD|Autodesk\AutoCAD\R24.3\ACAD-8105:415#AutoCAD 2021 - Polski|Autodesk\AutoCAD\R25.0\ACAD-9101:409#AutoCAD 2025 - English", session["AI_LISTBOX_DATA"]);
        }
    }
}
