/*
 * Runs the wizard engine as static steps that share state in static fields. SelectLanguage picks a
 * language code, and ShowSplashScreen stores the mode flags, the delegates and the merged
 * properties. Start then writes the default properties to a file, runs WizardForm, validates, or
 * installs silently. Properties are built-in defaults overlaid by an optional XML file, and one
 * rule set checks them for both the wizard and the silent path. Start reads properties, so it
 * needs a prior ShowSplashScreen that returned null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

namespace WizardEngine
{
    /// <summary>
    /// Resolves an assembly by name; Install uses it to load FileListLibrary.
    /// </summary>
    public delegate Assembly GetAssemblyDelegate(String name);

    public delegate void LogDelegate(String message);

    // Entry of the wizard engine; Master calls these static methods through reflection.
    public class WizardLayout
    {
        /// <summary>
        /// Used as window titles, spliced into the texts, and used as the name of the default
        /// install folder.
        /// </summary>
        internal const String productName = "Program";

        // the wizard's texts, keyed by language; English where a key is missing
        static readonly Dictionary<String, Dictionary<String, String>> texts =
            new Dictionary<String, Dictionary<String, String>>
        {
            { "en", new Dictionary<String, String>
                {
                    { "Language", "English" }, { "OK", "OK" }, { "Cancel", "Cancel" },
                    { "Back", "< Back" }, { "Next", "Next >" }, { "Install", "Install" }, { "Finish", "Finish" },
                    { "Loading", "Loading..." },
                    { "Welcome", "Welcome to the installer of " + productName + ". Press Next to go on." },
                    { "Directory", "Install " + productName + " into this directory:" },
                    { "Installed", productName + " was installed to {0}." },
                    { "Failed", productName + " could not be installed.\n{0}\nLog file: {1}" },
                    { "Valid", "The property file {0} is valid." },
                } },
            { "de", new Dictionary<String, String>
                {
                    { "Language", "Deutsch" }, { "Cancel", "Abbrechen" },
                    { "Back", "< Zurück" }, { "Next", "Weiter >" }, { "Install", "Installieren" }, { "Finish", "Fertig" },
                    { "Loading", "Wird geladen..." },
                    { "Welcome", "Willkommen beim Installationsprogramm von " + productName + ". Klicken Sie auf Weiter." },
                    { "Directory", productName + " in dieses Verzeichnis installieren:" },
                    { "Installed", productName + " wurde nach {0} installiert." },
                    { "Failed", productName + " konnte nicht installiert werden.\n{0}\nProtokolldatei: {1}" },
                    { "Valid", "Die Eigenschaftsdatei {0} ist gültig." },
                } },
        };

        // kept by ShowSplashScreen for Start
        static bool interactiveMode, extractMode, validateMode;
        /// <summary>
        /// The file extract mode writes to, and the file named in the validate message.
        /// </summary>
        static String propertiesFile;
        static GetAssemblyDelegate getAssembly;
        internal static LogDelegate log;
        /// <summary>
        /// The merged properties; null until ShowSplashScreen gets past ReadProperties.
        /// </summary>
        internal static Dictionary<String, String> properties;

        /// <summary>
        /// Returns the code of the chosen language, or null when the dialog is cancelled. Without
        /// interaction it returns the file's Language, which ReadProperties always supplies, or
        /// "en"; it does not check that code against the texts.
        /// </summary>
        public static String SelectLanguage(bool interactiveMode, String propertiesFile)
        {
            String languageCode = propertiesFile != null && File.Exists(propertiesFile) ?
                                    ReadProperties(propertiesFile)["Language"] : "en";
            if (!interactiveMode)
                return languageCode;

            List<String> languageCodes = texts.Keys.ToList();
            using (Form dialog = NewForm(new Form(), productName, 260, 150))
            {
                ListBox list = Place(dialog, new ListBox(), null, 12, 12, 236, 84);
                foreach (String code in languageCodes)
                    list.Items.Add(texts[code]["Language"]);
                // A code that is not in the table, such as "fr", gives IndexOf -1, so the first
                // entry is preselected.
                list.SelectedIndex = Math.Max(0, languageCodes.IndexOf(languageCode));
                // The dialog's own labels use Translate, so they follow the current UI culture
                // rather than the preselected language.
                dialog.AcceptButton = Place(dialog, new Button { DialogResult = DialogResult.OK },
                                            Translate("OK"), 92, 110, 75, 25);
                dialog.CancelButton = Place(dialog, new Button { DialogResult = DialogResult.Cancel },
                                            Translate("Cancel"), 173, 110, 75, 25);
                return dialog.ShowDialog() == DialogResult.OK ? languageCodes[list.SelectedIndex] : null;
            }
        }

        /// <summary>
        /// Returns any exception instead of throwing it, and null on success, so the caller decides
        /// how to report it.
        /// </summary>
        public static Exception ShowSplashScreen(bool interactiveMode,
                                                 bool extractMode,
                                                 bool validateMode,
                                                 bool silentMode,
                                                 String languageCode,
                                                 String propertiesFile,
                                                 String runtimeDirectory,
                                                 GetAssemblyDelegate getAssembly,
                                                 LogDelegate log)
        {
            Form splash = null;
            try
            {
                WizardLayout.interactiveMode = interactiveMode;
                WizardLayout.extractMode = extractMode;
                WizardLayout.validateMode = validateMode;
                WizardLayout.propertiesFile = propertiesFile;
                WizardLayout.getAssembly = getAssembly;
                WizardLayout.log = log;

                if (interactiveMode)
                {
                    splash = NewForm(new Form(), productName, 300, 90);
                    splash.FormBorderStyle = FormBorderStyle.None;
                    Place(splash, new Label { Font = new Font(splash.Font.FontFamily, 16) },
                          productName, 12, 12, 276, 36);
                    Place(splash, new Label(), Translate("Loading"), 12, 56, 276, 20);
                    // Refresh paints the splash at once, because no message loop runs while the
                    // properties are read.
                    splash.Show();
                    splash.Refresh();
                }

                // Extract mode ignores the file and keeps the default language, so Start writes
                // the built-in defaults. Otherwise the language chosen earlier overrides the
                // file's.
                properties = ReadProperties(extractMode ? null : propertiesFile);
                if (!extractMode)
                    properties["Language"] = languageCode;
                foreach (KeyValuePair<String, String> property in properties)
                    log(String.Format("Property {0} = \"{1}\"", property.Key, property.Value));
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
            finally
            {
                // The splash is closed on every path, including a failing read.
                if (splash != null)
                    splash.Close();
            }
        }

        /// <summary>
        /// Extract mode takes precedence over interactive mode. On the silent path the exception
        /// from CheckProperties escapes to the caller.
        /// </summary>
        public static void Start(bool developerMode, String logPath)
        {
            if (extractMode)
            {
                // Writes one Property element with Name and Value per entry under Properties, the
                // same shape ReadProperties accepts.
                new XElement("Properties", properties.Select(property =>
                    new XElement("Property", new XAttribute("Name", property.Key),
                                             new XAttribute("Value", property.Value)))).Save(propertiesFile);
                log(String.Format("Wrote default properties to \"{0}\".", propertiesFile));
            }
            else if (interactiveMode)
            {
                Application.Run(new WizardForm(developerMode, logPath));
            }
            else
            {
                CheckProperties(properties);
                if (validateMode)
                    MessageBox.Show(String.Format(Translate("Valid"), propertiesFile), productName,
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    Install();
            }
        }

        // The property rules: throws for the first one that is broken.
        public static void CheckProperties(Dictionary<String, String> properties)
        {
            // Any key other than the two known ones fails first, for example Version. A missing
            // Language or InstallDirectory key throws KeyNotFoundException instead, though
            // ReadProperties always supplies both.
            foreach (String name in properties.Keys)
                if (name != "Language" && name != "InstallDirectory")
                    throw new Exception(String.Format("Unknown property \"{0}\".", name));

            if (!texts.ContainsKey(properties["Language"]))
                throw new Exception(String.Format("Property Language: \"{0}\" is not one of the languages {1}.",
                                                  properties["Language"], String.Join(", ", texts.Keys)));

            String installDirectory = properties["InstallDirectory"];
            // Only rootedness is checked, not existence, so an empty string or "relative" fails.
            if (!Path.IsPathRooted(installDirectory))
                throw new Exception(String.Format("Property InstallDirectory: \"{0}\" is not a rooted path.",
                                                  installDirectory));
        }

        // Creates the install directory and extracts the embedded folder Product into it.
        internal static void Install()
        {
            // Extract writes to names relative to the current directory. The process-wide current
            // directory therefore points at the install directory during the call and is restored
            // even when extraction throws.
            String installDirectory = properties["InstallDirectory"];
            log(String.Format("Installing to \"{0}\"...", installDirectory));
            Directory.CreateDirectory(installDirectory);

            String currentDirectory = Environment.CurrentDirectory;
            Environment.CurrentDirectory = installDirectory;
            try
            {
                // The extractor's own exception surfaces wrapped in TargetInvocationException.
                getAssembly("FileListLibrary").GetType("Installer.FileList").GetMethod("Extract")
                    .Invoke(null, new Object[] { "Product" });
            }
            finally
            {
                Environment.CurrentDirectory = currentDirectory;
            }
            log("Install done.");
        }

        // The defaults, with the properties of the file where one is given.
        static Dictionary<String, String> ReadProperties(String file)
        {
            // The defaults are "en" and a Program folder under local application data. File
            // entries overwrite them by name, and a later duplicate name wins.
            Dictionary<String, String> result = new Dictionary<String, String>();
            result["Language"] = "en";
            result["InstallDirectory"] = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), productName);
            if (file == null)
                return result;

            try
            {
                // A missing file raises an exception other than XmlException, which passes through
                // unwrapped.
                XElement root = XElement.Load(file);
                if (root.Name != "Properties")
                    throw new XmlException("The root element is not <Properties>.");
                foreach (XElement property in root.Elements())
                {
                    if (property.Name != "Property" || property.Attribute("Name") == null ||
                        property.Attribute("Value") == null)
                        throw new XmlException("Expected <Property Name=\"...\" Value=\"...\" />.");
                    result[property.Attribute("Name").Value] = property.Attribute("Value").Value;
                }
            }
            catch (XmlException ex)
            {
                // Malformed XML, a wrong root and an incomplete Property element all become this
                // one message, with the XmlException as the inner exception.
                throw new Exception(String.Format("Property file \"{0}\" is not a property file.", file), ex);
            }
            return result;
        }

        /// <summary>
        /// Uses the table whose key equals CurrentUICulture.Name exactly. Otherwise, or when that
        /// table lacks the key (as German does for OK), it uses the English text. A key missing
        /// from English too throws KeyNotFoundException.
        /// </summary>
        internal static String Translate(String key)
        {
            Dictionary<String, String> table;
            String text;
            if (texts.TryGetValue(Thread.CurrentThread.CurrentUICulture.Name, out table) &&
                table.TryGetValue(key, out text))
                return text;
            return texts["en"][key];
        }

        /// <summary>
        /// Makes a fixed-size, centred dialog without maximize or minimize boxes, and returns the
        /// same form so calls can chain.
        /// </summary>
        internal static Form NewForm(Form form, String title, int width, int height)
        {
            form.Text = title;
            form.ClientSize = new Size(width, height);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = form.MinimizeBox = false;
            form.StartPosition = FormStartPosition.CenterScreen;
            return form;
        }

        /// <summary>
        /// Returns the control as its own type, so callers can attach handlers or assign it in one
        /// expression.
        /// </summary>
        internal static T Place<T>(Control parent, T control, String text, int x, int y, int width, int height)
            where T : Control
        {
            control.Text = text;
            control.SetBounds(x, y, width, height);
            parent.Controls.Add(control);
            return control;
        }
    }
}
