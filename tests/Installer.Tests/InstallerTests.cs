/*
 * Tests the installer in two ways. InstallerTests copies the built Installer.exe into a fresh
 * temporary folder, runs it under mono, and judges it by exit code, written files and log.
 * WizardEngineTests call WizardLayout and WizardForm directly in-process, sharing the folder and
 * property-file helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using WizardEngine;
using Xunit;

namespace Installer.Tests
{
    // Runs Installer.exe alone in a new folder, as a user does.
    public class InstallerTests
    {
        /// <summary>
        /// The folder of the test assembly, which holds Installer.exe and the ReadMe.txt the
        /// installed product must match.
        /// </summary>
        static readonly String testDirectory = AppDomain.CurrentDomain.BaseDirectory;

        internal static String NewFolder()
        {
            // A new GUID per call keeps each test's files apart.
            String folder = Path.Combine(Path.GetTempPath(), "InstallerTests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static String WriteProperties(String folder, String language, String installDirectory)
        {
            String file = Path.Combine(folder, "props.xml");
            // Writes exactly the two properties CheckProperties knows, in the shape ReadProperties
            // accepts.
            File.WriteAllText(file, String.Format("<Properties><Property Name=\"Language\" Value=\"{0}\" />" +
                "<Property Name=\"InstallDirectory\" Value=\"{1}\" /></Properties>", language, installDirectory));
            return file;
        }

        static Process Start(String folder, String arguments)
        {
            File.Copy(Path.Combine(testDirectory, "Installer.exe"), Path.Combine(folder, "Installer.exe"));
            // Each run gets the test folder as both its working directory and its TMPDIR.
            ProcessStartInfo info = new ProcessStartInfo("mono", "Installer.exe " + arguments);
            info.WorkingDirectory = folder;
            info.UseShellExecute = false;
            info.EnvironmentVariables["TMPDIR"] = folder;
            return Process.Start(info);
        }

        static int Run(String folder, String arguments)
        {
            Process process = Start(folder, arguments);
            // Fails the test if the process runs longer than 60 seconds.
            Assert.True(process.WaitForExit(60000));
            return process.ExitCode;
        }

        static String Log(String folder)
        {
            return File.ReadAllText(Path.Combine(folder, "ixvevo", "wja", "Installer", "Installer.log"));
        }

        [Fact]
        public void ExtractWritesDefaultProperties()
        {
            String folder = NewFolder();
            // No file is read in extract mode, so the written properties are the built-in
            // defaults: two entries.
            Assert.Equal(0, Run(folder, "-x=props.xml"));

            Dictionary<String, String> properties = new Dictionary<String, String>();
            foreach (XElement property in XElement.Load(Path.Combine(folder, "props.xml")).Elements("Property"))
                properties.Add((String)property.Attribute("Name"), (String)property.Attribute("Value"));
            Assert.Equal(2, properties.Count);
            Assert.Equal("en", properties["Language"]);
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                      "Program"), properties["InstallDirectory"]);
        }

        [Fact]
        public void SilentInstallsProduct()
        {
            String folder = NewFolder(), target = Path.Combine(folder, "target");
            WriteProperties(folder, "de", target);
            // German is a served language, and the installed ReadMe.txt must have the same text as
            // the copy beside the tests.
            Assert.Equal(0, Run(folder, "-s=props.xml"));
            Assert.Equal(File.ReadAllText(Path.Combine(testDirectory, "ReadMe.txt")),
                         File.ReadAllText(Path.Combine(target, "ReadMe.txt")));
        }

        [Fact]
        public void SilentRefusesLanguageNotServed()
        {
            String folder = NewFolder(), target = Path.Combine(folder, "target");
            WriteProperties(folder, "fr", target);
            // French has no text table, so the check fails before Install. No target folder is
            // created, and the run must end with exit code 1.
            Assert.Equal(1, Run(folder, "-s=props.xml"));
            Assert.False(Directory.Exists(target));
            Assert.Contains("Language: \"fr\" is not one of the languages", Log(folder));
        }

        [Fact]
        public void HelpShowsBoxAndWaits()
        {
            String folder = NewFolder();
            Process process = Start(folder, "-?");
            // Still running after five seconds shows the help box is waiting for the user; the
            // test then kills the process.
            Assert.False(process.WaitForExit(5000));
            process.Kill();
            Assert.Contains("Processing arg \"-?\"", Log(folder));
            Assert.DoesNotContain("Exception", Log(folder));
        }
    }

    // Calls the engine in-process; it keeps its state in statics, so these run one after another.
    public class WizardEngineTests
    {
        static Exception ShowSplashScreen(bool interactiveMode, bool validateMode, String propertiesFile)
        {
            return WizardLayout.ShowSplashScreen(interactiveMode, false, validateMode, false, "en",
                                                 propertiesFile, null, Assembly.Load, message => { });
        }

        [Fact]
        public void ValidateThrowsForBrokenRule()
        {
            String folder = InstallerTests.NewFolder();
            Assert.Null(ShowSplashScreen(false, true, InstallerTests.WriteProperties(folder, "en", "relative")));
            // Reading does not apply the rules. In validate mode Start calls CheckProperties,
            // whose exception escapes.
            Exception ex = Assert.Throws<Exception>(() => WizardLayout.Start(false, "Installer.log"));
            Assert.Contains("InstallDirectory: \"relative\" is not a rooted path", ex.Message);
        }

        [Fact]
        public void PropertyRules()
        {
            // An unknown name fails before Language is read, so this dictionary needs no other
            // keys.
            Dictionary<String, String> properties = new Dictionary<String, String> { { "Version", "1" } };
            Assert.Contains("Unknown property \"Version\"",
                            Assert.Throws<Exception>(() => WizardLayout.CheckProperties(properties)).Message);

            String file = Path.Combine(InstallerTests.NewFolder(), "props.xml");
            // These are unclosed XML, the wrong root, and a Property without Value; ReadProperties
            // wraps each one.
            foreach (String text in new String[] { "<Properties>", "<Settings />", "<Properties><Property Name=\"Language\" /></Properties>" })
            {
                File.WriteAllText(file, text);
                Assert.Contains("is not a property file", ShowSplashScreen(false, true, file).Message);
            }
        }

        [Fact]
        public void WizardChecksAndInstallsIntoChosenDirectory()
        {
            String target = Path.Combine(InstallerTests.NewFolder(), "target");
            // Interactive mode with no file leaves the default properties for the wizard.
            Assert.Null(ShowSplashScreen(true, false, null));
            using (WizardForm wizard = new WizardForm(false, "Installer.log"))
            {
                wizard.Show();
                wizard.Next.PerformClick();
                // An empty directory is not rooted, so Next stays on page 1 and shows the reason.
                wizard.DirectoryBox.Text = "";
                wizard.Next.PerformClick();
                Assert.True(wizard.DirectoryBox.Visible);
                Assert.Contains("is not a rooted path", wizard.Message.Text);

                wizard.DirectoryBox.Text = target;
                // A rooted path passes the check, Install creates it, and page 2 labels Next as
                // Finish.
                wizard.Next.PerformClick();
                Assert.Equal("Finish", wizard.Next.Text);
                Assert.True(Directory.Exists(target));
            }
        }
    }
}
