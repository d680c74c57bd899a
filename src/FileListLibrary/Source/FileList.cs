/*
 * Unpacks deflate-compressed files embedded in the entry assembly's manifest resources and writes
 * each one into the current working directory, under a name cut from its resource name. The caller
 * picks the target directory by setting the current directory first, as WizardLayout.Install does
 * around its reflective call.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace Installer
{
    public class FileList
    {
        private const String compressSuffix = ".compress";

        // Inflates each file embedded into the installer as
        // Installer.<embeddedFolderName>.<file>.compress to <file> in the current directory.
        public static void Extract(String embeddedFolderName)
        {
            String prefix = "Installer." + embeddedFolderName + ".";
            Assembly installerAssembly = Assembly.GetEntryAssembly();

            foreach (String resourceName in installerAssembly.GetManifestResourceNames())
            {
                if (!resourceName.StartsWith(prefix) || !resourceName.EndsWith(compressSuffix))
                    continue;

                // This strips the prefix and the suffix. With folder Product,
                // "Installer.Product.ReadMe.txt.compress" has an 18-character prefix and a
                // 9-character suffix, which leaves "ReadMe.txt".
                String fileName = resourceName.Substring(prefix.Length,
                                    resourceName.Length - prefix.Length - compressSuffix.Length);

                using (Stream inputStream = new DeflateStream(
                                                installerAssembly.GetManifestResourceStream(resourceName),
                                                CompressionMode.Decompress))
                using (FileStream outputStream = new FileStream(fileName,
                                                                FileMode.Create,
                                                                FileAccess.Write))
                {
                    inputStream.CopyTo(outputStream);
                }
                Console.WriteLine("Extracted {0} to {1}", resourceName, Path.GetFullPath(fileName));
            }
        }
    }
}
