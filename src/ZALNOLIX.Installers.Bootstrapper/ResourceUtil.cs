/*
 * Helpers for the bootstrapper's embedded package: resolving a resource by namespace plus file
 * name, writing it to disk, reporting its size, and building a unique temp folder path. Both
 * resource methods throw when the name is not embedded.
 */
using System;
using System.IO;
using System.Reflection;

namespace ZALNOLIX.Installers.Bootstrapper
{
    public class ResourceUtil
    {
        /// <summary>
        /// Writes the named resource to tempPath under its file name, replacing any existing file
        /// and creating the folder first if needed.
        /// </summary>
        public static void ExtractResource(string tempPath, string resourceNamespace, string resourceFile)
        {
            if (!Directory.Exists(tempPath))
            {
                Directory.CreateDirectory(tempPath);
            }

            var tempFile = Path.Combine(tempPath, resourceFile);

            // For example, "ZALNOLIX.Installers.Bootstrapper.Package" and "Newtonsoft.Json.dll"
            // give "ZALNOLIX.Installers.Bootstrapper.Package.Newtonsoft.Json.dll".
            var resourceName = resourceNamespace + "." + resourceFile;

            using (var stream = typeof(ResourceUtil).Assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null) throw new Exception("Error: Unable to find resource: " + resourceName);

                // The whole resource is buffered in memory before it is written.
                var data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);

                File.WriteAllBytes(tempFile, data);
            }
        }

        public static string GetTempPath()
        {
            const string bootstrapperFolder = "ZALNOLIXInstallerBootstrapper";
            var localTemp = Path.GetTempPath();
            // The GUID makes each call's folder distinct under a shared bootstrapper folder in the
            // user's temp directory; nothing is created here.
            var tempDir = Path.Combine(localTemp, bootstrapperFolder, Guid.NewGuid().ToString());
            return tempDir;
        }

        /// <summary>
        /// Reads only the stream length, not the data.
        /// </summary>
        public static long GetResourceSize(string resourceNamespace, string resourceFile)
        {

            var resourceName = resourceNamespace + "." + resourceFile;

            using (var stream = typeof(ResourceUtil).Assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null) throw new Exception("Error: Unable to find resource: " + resourceName);

                return stream.Length;
            }
        }
    }
}
