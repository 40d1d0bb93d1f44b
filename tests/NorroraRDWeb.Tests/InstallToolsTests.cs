/*
 * Runs InstallTools.exe under mono against a fake IIS applicationHost.config, a WMI data file and
 * the run's Mono registry, all named through environment variables. The tests check exit codes,
 * printed output and the files the tool rewrites. The codes asserted are 0 for success, 1 when
 * addHttpModule can't find the web application, and 2 for a bad command line. Code 3 covers a
 * check that finds nothing and an unknown vDir operation. xUnit builds a new instance for each
 * test, so every test starts from its own fresh folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace NorroraRDWeb.Tests
{
    /// <summary>Runs the built InstallTools.exe as the installer does, on files made for each test.</summary>
    public class InstallToolsTests
    {
        private readonly string dir = Directory.CreateDirectory(Path.Combine(TestEnvironment.RegistryPath, "install-" + Guid.NewGuid().ToString("N"))).FullName;
        private string hostConfig => Path.Combine(dir, "applicationHost.config");
        private string pagesConfig => Path.Combine(dir, "pages", "web.config");

        public InstallToolsTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "pages"));
            // Sets up two applications: the root, and /RDWeb/Pages in the RDWebAccess pool. Their
            // folders are this folder and its pages subfolder, so the tool writes the web.config
            // that pagesConfig names.
            File.WriteAllText(hostConfig, $@"<configuration><system.applicationHost>
  <applicationPools><add name='RDWebAccess' /></applicationPools>
  <sites><site name='Default Web Site' id='1'>
    <application path='/'><virtualDirectory path='/' physicalPath='{dir}' /></application>
    <application path='/RDWeb/Pages' applicationPool='RDWebAccess'><virtualDirectory path='/' physicalPath='{dir}/pages' /></application>
  </site></sites>
</system.applicationHost></configuration>");
            // Lists only the IIS feature, with ID 2, so an IIS check finds it and an RD Web check
            // does not.
            File.WriteAllText(Path.Combine(dir, "wmi.xml"), "<wmi><Win32_ServerFeature ID='2' Name='Web Server (IIS)' /></wmi>");
        }

        private (int code, string output) run(string arguments)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallTools.exe") + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["IIS_APPLICATION_HOST_CONFIG"] = hostConfig;
            start.EnvironmentVariables["WMI_DATA_FILE"] = Path.Combine(dir, "wmi.xml");
            // Uses the same registry folder as the test process, so keys the tool writes can be
            // read back here.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = TestEnvironment.RegistryPath;
            using (var process = Process.Start(start))
            {
                // Stdout is read to its end before stderr, and both come back as one text.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        [Fact]
        public void AddHttpModuleWritesTheTypeFromTheDllAndUpdatesInPlace()
        {
            // Path of the built assembly, without an extension.
            string dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NorroraRDWeb");
            Assert.Equal(0, run($"addHttpModule -w RDWeb/Pages -n Norrora -d \"{dll}\" -t Norrora.RDWeb.WebAccessModule").code);
            // This call differs only in the case of the path and in the type. It must update the
            // existing Norrora entry, leaving one entry with the later type and the full assembly
            // name of the built NorroraRDWeb.
            Assert.Equal(0, run($"addHttpModule -w rdweb/pages -n Norrora -d \"{dll}\" -t Norrora.RDWeb.WebClientModule").code);
            var modules = XDocument.Load(pagesConfig).Root.Element("system.webServer").Element("modules").Elements("add");
            var module = Assert.Single(modules);
            Assert.Equal("Norrora.RDWeb.WebClientModule, NorroraRDWeb, Version=" + typeof(Norrora.RDWeb.WebAccessModule).Assembly.GetName().Version + ", Culture=neutral, PublicKeyToken=null", (string)module.Attribute("type"));
            // A web application missing from applicationHost.config gives exit code 1.
            Assert.Equal(1, run($"addHttpModule -w RDWeb/Missing -n Norrora -d \"{dll}\" -t T").code);
        }

        [Fact]
        public void RemoveHttpModuleRemovesItAndIsNoErrorWhenAbsent()
        {
            File.WriteAllText(pagesConfig, "<configuration><system.webServer><modules><add name='Norrora' type='T' /><add name='Other' type='O' /></modules></system.webServer></configuration>");
            Assert.Equal(0, run("removeHttpModule -w RDWeb/Pages -n Norrora").code);
            // Removing again, with nothing left to remove, still exits 0, and the other module
            // stays.
            Assert.Equal(0, run("removeHttpModule -w RDWeb/Pages -n Norrora").code);
            Assert.Equal(new[] { "Other" }, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(XDocument.Load(pagesConfig).Descendants("add"), add => (string)add.Attribute("name"))));
        }

        [Fact]
        public void FeatureChecksAnswerFromTheServerFeatures()
        {
            Assert.Equal(0, run("checkIIS").code);
            Assert.Equal(3, run("checkRDWeb").code);
            var list = run("listServerFeatures");
            Assert.Equal(0, list.code);
            // The feature list prints each name and its ID separated by " ; ".
            Assert.Contains("Web Server (IIS) ; 2", list.output);
        }

        [Fact]
        public void CheckForAppInIIS()
        {
            Assert.Equal(0, run("checkForAppInIIS -w RDWeb/Pages").code);
            Assert.Equal(3, run("checkForAppInIIS -w RDWeb/Missing").code);
        }

        [Fact]
        public void AppPoolRecycle()
        {
            Assert.Contains("recycled", run("appPool -o recycle -n RDWebAccess").output);
            var missing = run("appPool -o recycle -n Missing");
            // An unknown pool is reported in the output with exit code 0, not as a failure.
            Assert.Equal(0, missing.code);
            Assert.Contains("Can not find app pool", missing.output);
        }

        [Fact]
        public void VirtualDirectoryAddUpdateRemove()
        {
            // SingleOrDefault throws if /norrora appears twice, so the second add must update the
            // first entry rather than add another.
            Func<XElement> norrora = () => System.Linq.Enumerable.SingleOrDefault(XDocument.Load(hostConfig).Descendants("virtualDirectory"), v => (string)v.Attribute("path") == "/norrora");
            Assert.Equal(0, run($"vDir -o add -n norrora -a \"\" -p {dir}/a").code);
            Assert.Equal(0, run($"vDir -o add -n norrora -a \"\" -p {dir}/b").code);
            Assert.Equal(dir + "/b", (string)norrora().Attribute("physicalPath"));
            string before = File.ReadAllText(hostConfig);
            // An unknown operation exits 3 and leaves the config byte for byte as it was.
            Assert.Equal(3, run($"vDir -o rename -n norrora -a \"\" -p {dir}/c").code);
            Assert.Equal(before, File.ReadAllText(hostConfig));
            Assert.Equal(0, run($"vDir -o remove -n norrora -a \"\" -p x").code);
            Assert.Null(norrora());
        }

        [Fact]
        public void SecretSessionKeyIsWrittenWhereTheSettingsProviderReadsIt()
        {
            Assert.Equal(0, run(@"secretSessionKey -o generate -r 'SOFTWARE\NorroraTests\Generated' -n secretSessionKey").code);
            var settings = new Norrora.RDWeb.Settings.WindowsRegistryBasedNorroraSettingsProvider { BaseRegistryPath = @"SOFTWARE\NorroraTests\Generated" }.LoadSettings();
            // The key the tool writes to the registry is read back through the settings provider
            // and must be 56 characters long.
            Assert.Equal(56, settings.SessionSecretKey.Length);
        }

        [Fact]
        public void BadCommandLineExits2()
        {
            // A missing required option and an unknown verb both exit 2.
            Assert.Equal(2, run("addHttpModule -w RDWeb/Pages").code);
            Assert.Equal(2, run("bogus").code);
        }
    }
}
