/*
 * Bootstraps an installer: it turns command-line switches into static mode flags, writes an
 * embedded compressed library to disk, and then drives a separately loaded wizard engine entirely
 * through reflection. Go opens an appending log file and points console output and error at it, so
 * everything written through Log or Console lands in that file. The startup order matters: the
 * embedded library is written out before its Extract method is invoked, the language is chosen
 * before the UI culture is set, and the splash-screen step must return no exception before the
 * wizard starts. Assemblies loaded by name are cached in a shared dictionary. Delegates to
 * GetAssembly and Log are handed to the wizard engine so it can call back into this class.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Globalization;
using System.Text;
using System.IO.Compression;

namespace Installer
{
    /// <summary>
    /// Holds only static state and methods; the private constructor below keeps it from being
    /// instantiated.
    /// </summary>
    internal class Master
    {
        /// <summary>
        /// Manifest resource names are built as namespace.folder.library plus this suffix, e.g.
        /// "Installer.Start.FileListLibrary.dll.compress".
        /// </summary>
        private const String dllCompressSuffix = ".dll.compress";
        /// <summary>
        /// Gives the name of the extracted file, e.g. "FileListLibrary.dll", which is a relative
        /// path and so is written into the current working directory.
        /// </summary>
        private const String dllSuffix = ".dll";
        private const String pdbCompressSuffix = ".pdb.compress";
        private const String dllSizeSuffix = ".dll.size";
        private const String pdbSizeSuffix = ".pdb.size";

        // application arguments
        static String languageCode = "en", logPath = null;

        /// <summary>
        /// Keyed by the exact name string passed to GetAssembly, so each name is loaded once; a
        /// failed load is never added, so a later call tries again.
        /// </summary>
        static Dictionary<String, Assembly> assemblyCache = new Dictionary<String, Assembly>();

        // program arguments
        static bool interactiveMode = true,
                    extractMode = false,
                    validateMode = false,
                    silentMode = false,
                    developerMode = false;
        /// <summary>
        /// exeName keeps "Installer" unless Go can read the entry assembly's name; it names the log
        /// folder, the log file and the help text.
        /// </summary>
        static String propertiesFile = null, runtimeDirectory = null, exeName = "Installer";

        /// <summary>
        /// Windows Forms dialogs need a single-threaded apartment; the exit code is 0 for success,
        /// help or cancel and 1 for any reported error.
        /// </summary>
        [STAThread]
        static int Main(String[] args)
        {
            return Go(args);
        }

        static int Go(String[] args)
        {
            // determine the name of the executable
            Assembly assembly = Assembly.GetEntryAssembly();
            // GetEntryAssembly can return null, for instance when the process is started from
            // unmanaged code, in which case the default name stays.
            if (assembly != null)
            {
                AssemblyName assemblyName = assembly.GetName();
                if (assemblyName != null)
                    exeName = assemblyName.Name;
            }

            // create log file
            String logDir = System.IO.Path.GetTempPath();
            // The log goes to temp\ixvevo\wja\<exeName>\<exeName>.log; CreateDirectory creates
            // every missing level and does nothing if the folder exists.
            logDir = System.IO.Path.Combine(logDir, "ixvevo");
            logDir = System.IO.Path.Combine(logDir, "wja");
            logDir = System.IO.Path.Combine(logDir, exeName);
            Directory.CreateDirectory(logDir);
            logPath = System.IO.Path.Combine(logDir, exeName + ".log");


            // super high- level error handler
            using (StreamWriter log = new StreamWriter(logPath, true))
            {
                // Opening the writer with append set to true keeps earlier runs in the file, and
                // AutoFlush writes each line at once so the log survives a crash.
                log.AutoFlush = true;
                Console.SetOut(log);
                Console.SetError(log);
                Console.WriteLine("==================================================");
                Console.WriteLine("Installer Log File: {0}", logPath);
                Console.WriteLine("Start Date: {0} - Start Time: {1}",
                                     DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString());
                Console.WriteLine("--------------------------------------------------");

                try
                {
                    // ProcessArgs returns false only after showing help, which ends the run with
                    // code 0; validation failures throw and give code 1.
                    if (!ProcessArgs(args))
                        return 0;
                }
                catch (Exception ex)
                {
                    ProcessTopLevelException(ex);
                    return 1;
                }
            }


            // The first writer was disposed when its block ended, so a new appending writer is
            // opened on logPath, which a -log= argument may have changed, and the console is
            // redirected again.
            using (StreamWriter log = new StreamWriter(logPath, true))
            {
                log.AutoFlush = true;
                Console.SetOut(log);
                Console.SetError(log);
                Console.WriteLine("==================================================");
                Console.WriteLine("Installer Log File: {0}", logPath);
                Console.WriteLine("Start Date: {0} - Start Time: {1}",
                                     DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString());
                Console.WriteLine("--------------------------------------------------");

                try
                {
                    // extract necessary dlls
                    ExtractEmbeddedAssembly("Installer", "Start", "FileListLibrary");
                    // Extract is reached through GetAssembly("FileListLibrary"), so it relies on
                    // the library written by the line above being loadable.
                    Extract("Wizard");

                    // Both calls configure Windows Forms rendering and must come before the wizard
                    // engine creates its first window.
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    // A null language from the wizard engine means the user canceled, which ends
                    // the run normally with code 0.
                    languageCode = SelectLanguage(interactiveMode, propertiesFile);
                    Log("LanguageCode = {0}", languageCode);
                    if (languageCode == null)
                    {
                        Log("Language selection canceled.  Exiting installer.");
                        return 0; // cancel
                    }
                    // An unknown language code makes the CultureInfo constructor throw, which the
                    // handler below reports with code 1.
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(languageCode);

                    // The splash-screen step returns its failure instead of throwing it; the
                    // failure is wrapped below so the error box shows "Error during
                    // initialization." followed by the inner message.
                    Exception exception = ShowSplashScreen(

                                            // wizard layout arguments                            
                                            interactiveMode,
                                            extractMode,
                                            validateMode,
                                            silentMode,
                                            languageCode,
                                            propertiesFile,
                                            runtimeDirectory
                                            );

                    if (exception != null)
                    {
                        throw new System.Exception("Error during initialization.", exception);
                    }


                    // Master will call into WizardLayout
                    StartWizard(developerMode, logPath);
                }
                catch (Exception ex)
                {
                    ProcessTopLevelException(ex);
                    return 1;
                }

            }

            return 0;
        }

        /// <summary>
        /// The full exception always goes to the log through Console.Error; the dialog shows the
        /// full trace only in developer mode and otherwise one line per message down the
        /// inner-exception chain, so a TargetInvocationException from a reflected call still shows
        /// the real cause. Extract and silent modes get no dialog.
        /// </summary>
        static void ProcessTopLevelException(Exception ex)
        {
            // log error
            Console.Error.WriteLine(ex.ToString());
            StringBuilder message = new StringBuilder();
            if (developerMode)
                message.AppendLine(ex.ToString());
            else
            {
                Exception innerException = ex;
                do
                {
                    message.AppendLine(innerException.Message);
                    innerException = innerException.InnerException;
                }
                while (innerException != null);
            }

            // show error box
            if (interactiveMode || validateMode)
                MessageBox.Show(message.ToString(), "Internal Error",
                                                  MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Arguments are handled left to right. -x, -v and -s each set their mode and clear the
        /// other three, so the last one wins: "-x=a.xml -s=b.xml" ends in silent mode with b.xml.
        /// Only -z, -log and -? also accept a slash form, and unrecognized arguments are only
        /// logged.
        /// </summary>
        private static bool ProcessArgs(String[] args)
        {
            for (int i = 0; i < args.Length; ++i)
                Log("args[{0}] = \"{1}\"", i, args[i]);

            foreach (String arg in args)
            {
                Log("Processing arg \"{0}\"...", arg);

                if (arg.Equals("-z") || arg.Equals("/z"))
                {
                    developerMode = true;
                }
                else if (arg.StartsWith("-log=") || arg.StartsWith("/log="))
                {
                    // Split('=')[1] keeps the text between the first and second '=', so "-log=a=b"
                    // gives "a"; the path is used only if that file already exists.
                    String result = arg.Split('=')[1];
                    if (result != null && File.Exists(result))
                        logPath = result;
                }
                else if (arg.StartsWith("-x="))
                {
                    extractMode = true;
                    interactiveMode = validateMode = silentMode = false;
                    // "-x=" with nothing after it leaves an empty string here, which later reaches
                    // ValidatePropertiesFile in the modes that check it.
                    propertiesFile = arg.Split('=')[1];
                }
                else if (arg.StartsWith("-v="))
                {
                    validateMode = true;
                    extractMode = interactiveMode = silentMode = false;
                    propertiesFile = arg.Split('=')[1];
                }
                else if (arg.StartsWith("-s="))
                {
                    silentMode = true;
                    extractMode = interactiveMode = validateMode = false;
                    propertiesFile = arg.Split('=')[1];
                }
                else if (arg.StartsWith("-p="))
                {
                    // -p sets the file without changing the mode, so the interactive default or an
                    // earlier mode switch stays in force.
                    propertiesFile = arg.Split('=')[1];
                }
                else if (arg.StartsWith("-r="))
                {
                    runtimeDirectory = arg.Split('=')[1];
                }
                else if (arg.Equals("-?") || arg.Equals("/?"))
                {
                    // Help is shown and parsing stops at once; any arguments after -? are ignored
                    // and the installer exits.
                    StringBuilder helpMessage = new StringBuilder();
                    helpMessage.AppendLine("Interactive Installer:");
                    helpMessage.AppendLine(String.Format("      {0} [-p={{property-file.xml}}]", exeName));
                    helpMessage.AppendLine("            -p is optional");
                    helpMessage.AppendLine("            property-file.xml = path to file containing properties for the installer");
                    helpMessage.AppendLine(String.Format("      Example: {0}", exeName));
                    helpMessage.AppendLine();

                    helpMessage.AppendLine("Extract Property File:");
                    helpMessage.AppendLine(String.Format("      {0} -x={{property-file.xml}}", exeName));
                    helpMessage.AppendLine("            -x is required");
                    helpMessage.AppendLine("            property-file.xml = path to file to be created that will contain default properties for the installer");
                    helpMessage.AppendLine(String.Format("      Example: {0} -x=InstallProperties.xml", exeName));
                    helpMessage.AppendLine();

                    helpMessage.AppendLine("Validate Property File:");
                    helpMessage.AppendLine(String.Format("      {0} -v={{property-file.xml}}", exeName));
                    helpMessage.AppendLine("            -v is required");
                    helpMessage.AppendLine("            property-file.xml = path to file containing properties to be validated");
                    helpMessage.AppendLine(String.Format("      Example: {0} -v=InstallProperties.xml", exeName));
                    helpMessage.AppendLine();

                    helpMessage.AppendLine("Silent Installer:");
                    helpMessage.AppendLine(String.Format("      {0} -s={{property-file.xml}}", exeName));
                    helpMessage.AppendLine("            -s is required");
                    helpMessage.AppendLine("            property-file.xml = path to file containing properties for the installer");
                    helpMessage.AppendLine(String.Format("      Example: {0} -s=InstallProperties.xml", exeName));
                    helpMessage.AppendLine();

                    helpMessage.AppendLine("Display Help:");
                    helpMessage.AppendLine(String.Format("      {0} -?", exeName));
                    helpMessage.AppendLine();

                    MessageBox.Show(helpMessage.ToString(),
                        String.Format("{0} Help", exeName),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);

                    return false;
                }
            }

            // This runs after the loop, so -r and -p may come in either order; "-r=C:\rt
            // -p=props.xml" gives C:\rt\props.xml, while Path.Combine leaves a rooted properties
            // path unchanged.
            if (propertiesFile != null && runtimeDirectory != null)
                propertiesFile = Path.Combine(runtimeDirectory, propertiesFile);

            // In extract mode the file is the output to be created, so it is not expected to exist
            // yet.
            if (propertiesFile != null && !extractMode)
                ValidatePropertiesFile(propertiesFile);

            return true;
        }

        private static void ValidatePropertiesFile(String propertiesFile)
        {
            // Catches a switch given with nothing after the '=', such as "-s=", before the
            // existence check.
            if (propertiesFile == null || propertiesFile == "")
                throw new Exception("Command-line option is missing a value for the property file.");

            if (!File.Exists(propertiesFile))
                throw new Exception(String.Format(
                    "Property file \"{0}\" does not exist.", propertiesFile));
        }

        /// <summary>
        /// Public because the wizard engine receives it as a delegate; GetDelegate finds it with
        /// Type.GetMethod, which only looks at public methods.
        /// </summary>
        public static Assembly GetAssembly(String name)
        {
            if (assemblyCache.ContainsKey(name))
            {
                return assemblyCache[name];
            }

            try
            {
                Assembly result = Assembly.Load(name);
                assemblyCache.Add(name, result);
                return result;
            }
            catch (Exception ex)
            {
                // Any load failure is rethrown as KeyNotFoundException carrying the requested
                // name, with the original error kept as the inner exception.
                throw new KeyNotFoundException(String.Format("Master.GetAssembly: {0}", name), ex);
            }
        }

        /// <summary>
        /// Writes to the redirected console, so lines land in the log file as, e.g.,
        /// "14:03:07.1234567 + LanguageCode = en". It must stay the only public Log overload, or
        /// the GetMethod("Log") lookup in GetDelegate would become ambiguous.
        /// </summary>
        public static void Log(String message)
        {
            Console.WriteLine("{0} + {1}", DateTime.Now.TimeOfDay, message);
        }

        /// <summary>
        /// Private, so GetMethod("Log") in GetDelegate skips it; it formats the message and then
        /// calls the public overload.
        /// </summary>
        private static void Log(String format, params Object[] args)
        {
            Log(String.Format(format, args));
        }

        private Master()
        {
        }

        // Extracts the dll file for a managed assembly which has been embedded into
        // another executable image.
        private static void ExtractEmbeddedAssembly(
                                            String namespaceName,
                                            String folderName,
                                            String libraryName)
        {
            try
            {
                // With ("Installer", "Start", "FileListLibrary") this builds
                // "Installer.Start.FileListLibrary".
                String baseName = namespaceName + "." + folderName + "." + libraryName;
                String compressedDllName = baseName + dllCompressSuffix;
                String dllFileName = libraryName + dllSuffix;

                Assembly installerAssembly = Assembly.GetEntryAssembly();

                Stream resourceStream = installerAssembly.
                                            GetManifestResourceStream(compressedDllName);

                // A missing resource is only logged; the failure then surfaces later, when the
                // library is first loaded by name.
                if (resourceStream == null)
                {
                    Log("Did not find assembly {0} to extract.", compressedDllName);
                    return; // missing from module
                }

                // The resource is raw Deflate data with no gzip header; FileMode.Create overwrites
                // any existing file of the same name.
                using (Stream inputStream = new DeflateStream(resourceStream,
                                                              CompressionMode.Decompress))
                using (FileStream outputStream = new FileStream(dllFileName,
                                                                FileMode.Create,
                                                                FileAccess.Write))
                {
                    byte[] data = new byte[4096];
                    int count;
                    // Read returns 0 only at the end of the stream, and count can be smaller than
                    // the buffer, so exactly count bytes are written on each pass.
                    while ((count = inputStream.Read(data, 0, data.Length)) > 0)
                    {
                        outputStream.Write(data, 0, count);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure from opening, decompressing or writing is rethrown with the library,
                // folder and namespace named, keeping the original as inner exception.
                throw new Exception(String.Format(
                    "Could not extract embedded assembly from Installer. " +
                    "Assembly: {0} - Folder: {1} - Namespace: {2}",
                        libraryName, folderName, namespaceName), ex);
            }
        }

        /// <summary>
        /// Binds a delegate type defined in the WizardEngine assembly, named "WizardEngine." plus
        /// delegateName, to a public static method of Master; CreateDelegate throws if the method's
        /// signature does not match that type.
        /// </summary>
        static Delegate GetDelegate(String delegateName, String methodName)
        {
            Assembly wizardEngineAssembly = GetAssembly("WizardEngine");
            Type delegateType = wizardEngineAssembly.GetType("WizardEngine." + delegateName);
            Assembly runtimeAssembly = Assembly.GetEntryAssembly();
            Type masterType = runtimeAssembly.GetType("Installer.Master");
            MethodInfo method = masterType.GetMethod(methodName);
            return Delegate.CreateDelegate(delegateType, method);
        }

        static Delegate GetTheGetAssemblyDelegate()
        {
            return GetDelegate("GetAssemblyDelegate", "GetAssembly");
        }

        static Delegate GetTheLogDelegate()
        {
            return GetDelegate("LogDelegate", "Log");
        }

        /// <summary>
        /// Looks up a public method by name on a type from an assembly loaded through the cache;
        /// all the reflected calls below invoke it with a null target, as a static method.
        /// </summary>
        static MethodInfo GetStaticMethod(String assemblyName, String typeName, String methodName)
        {
            Assembly assembly = GetAssembly(assemblyName);
            Type type = assembly.GetType(typeName);
            return type.GetMethod(methodName);
        }

        /// <summary>
        /// Shorthand for the WizardEngine.WizardLayout methods used here: SelectLanguage,
        /// ShowSplashScreen and Start.
        /// </summary>
        static MethodInfo GetStaticMethod(String methodName)
        {
            return GetStaticMethod("WizardEngine",
                                   "WizardEngine.WizardLayout",
                                   methodName);
        }

        /// <summary>
        /// Calls Installer.FileList.Extract from FileListLibrary with the embedded folder name,
        /// "Wizard" in Go.
        /// </summary>
        static void Extract(String embeddedFolderName)
        {
            MethodInfo extract = GetStaticMethod("FileListLibrary",
                                                 "Installer.FileList",
                                                 "Extract");

            extract.Invoke(null, new Object[] { embeddedFolderName });
        }

        /// <summary>
        /// The argument array must match the target method's parameter order; an exception thrown
        /// inside the target arrives wrapped in TargetInvocationException.
        /// </summary>
        static String SelectLanguage(bool interactiveMode, String propertiesFile)
        {
            MethodInfo selectLanguage = GetStaticMethod("SelectLanguage");

            return (String)selectLanguage.Invoke(null,
                                                 new Object[] { interactiveMode,
                                                                propertiesFile, });
        }

        /// <summary>
        /// Passes the seven mode and setting values followed by the GetAssembly and Log callbacks,
        /// in the order the wizard engine's ShowSplashScreen expects.
        /// </summary>
        static Exception ShowSplashScreen(

            // wizard layout arguments
            bool interactiveMode,
            bool extractMode,
            bool validateMode,
            bool silentMode,
            String languageCode,
            String propertiesFile,
            String runtimeDirectory)
        {
            MethodInfo showSplashScreen = GetStaticMethod("ShowSplashScreen");

            return (Exception)showSplashScreen.Invoke(null,
                                                      new Object[] { interactiveMode,
                                                                     extractMode,
                                                                     validateMode,
                                                                     silentMode,
                                                                     languageCode,
                                                                     propertiesFile,
                                                                     runtimeDirectory,
                                                                     GetTheGetAssemblyDelegate(),
                                                                     GetTheLogDelegate() });
        }

        /// <summary>
        /// Runs the wizard with the developer flag and the final log path; its return value is
        /// ignored.
        /// </summary>
        static void StartWizard(bool developerMode, String logPath)
        {
            MethodInfo start = GetStaticMethod("Start");
            start.Invoke(null, new Object[] { developerMode, logPath });
        }
    }
}
