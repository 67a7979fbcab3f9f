using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Garvotia.MelraVia.BuildControl.Tests
{
    /// <summary>
    /// These tests need WIX set to stubs/wix/, as the README command sets it; they share the
    /// variable, so they stay in one class, which runs one test at a time.
    /// </summary>
    public class InstallerTests
    {
        private const string Product =
            "<Wix xmlns='http://schemas.microsoft.com/wix/2006/wi'><Product Id='*' Name='P' Version='1.0.0' Manufacturer='G' UpgradeCode='{6E1AE4C8-0C11-4C35-9D3B-3E9CDE3B1E26}'>" +
            "<Directory Id='TARGETDIR' Name='SourceDir'><Directory Id='INSTALLFOLDER' Name='P' /></Directory>" +
            "<Feature Id='All'><ComponentGroupRef Id='PublishedFiles' /></Feature></Product></Wix>";

        private static RootFile PublishedTree(TestTree tree, RecordingReporter reporter)
        {
            var root = tree.WriteProduct(reporter);
            tree.Write("Installer/Product.wxs", Product);
            tree.Write("Publish/bin/Parser.dll", "parser");
            tree.Write("Publish/readme.txt", "read me");
            return root;
        }

        [Fact]
        public void AKitIsMadeFromThePublishedFiles()
        {
            using (var tree = new TestTree())
            {
                var reporter = new RecordingReporter();
                var root = PublishedTree(tree, reporter);

                Assert.True(root.BuildInstallationKit(new BuildControlArguments { Target = "Release" }, reporter, reporter), string.Join("\n", reporter.Errors));

                Assert.Equal(new[] { "Generating Wix ...", "Compiling Wix ...", "Linking Wix ..." }, reporter.Messages.Where(m => m.EndsWith("Wix ...")));
                Assert.Equal(new[] { "Creating installer 0/3", "1", "2", "3" }, reporter.Progress);
                var publish = XDocument.Load(tree.PathOf("Installer/Publish.wxs"));
                var files = publish.Descendants().Where(e => e.Name.LocalName == "File").ToList();
                Assert.Equal(new[] { tree.PathOf("Publish/bin/Parser.dll"), tree.PathOf("Publish/readme.txt") }, files.Select(f => (string)f.Attribute("Source")));
                Assert.Equal("bin", (string)files[0].Parent.Parent.Attribute("Name"));
                Assert.Equal(2, publish.Descendants().Count(e => e.Name.LocalName == "ComponentRef"));
                using (var msi = ZipFile.OpenRead(tree.PathOf("Installer/bin/Product.msi")))
                {
                    Assert.Equal(new[] { "Parser.dll", "readme.txt" }, msi.Entries.Select(e => e.FullName));
                }

                File.Delete(tree.PathOf("Publish/readme.txt"));
                Assert.True(root.BuildInstallationKit(new BuildControlArguments(), reporter, reporter));
                var again = XDocument.Load(tree.PathOf("Installer/Publish.wxs")).Descendants().Single(e => e.Name.LocalName == "Component");
                Assert.Equal(files[0].Parent.ToString(), again.ToString());
            }
        }

        [Fact]
        public void AFailingToolOrNoWixFailsWithAnError()
        {
            using (var tree = new TestTree())
            {
                var reporter = new RecordingReporter();
                var root = PublishedTree(tree, reporter);
                tree.Write("Installer/Product.wxs", "<Wix>");

                Assert.False(root.BuildInstallationKit(new BuildControlArguments(), reporter, reporter));
                Assert.Contains(reporter.Errors, e => e.Contains("CNDL0104"));
                Assert.Equal(reporter.Errors, reporter.ProgressErrors);

                var wix = Environment.GetEnvironmentVariable("WIX");
                try
                {
                    Environment.SetEnvironmentVariable("WIX", null);
                    var noWix = new RecordingReporter();
                    Assert.False(root.BuildInstallationKit(new BuildControlArguments(), noWix, noWix));
                    Assert.Contains(noWix.Errors, e => e.Contains("WIX"));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("WIX", wix);
                }
            }
        }

        [Fact]
        public void AKitNeedsADeclaredInstallerThatExists()
        {
            using (var tree = new TestTree())
            {
                var reporter = new RecordingReporter();
                var root = tree.WriteProduct(reporter);
                Assert.False(root.CanBuildInstallationKit());

                tree.Write("Installer/Product.wxs", Product);
                Assert.True(root.CanBuildInstallationKit());

                tree.Write("Product.abc", "<Root />");
                root = new RootFile();
                root.Read(tree.BasePath, "Product.abc", reporter);
                Assert.False(root.CanBuildInstallationKit());
            }
        }
    }
}
