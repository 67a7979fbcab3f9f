/*
 * Reads the Id and Version attributes of the Identity element under Metadata in a VSIX manifest;
 * GetManifest finds extension.vsixmanifest in the folder of the executing assembly and parses it.
 */
using System.Linq;
using System.Reflection;
using System.Xml;

namespace Garvotia.MelraVia.AutoBuildExtension.Library
{
   public class VsixManifest
   {
      public string Id { get; set; }
      public string Version { get; set; }

      public VsixManifest() { }

      public VsixManifest(string manifestPath)
      {
         var xmldoc = new XmlDocument();
         // A null resolver keeps Load from fetching external DTDs or entities named in the file.
         xmldoc.XmlResolver = null;
         xmldoc.Load(manifestPath);
         // Any other root leaves Id and Version null instead of throwing.
         if (xmldoc.DocumentElement == null ||
             xmldoc.DocumentElement.Name != "PackageManifest")
            return;

         // First throws if Metadata or Identity is missing, and Cast throws if a child node is a
         // comment or other non-element.
         var metadata = xmldoc.DocumentElement.ChildNodes.Cast<XmlElement>().First(x => x.Name == "Metadata");
         var identity = metadata.ChildNodes.Cast<XmlElement>().First(x => x.Name == "Identity");

         Id = identity.GetAttribute("Id");
         Version = identity.GetAttribute("Version");
      }

      public static VsixManifest GetManifest()
      {
         var assembly = Assembly.GetExecutingAssembly();
         // CodeBase is a file URI, so its path is unescaped, with %20 becoming a space, before the
         // folder is taken from it.
         var uri = new System.UriBuilder(assembly.CodeBase);
         string path = System.Uri.UnescapeDataString(uri.Path);
         string dir = System.IO.Path.GetDirectoryName(path);
         string manifestPath = System.IO.Path.Combine(dir, "extension.vsixmanifest");
         return new VsixManifest(manifestPath);
      }
   }
}
