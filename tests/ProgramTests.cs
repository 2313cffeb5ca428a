/*
 * Runs the built helper under mono against a throwaway registry folder set through
 * MONO_REGISTRY_PATH, then reads back the values.xml files stored there. Each test makes a fresh
 * folder with NewFolder, seeds it if needed, captures the printed output with Run and checks
 * stored values with Value.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace WMDC_Helper.Tests {
    public class ProgramTests {
        /// <summary>
        /// Relative path of the services key inside the registry folder; each key is a subfolder
        /// holding values.xml.
        /// </summary>
        const string Services = "LocalMachine/system/currentcontrolset/services";

        // A new folder that any user may read and write.
        static string NewFolder() {
            string dir = Directory.CreateTempSubdirectory("wmdc").FullName;
            // 0x1FF is mode 0777, so owner, group and others may read, write and enter the folder.
            File.SetUnixFileMode(dir, (UnixFileMode)0x1FF);
            return dir;
        }

        // Starts the built exe under mono, as root or as user nobody, with its own registry folder
        // and standard input closed so that Console.ReadKey returns.
        static string Run(string registry, bool asNobody = false) {
            string exe = Path.Combine(AppContext.BaseDirectory, "WMDC_Helper.exe");
            var info = new ProcessStartInfo("mono", new[] { exe });
            if(asNobody) {
                // User nobody runs a copy of the exe placed in its own open folder; ^1 picks the
                // last argument, the copy's path.
                info = new ProcessStartInfo("setpriv", new[] { "--reuid=65534", "--regid=65534", "--clear-groups", "mono", Path.Combine(NewFolder(), "WMDC_Helper.exe") });
                File.Copy(exe, info.ArgumentList[^1]);
            }
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.Environment["MONO_REGISTRY_PATH"] = registry;
            using var process = Process.Start(info);
            // Input is closed before output is read, otherwise the program could wait for a key
            // while the test waits for output.
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>
        /// Returns "type:text" of the single value with that name, null if none; SingleOrDefault
        /// throws if the name appears twice.
        /// </summary>
        static string Value(string registry, string key, string name) {
            return XDocument.Load(Path.Combine(registry, Services, key, "values.xml")).Root.Elements("value")
                .Where(v => (string)v.Attribute("name") == name)
                .Select(v => (string)v.Attribute("type") + ":" + v.Value).SingleOrDefault();
        }

        [Fact]
        public void AsAdministratorSetsBothKeysAndKeepsOtherValues() {
            string registry = NewFolder();
            // A seeded Start value shows that writing SvcHostSplitDisable leaves other values in
            // place.
            Directory.CreateDirectory(Path.Combine(registry, Services, "rapimgr"));
            File.WriteAllText(Path.Combine(registry, Services, "rapimgr", "values.xml"),
                "<values><value name=\"Start\" type=\"int\">3</value></values>");

            string output = Run(registry);

            Assert.Contains("Success", output);
            Assert.Contains("Please restart your computer for the change to take effect", output);
            Assert.Equal("int:1", Value(registry, "rapimgr", "SvcHostSplitDisable"));
            Assert.Equal("int:1", Value(registry, "wcescomm", "SvcHostSplitDisable"));
            Assert.Equal("int:3", Value(registry, "rapimgr", "Start"));
        }

        [Fact]
        public void WithoutAdministratorWritesNothing() {
            string registry = NewFolder();

            string output = Run(registry, asNobody: true);

            Assert.Contains("You need to run this program as Administrator", output);
            // An empty folder means no key or value was written.
            Assert.Empty(Directory.GetFileSystemEntries(registry));
        }

        [Fact]
        public void FailureOnRapiMgrStillSetsWcesComm() {
            string registry = NewFolder();
            Directory.CreateDirectory(Path.Combine(registry, Services));
            // A plain file stands where the rapimgr key folder would be, so writing that key fails
            // while wcescomm is still set.
            File.WriteAllText(Path.Combine(registry, Services, "rapimgr"), "");

            string output = Run(registry);

            Assert.Contains(@"Failed in HKLM\SYSTEM\CurrentControlSet\Services\RapiMgr registry", output);
            Assert.Equal("int:1", Value(registry, "wcescomm", "SvcHostSplitDisable"));
            Assert.DoesNotContain("Success", output);
        }
    }
}
