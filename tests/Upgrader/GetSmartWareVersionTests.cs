/*
 * Tests the lookup of an installed program's file version and its comparison with the version
 * given in VCDVersion.xml. A class fixture compiles, once for the whole class, a small assembly
 * whose file version is 1.2.1.6. Each test copies that assembly into Program Files folders under
 * its own temporary root, which the ProgramFiles and ProgramFiles(x86) variables are pointed at.
 * The working folder moves into the root so that ToInstall's XML lands where the lookup reads it.
 * The cached installed version is cleared before and after each test.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using Microsoft.CSharp;
using WD_SmartWare_Upgrader.Utilities;
using Xunit;

namespace Tests.Upgrader
{
    /// <summary>Builds the stand-in for the installed program: an assembly with file version 1.2.1.6.</summary>
    public sealed class InstalledProgram : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public string FileName { get { return Path.Combine(Folder, "program.dll"); } }

        public InstalledProgram()
        {
            Directory.CreateDirectory(Folder);
            // The source holds only an AssemblyFileVersion attribute, so the built file carries a
            // version resource reading 1.2.1.6.
            CompilerResults built = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { OutputAssembly = FileName },
                "[assembly: System.Reflection.AssemblyFileVersion(\"1.2.1.6\")]");
            Assert.Empty(built.Errors);
        }

        public void Dispose() { Directory.Delete(Folder, true); }
    }

    /// <summary>
    /// Runs the lookup through its real DllImports, which the dllmap sends to the native stand-in:
    /// the Program Files folders come from the ProgramFiles and ProgramFiles(x86) variables, and
    /// VCDVersion.xml from the current folder.
    /// </summary>
    public sealed class GetSmartWareVersionTests : IDisposable, IClassFixture<InstalledProgram>
    {
        const string FrontParlor = "Contoso Storage/DALMEVIA SmartWare/Front Parlor";
        readonly InstalledProgram program;
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own root.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string currentDir = Environment.CurrentDirectory;
        /// <summary>
        /// The log is shared across tests and runs and keeps growing, so the last test reads only
        /// the text added after it started.
        /// </summary>
        readonly string log = Path.Combine(Path.GetTempPath(), "Upgrader.log");

        public GetSmartWareVersionTests(InstalledProgram program)
        {
            this.program = program;
            Directory.CreateDirectory(Path.Combine(root, "work"));
            Environment.CurrentDirectory = Path.Combine(root, "work");
            Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(root, "pf"));
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", Path.Combine(root, "pf86"));
            // Without this, a version found by an earlier test would be reused.
            ForgetInstalledVersion();
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = currentDir;
            Environment.SetEnvironmentVariable("ProgramFiles", null);
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", null);
            ForgetInstalledVersion();
            Directory.Delete(root, true);
        }

        /// <summary>The installed version is cached for the process; each test starts without it.</summary>
        static void ForgetInstalledVersion()
        {
            // Setting the static Version property to null drops the cached result, so the next
            // lookup searches again.
            typeof(GetSmartWareVersion).GetProperty("Version").SetValue(null, null);
        }

        string Install(string programFiles, string folder)
        {
            string dir = Path.Combine(root, programFiles, folder);
            Directory.CreateDirectory(dir);
            // The copy takes the executable name whose version the lookup reads.
            File.Copy(program.FileName, Path.Combine(dir, "WDSmartWare.exe"));
            return dir;
        }

        static void ToInstall(string version)
        {
            File.WriteAllText("VCDVersion.xml", "<vcd><version>" + version + "</version></vcd>");
        }

        [Fact]
        public void Compare_RanksVersionToInstallAgainstInstalledProgram()
        {
            Install("pf86", FrontParlor);
            GetSmartWareVersion version = new GetSmartWareVersion();
            Assert.Equal("1.2.1.6", version.getInstalledVersionString());

            // Only major.minor.build count; the numbers compare as numbers, not as text.
            ToInstall("1.2.1.9");
            Assert.Equal(0, version.compareSmartWareVersions());
            ToInstall("1.2.0.9");
            Assert.Equal(1, version.compareSmartWareVersions());
            ToInstall("1.10.0.0");
            Assert.Equal(-1, version.compareSmartWareVersions());
            Assert.Equal("1.10.0.0", version.getVersionToInstall());
        }

        [Fact]
        public void InstalledProgram_IsFoundInX86FolderThenInParentFolderUnderNativeProgramFiles()
        {
            string x86 = Install("pf86", FrontParlor);
            Install("pf", FrontParlor);
            // Both folders hold a copy, and the one under pf86 must win. Backslashes become
            // slashes so the prefix check matches either separator.
            Assert.StartsWith(x86, new GetSmartWareVersion().getInstalledVersionInfo().FileName.Replace('\\', '/'));

            // With no x86 folder the native one is searched; the fallback looks one folder up, there only.
            Directory.Delete(Path.Combine(root, "pf86"), true);
            Directory.Delete(Path.Combine(root, "pf"), true);
            // With the variable and the cache cleared, the next lookup searches only the native
            // folder.
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", null);
            ForgetInstalledVersion();
            // This copy sits one level above FrontParlor, where only the fallback can find it.
            string parent = Install("pf", "Contoso Storage/DALMEVIA SmartWare");
            Assert.StartsWith(parent, new GetSmartWareVersion().getInstalledVersionInfo().FileName.Replace('\\', '/'));
        }

        [Fact]
        public void Compare_GivesMinusOneWhenNothingIsInstalled()
        {
            ToInstall("1.2.1.6");
            GetSmartWareVersion version = new GetSmartWareVersion();
            // With nothing installed, the installed version string is empty and the comparison
            // gives -1.
            Assert.Equal(-1, version.compareSmartWareVersions());
            Assert.Equal("", version.getInstalledVersionString());
        }

        [Fact]
        public void Compare_RanksAnInstalledProgramWithoutVersionResourceAsOlder()
        {
            // Overwriting the copy with plain text leaves a file with no version resource, so
            // FileVersion is null.
            File.WriteAllText(Path.Combine(Install("pf86", FrontParlor), "WDSmartWare.exe"), "no version resource");
            ToInstall("1.2.1.6");
            GetSmartWareVersion version = new GetSmartWareVersion();
            Assert.Null(version.getInstalledVersionInfo().FileVersion);
            Assert.Equal(-1, version.compareSmartWareVersions());
        }

        [Fact]
        public void VersionToInstall_IsEmptyAndLoggedWhenXmlIsMissingOrHasNoVersion()
        {
            Install("pf86", FrontParlor);
            GetSmartWareVersion version = new GetSmartWareVersion();
            // The log's length before the calls marks where this test's text begins.
            long logged = File.Exists(log) ? new FileInfo(log).Length : 0;
            Assert.Equal(-1, version.compareSmartWareVersions());
            Assert.Equal("", version.getVersionToInstall());
            // This is valid XML without a version element. The asserts below expect a
            // NullReferenceException logged for it, and a FileNotFoundException naming
            // VCDVersion.xml for the earlier missing file.
            File.WriteAllText("VCDVersion.xml", "<vcd><release>1.2.1.6</release></vcd>");
            Assert.Equal(-1, version.compareSmartWareVersions());

            string added = File.ReadAllText(log).Substring((int)logged);
            Assert.Contains("FileNotFoundException", added);
            Assert.Contains("VCDVersion.xml", added);
            Assert.Contains("NullReferenceException", added);
        }
    }
}
