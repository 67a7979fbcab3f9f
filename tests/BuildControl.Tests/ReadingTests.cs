/*
 * Reads the build description tree from disk and checks the objects RootFile builds from it, along
 * with the plain solution-file parser. Product.abc names the subsystems; each subsystem's
 * build.abc, in a folder of the same name, names its modules; and each module's file names its
 * components. A failure while loading one file is reported through FailedToLoadFile and marks only
 * that node, while its siblings and the root still load. SolutionReader is tested on its own,
 * parsing the project entries and both configuration sections of a .sln file.
 */
using System.IO;
using System.Linq;
using Garvotia.MelraVia.BuildControl.Solution;
using Xunit;

namespace Garvotia.MelraVia.BuildControl.Tests
{
    public class ReadingTests
    {
        /// <summary>
        /// Every test reads the tree from the same root file name, Product.abc, at the tree's base
        /// folder.
        /// </summary>
        private static RootFile Read(TestTree tree, RecordingReporter reporter)
        {
            var root = new RootFile();
            root.Read(tree.BasePath, "Product.abc", reporter);
            return root;
        }

        [Fact]
        public void ReadsTheWholeTree()
        {
            using (var tree = new TestTree())
            {
                // The root's name comes from its file name, and its solution path is derived even
                // though no such file is written.
                tree.Write("Product.abc", "<Root Description='The product'><Subsystem Name='Core' /><Subsystem Name='Tools' /></Root>");
                tree.Write("Core/build.abc", "<Subsystem Description='Core parts'><Module Name='Lib' /></Subsystem>");
                tree.Write("Core/Lib/build.abc", "<Module Description='Libraries'><Component Name='Parser' /><Component Name='Common' /></Module>");
                tree.Write("Core/Lib/Parser/build.abc", "<Component Description='Parses' Solution='Parser.sln' />");
                tree.Write("Core/Lib/Parser/Parser.sln", TestTree.Solution());
                // A component with no Solution attribute gets a null SolutionFile and still loads.
                tree.Write("Core/Lib/Common/build.abc", "<Component />");
                tree.Write("Tools/build.abc", "<Subsystem><Module Name='Cli' /></Subsystem>");
                tree.Write("Tools/Cli/build.abc", "<Module />");
                var reporter = new RecordingReporter();

                var root = Read(tree, reporter);

                Assert.Empty(reporter.FailedFiles);
                Assert.Equal("Product", root.Name);
                Assert.Equal("The product", root.Description);
                // Root, subsystem and module solutions are named after the node and placed in its
                // folder, for example Core/Lib/Lib.sln.
                Assert.Equal(tree.PathOf("Product.sln"), root.SolutionFile);
                Assert.Equal(new[] { "Core", "Tools" }, root.Subsystems.Select(s => s.Name));
                var core = root.Subsystems[0];
                Assert.Equal("Core", core.LocalPath);
                Assert.Equal(tree.PathOf("Core/Core.sln"), core.SolutionFile);
                var lib = core.Modules.Single();
                Assert.Equal(Path.Combine("Core", "Lib"), lib.LocalPath);
                Assert.Equal(tree.PathOf("Core/Lib/Lib.sln"), lib.SolutionFile);
                // A module's BasePath is the product base folder, not its own folder; LocalPath
                // holds the part below it.
                Assert.Equal(tree.BasePath, lib.BasePath);
                var parser = lib.Components[0];
                Assert.Equal(Path.Combine("Core", "Lib", "Parser"), parser.LocalPath);
                Assert.Equal(tree.PathOf("Core/Lib/Parser/build.abc"), parser.FileName);
                Assert.Equal("Parses", parser.Description);
                Assert.Equal(tree.PathOf("Core/Lib/Parser/Parser.sln"), parser.SolutionFile);
                Assert.True(parser.LoadedCorrectly);
                Assert.Null(lib.Components[1].SolutionFile);
                Assert.Equal("Cli", root.Subsystems[1].Modules.Single().Name);
            }
        }

        [Fact]
        public void AMissingAndAMalformedFileAreReportedAndTheirSiblingsStillRead()
        {
            using (var tree = new TestTree())
            {
                tree.Write("Product.abc", "<Root><Subsystem Name='Gone' /><Subsystem Name='Broken' /><Subsystem Name='Fine' /></Root>");
                // The Module element is never closed, so this file is malformed XML.
                tree.Write("Broken/build.abc", "<Subsystem><Module Name='X'></Subsystem>");
                tree.Write("Fine/build.abc", "<Subsystem><Module Name='M' /></Subsystem>");
                tree.Write("Fine/M/build.abc", "<Module />");
                var reporter = new RecordingReporter();

                var root = Read(tree, reporter);

                // Failed files are reported in the order the root lists them; Fine is absent
                // because it loaded.
                Assert.Equal(new[] { tree.PathOf("Gone/build.abc"), tree.PathOf("Broken/build.abc") }, reporter.FailedFiles);
                var gone = root.Subsystems[0];
                var broken = root.Subsystems[1];
                Assert.False(gone.LoadedCorrectly);
                Assert.True(gone.HasErrors);
                Assert.Contains("Gone", gone.ErrorReason);
                Assert.False(broken.LoadedCorrectly);
                Assert.NotNull(broken.ErrorReason);
                // The malformed file yields no modules at all, not a partial list.
                Assert.Empty(broken.Modules);
                Assert.True(root.Subsystems[2].LoadedCorrectly);
                Assert.Equal("M", root.Subsystems[2].Modules.Single().Name);
                // Failures in child files do not mark the root as badly loaded.
                Assert.True(root.LoadedCorrectly);
            }
        }

        [Fact]
        public void AMissingRootFileIsReported()
        {
            using (var tree = new TestTree())
            {
                var reporter = new RecordingReporter();

                // The tree is empty, so not even Product.abc exists.
                var root = Read(tree, reporter);

                Assert.Equal(new[] { tree.PathOf("Product.abc") }, reporter.FailedFiles);
                Assert.False(root.LoadedCorrectly);
                Assert.Empty(root.Subsystems);
            }
        }

        [Fact]
        public void AComponentWhoseSolutionIsMissingIsNotLoaded()
        {
            using (var tree = new TestTree())
            {
                tree.Write("Product.abc", "<Root><Subsystem Name='S' /></Root>");
                tree.Write("S/build.abc", "<Subsystem><Module Name='M' /></Subsystem>");
                tree.Write("S/M/build.abc", "<Module><Component Name='C' /></Module>");
                // The named solution is never written to disk.
                tree.Write("S/M/C/build.abc", "<Component Solution='C.sln' />");
                var reporter = new RecordingReporter();

                var component = Read(tree, reporter).Subsystems[0].Modules[0].Components[0];

                Assert.False(component.LoadedCorrectly);
                Assert.True(component.HasErrors);
                Assert.Contains("C.sln", component.ErrorReason);
                // A missing solution marks the component with an error but is not reported as a
                // file that failed to load.
                Assert.Empty(reporter.FailedFiles);
            }
        }

        [Fact]
        public void SolutionReaderReadsProjectsAndConfigurations()
        {
            using (var tree = new TestTree())
            {
                // One project whose path uses a backslash, relative to the solution's folder.
                var file = tree.Write("A/A.sln", TestTree.Solution(("src\\A.csproj", "{11111111-1111-1111-1111-111111111111}")));
                var reader = new SolutionReader(file);

                reader.Read();

                Assert.Equal(new[] { "Debug|Any CPU", "Release|Any CPU" }, reader.SolutionConfigurationPlatforms.Select(c => c.ToString()));
                Assert.Equal("Debug", reader.SolutionConfigurationPlatforms[0].Configuration);
                var project = reader.Projects.Single();
                Assert.Equal("A", project.Name);
                // The project path is resolved against the solution's folder, with the backslash
                // turned into the platform separator.
                Assert.Equal(tree.PathOf("A/src/A.csproj"), project.FullPath);
                // One project with two configurations, each having an ActiveCfg and a Build.0
                // line, gives 4 lines.
                Assert.Equal(4, reader.ProjectConfigurationPlatforms.Count);
                // The lines are kept as raw text with the leading tabs removed.
                Assert.Equal("{11111111-1111-1111-1111-111111111111}.Debug|Any CPU.ActiveCfg = Debug|Any CPU", reader.ProjectConfigurationPlatforms[0]);
            }
        }

        [Fact]
        public void SolutionReaderThrowsWhenTheFileCannotBeRead()
        {
            // The exception escapes from the constructor-and-Read pair rather than being caught
            // and reported.
            Assert.Throws<FileNotFoundException>(() => new SolutionReader(Path.Combine(Path.GetTempPath(), "no-such.sln")).Read());
        }
    }
}
