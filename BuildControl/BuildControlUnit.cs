using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Garvotia.MelraVia.BuildControl
{
    /// <summary>
    /// One build file (*.abc) of the tree. Every unit but the root lives in its own folder under
    /// its parent's folder, as build.abc.
    /// </summary>
    public abstract class BuildControlUnit
    {
        public const string UnitFileName = "build.abc";

        /// <summary>The folder name, or for the root its file name without extension.</summary>
        public string Name { get; protected set; }

        /// <summary>The full path of the unit's build file.</summary>
        public string FileName { get; protected set; }

        /// <summary>The root's folder, the same on every unit.</summary>
        public string BasePath { get; protected set; }

        /// <summary>The unit's folder relative to BasePath; empty for the root.</summary>
        public string LocalPath { get; protected set; }

        public string Description { get; protected set; }

        public string ErrorReason { get; protected set; }

        public bool HasErrors => ErrorReason != null;

        public bool LoadedCorrectly => ErrorReason == null;

        /// <summary>The folder that holds the unit's build file.</summary>
        public string Folder => Path.GetDirectoryName(FileName);

        protected void SetLocation(string basePath, string localPath, string fileName)
        {
            BasePath = basePath;
            LocalPath = localPath;
            FileName = fileName;
        }

        /// <summary>
        /// Reads the unit's build file and the units below it.
        /// </summary>
        internal abstract void Read(IBuildControlReporter reporter);

        /// <summary>
        /// Reads the child units that the elements <paramref name="childName"/> name, each in the
        /// folder of that name under this unit's folder.
        /// </summary>
        protected List<T> ReadChildren<T>(XElement element, string childName, IBuildControlReporter reporter)
            where T : BuildControlUnit, new()
        {
            return ChildNames(element, childName).Select(name =>
            {
                var child = new T { Name = name };
                child.SetLocation(BasePath,
                    string.IsNullOrEmpty(LocalPath) ? name : Path.Combine(LocalPath, name),
                    Path.Combine(Folder, name, UnitFileName));
                child.Read(reporter);
                return child;
            }).ToList();
        }

        /// <summary>
        /// A path from a build or solution file, written with either separator, in the platform's
        /// form.
        /// </summary>
        internal static string ToLocalSeparators(string path) => path.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar);

        /// <summary>
        /// The Name attributes of the child elements <paramref name="childName"/>.
        /// </summary>
        protected static IEnumerable<string> ChildNames(XElement element, string childName)
        {
            return element.Elements(childName).Select(e => (string)e.Attribute("Name"));
        }

        /// <summary>
        /// Loads the unit's build file and takes its Description. A file that is missing or not
        /// valid XML is reported, marks the unit as not loaded and gives null.
        /// </summary>
        protected XElement Load(IBuildControlReporter reporter)
        {
            var element = LoadElement(reporter);
            if (element != null)
                Description = (string)element.Attribute("Description");
            return element;
        }

        /// <summary>
        /// Reads the unit's build file again as it is now; null, reported, when it can't be read.
        /// </summary>
        internal XElement LoadElement(IBuildControlReporter reporter)
        {
            try
            {
                return XDocument.Load(FileName).Root;
            }
            catch (Exception ex) when (ex is IOException || ex is XmlException || ex is UnauthorizedAccessException)
            {
                ErrorReason = $"Unable to load {FileName}: {ex.Message}";
                reporter.FailedToLoadFile(FileName);
                return null;
            }
        }
    }
}
