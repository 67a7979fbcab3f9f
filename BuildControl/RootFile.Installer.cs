/*
 * Builds an MSI for the tree from the WiX source that the root declares plus a generated fragment
 * listing every file under BasePath/Publish. BuildInstallationKit drives three progress steps:
 * WritePublishedFiles writes Publish.wxs, candle compiles both sources into obj, and light links
 * the resulting .wixobj files into bin. RunWixTool runs each tool through ToolRunner and sends its
 * output lines either to Report or, when WarningStats.Parse rates them as errors, to
 * ReportToolError, which feeds both the reporter and the progress reporter.
 * CanBuildInstallationKit tells whether an installer is declared and present; BuildInstallationKit
 * does not test this itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Garvotia.MelraVia.BuildControl.Utils;

namespace Garvotia.MelraVia.BuildControl
{
    /// <summary>
    /// The installer of the tree: the WiX source that the root declares, with what the components
    /// published into BasePath/Publish.
    /// </summary>
    public partial class RootFile
    {
        /// <summary>
        /// Every generated element is created in this namespace so that Publish.wxs reads as WiX
        /// source.
        /// </summary>
        private static readonly XNamespace s_wix = "http://schemas.microsoft.com/wix/2006/wi";

        private string InstallerSource => Path.Combine(BasePath, ToLocalSeparators(Installer));

        public bool CanBuildInstallationKit()
        {
            // The && keeps InstallerSource, which needs a non-null Installer, from being evaluated
            // when none is declared.
            return Installer != null && File.Exists(InstallerSource);
        }

        /// <summary>
        /// Generates Publish.wxs beside the installer source, compiles both with candle into
        /// obj and links them with light into bin/&lt;installer name&gt;.msi, the WiX tools being
        /// in %WIX%bin. Cancelling args.CancellationToken throws OperationCanceledException.
        /// </summary>
        public bool BuildInstallationKit(BuildControlArguments args, IBuildControlReporter reporter, IProgressReporter progress)
        {
            progress.Reset("Creating installer", 3);
            var source = InstallerSource;
            var folder = Path.GetDirectoryName(source);
            // Index 0 is the declared source and index 1 the generated one; both go to candle, and
            // light links the .wixobj named after each.
            var objects = new[] { source, Path.Combine(folder, "Publish.wxs") };
            var sep = Path.DirectorySeparatorChar;

            reporter.Report("Generating Wix ...");
            // Publish.wxs is written before the WIX check, so it exists even when the tools can't
            // run.
            WritePublishedFiles(objects[1]);
            progress.SetProgress(1);

            var wix = Environment.GetEnvironmentVariable("WIX");
            if (string.IsNullOrEmpty(wix))
            {
                ReportToolError("The WIX environment variable is not set", reporter, progress);
                return false;
            }
            // The tools run with folder as working directory, so these obj and bin folders are the
            // ones the relative -out paths below point to.
            Directory.CreateDirectory(Path.Combine(folder, "obj"));
            Directory.CreateDirectory(Path.Combine(folder, "bin"));

            reporter.Report("Compiling Wix ...");
            // An -out ending in a separator makes candle write one .wixobj per source into obj,
            // named after the source, which the light arguments rely on; args.Target reaches the
            // WiX source as the preprocessor variable Configuration.
            var candleArguments = $"-nologo \"-dConfiguration={args.Target}\" -out obj{sep} " + string.Join(" ", objects.Select(f => $"\"{f}\""));
            if (!RunWixTool(Path.Combine(wix, "bin", "candle.exe"), candleArguments, folder, args, reporter, progress)) return false;
            progress.SetProgress(2);

            reporter.Report("Linking Wix ...");
            // For an installer source Setup.wxs this links obj/Setup.wixobj and obj/Publish.wixobj
            // into bin/Setup.msi beside the source.
            var lightArguments = $"-nologo -out \"bin{sep}{Path.GetFileNameWithoutExtension(source)}.msi\" " +
                string.Join(" ", objects.Select(f => $"\"obj{sep}{Path.GetFileNameWithoutExtension(f)}.wixobj\""));
            if (!RunWixTool(Path.Combine(wix, "bin", "light.exe"), lightArguments, folder, args, reporter, progress)) return false;
            progress.SetProgress(3);
            return true;
        }

        /// <summary>
        /// A Fragment whose ComponentGroup PublishedFiles holds a Component a file under
        /// BasePath/Publish, placed in the same folders under INSTALLFOLDER. Ids and Guids are
        /// made from the relative paths, so they stay the same from one kit to the next.
        /// </summary>
        private void WritePublishedFiles(string fileName)
        {
            var publish = Path.Combine(BasePath, "Publish");
            var group = new XElement(s_wix + "ComponentGroup", new XAttribute("Id", "PublishedFiles"));
            // Maps each folder path relative to Publish to its element; the empty path is the
            // DirectoryRef to INSTALLFOLDER that roots the tree.
            var folders = new Dictionary<string, XElement> { [""] = new XElement(s_wix + "DirectoryRef", new XAttribute("Id", "INSTALLFOLDER")) };
            // Creates missing ancestors first: for "a/b" it reaches "a", then "", which already
            // exists, adds Directory a under the root and b under a; recursion ends because the
            // parent of a one-part path is "".
            XElement FolderOf(string relative)
            {
                if (!folders.TryGetValue(relative, out var element))
                {
                    element = new XElement(s_wix + "Directory",
                        new XAttribute("Id", "dir" + StableGuid(relative).ToString("N")),
                        new XAttribute("Name", Path.GetFileName(relative)));
                    FolderOf(Path.GetDirectoryName(relative)).Add(element);
                    folders[relative] = element;
                }
                return element;
            }

            var files = Directory.Exists(publish) ? Directory.GetFiles(publish, "*", SearchOption.AllDirectories) : new string[0];
            // Ordinal sorting makes the element order the same from run to run whatever order the
            // file system returns.
            foreach (var file in files.OrderBy(f => f, StringComparer.Ordinal))
            {
                // The +1 skips the separator after the Publish folder, leaving a path such as
                // bin/x.dll with the platform's separator.
                var relative = file.Substring(publish.Length + 1);
                // One Guid serves as Component Id, Component Guid and File Id, differing only by
                // prefix and format, so a file keeps its component Guid across kits.
                var id = StableGuid(relative);
                FolderOf(Path.GetDirectoryName(relative)).Add(new XElement(s_wix + "Component",
                    new XAttribute("Id", "cmp" + id.ToString("N")),
                    new XAttribute("Guid", id.ToString("B").ToUpperInvariant()),
                    new XElement(s_wix + "File",
                        new XAttribute("Id", "fil" + id.ToString("N")),
                        new XAttribute("Source", file),
                        new XAttribute("KeyPath", "yes"))));
                // Each component is also listed in the group, so the installer source can take
                // them all by referring to PublishedFiles.
                group.Add(new XElement(s_wix + "ComponentRef", new XAttribute("Id", "cmp" + id.ToString("N"))));
            }
            // Only the root folder is added; every Directory and Component reaches the document
            // through its nesting under it.
            new XDocument(new XElement(s_wix + "Wix", new XElement(s_wix + "Fragment", folders[""], group))).Save(fileName);
        }

        private static Guid StableGuid(string relativePath)
        {
            using (var md5 = MD5.Create())
            {
                // Separators and case are normalized first, so Bin\X.dll and bin/x.dll give the
                // same Guid; the 16-byte MD5 hash fills the Guid exactly.
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(relativePath.Replace('\\', '/').ToLowerInvariant())));
            }
        }

        /// <summary>
        /// The tool's output goes to Report and its error lines to ReportError; false when it
        /// can't be run or fails.
        /// </summary>
        private static bool RunWixTool(string tool, string arguments, string folder, BuildControlArguments args, IBuildControlReporter reporter, IProgressReporter progress)
        {
            // Checking first reports a missing tool by its full path instead of as a failure to
            // start it.
            if (!File.Exists(tool))
            {
                ReportToolError($"{tool} not found", reporter, progress);
                return false;
            }
            int exitCode;
            try
            {
                exitCode = ToolRunner.Run(tool, arguments, folder, line =>
                {
                    if (WarningStats.Parse(null, line)?.Severity == WarningStats.Error)
                        ReportToolError(line, reporter, progress);
                    else
                        reporter.Report("{0}", line);
                }, args.CancellationToken);
            }
            catch (Win32Exception ex)
            {
                ReportToolError($"Unable to start {tool}: {ex.Message}", reporter, progress);
                return false;
            }
            // A nonzero exit is reported even when error lines were already reported from the
            // output.
            if (exitCode == 0) return true;
            ReportToolError($"{Path.GetFileName(tool)} failed with exit code {exitCode}", reporter, progress);
            return false;
        }

        private static void ReportToolError(string message, IBuildControlReporter reporter, IProgressReporter progress)
        {
            reporter.ReportError("{0}", message);
            progress.AddError(message);
        }
    }
}
