/*
 * Applies a hardened policy to the image library once, when the module loads, and then starts the
 * library from a folder on disk whose name comes from the configuration's content. Initialize adds
 * the limits to the default policy, then asks Folder for a matching folder. If anything fails with
 * an I/O or access error, it falls back to the in-memory files.
 */
namespace Pelritor.Engines.Magick {
    internal static class MagickSecurity {
        internal const int MaxSide = 1048576;
        private static bool _initialized;
        /// <summary>
        /// The closing tag is swapped for the new entries plus a fresh closing tag, so they come
        /// last in the map; without that tag, defaults come back unchanged. Doubled braces emit
        /// literal braces, giving a pattern like {BMP,CMYK,...}.
        /// </summary>
        internal static string Policy(string defaults) {
            return defaults.Replace("</policymap>", $"  <policy domain=\"resource\" name=\"memory\" value=\"8GiB\"/>\r\n  <policy domain=\"resource\" name=\"map\" value=\"8GiB\"/>\r\n  <policy domain=\"resource\" name=\"area\" value=\"2GP\"/>\r\n  <policy domain=\"resource\" name=\"disk\" value=\"16GiB\"/>\r\n  <policy domain=\"resource\" name=\"width\" value=\"{MaxSide}\"/>\r\n  <policy domain=\"resource\" name=\"height\" value=\"{MaxSide}\"/>\r\n  <policy domain=\"resource\" name=\"list-length\" value=\"32768\"/>\r\n  <policy domain=\"module\" rights=\"none\" pattern=\"*\"/>\r\n  <policy domain=\"module\" rights=\"read | write\" pattern=\"{{{string.Join(',', Modules)}}}\"/>\r\n  <policy domain=\"coder\" rights=\"write\" pattern=\"{{PDF,PDFA,EPDF,AI,POCKETMOD}}\"/>\r\n  <policy domain=\"coder\" rights=\"none\" pattern=\"MSVG\"/>\r\n</policymap>", System.StringComparison.Ordinal);
        }
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize() {
            // The flag is set before setup runs, so a call after a failure will not retry it.
            lock (Gate) {
                if (_initialized) {
                    return;
                }
                _initialized = true;
                ImageMagick.Configuration.IConfigurationFiles files = ImageMagick.Configuration.ConfigurationFiles.Default;
                files.Policy.Data = Policy(files.Policy.Data);
                try {
                    ImageMagick.MagickNET.Initialize(Folder(files));
                } catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException) {
                    // Both failures are swallowed, so these two exception kinds never escape the
                    // module initializer.
                    try {
                        ImageMagick.MagickNET.Initialize(files);
                    } catch (System.Exception inner) when (inner is System.IO.IOException || inner is System.UnauthorizedAccessException) {
                    }
                }
            }
        }
        private static string Folder(ImageMagick.Configuration.IConfigurationFiles files) {
            System.Collections.Generic.List<ImageMagick.Configuration.IConfigurationFile> configFiles = System.Linq.Enumerable.ToList(files.All);
            // NUL separators keep boundaries apart, so name "ab" with data "c" hashes unlike "a"
            // with "bc"; only 16 hex characters name the folder.
            byte[] hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Concat(System.Linq.Enumerable.Select(configFiles, f => f.FileName + "\0" + f.Data + "\0"))));
            string folder = System.IO.Path.Combine(Pelritor.Core.Platform.WorkFolders.Root, "magick-" + System.Convert.ToHexStringLower(hash).Substring(0, 16));
            if (!System.IO.Directory.Exists(folder)) {
                // Files are written to a uniquely suffixed sibling and then renamed, so the final
                // name never shows a partly written folder.
                string staging = folder + "-" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
                System.IO.Directory.CreateDirectory(staging);
                foreach (ImageMagick.Configuration.IConfigurationFile file in configFiles) {
                    System.IO.File.WriteAllText(System.IO.Path.Combine(staging, file.FileName), file.Data);
                }
                try {
                    System.IO.Directory.Move(staging, folder);
                } catch (System.IO.IOException) when (System.IO.Directory.Exists(folder)) {
                    System.IO.Directory.Delete(staging, true);
                }
            }
            // A short hash could collide or files could be edited, so every file is compared; a
            // mismatch throws and triggers the in-memory fallback.
            foreach (ImageMagick.Configuration.IConfigurationFile file in configFiles) {
                if (System.IO.File.ReadAllText(System.IO.Path.Combine(folder, file.FileName)) != file.Data) {
                    throw new System.IO.IOException(folder + " holds other configuration files.");
                }
            }
            return folder;
        }
        internal static readonly string[] Modules = new string[]{"BMP", "CMYK", "DCM", "DDS", "DIB", "DNG", "EMF", "EXR", "GIF", "GRADIENT", "GRAY", "HDR", "HEIC", "ICON", "JP2", "JPEG", "JXL", "MIFF", "PCD", "PCX", "PDF", "PLASMA", "PNG", "PNM", "PSD", "QOI", "RGB", "SGI", "SUN", "SVG", "TGA", "TIFF", "WBMP", "WEBP", "XBM", "XC", "XCF", "XPM"};
        private static readonly System.Threading.Lock Gate = new System.Threading.Lock();
    }
}
