/*
 * Writes module and root solution files from the component solutions and checks their content,
 * rewrite rules and failure reporting, then has MSBuild build the result. WriteSolutionFile is
 * called on the module before the root, and SolutionReader reads the written files back.
 * TfsWorkspace.Init looks for a workspace marker folder above a path, and its result decides
 * whether a read-only solution is made writable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Garvotia.MelraVia.BuildControl.Solution;
using Xunit;

namespace Garvotia.MelraVia.BuildControl.Tests
{
    public class SolutionTests
    {
        /// <summary>
        /// Default arguments shared by all tests; none of these tests changes them.
        /// </summary>
        private static readonly BuildControlArguments s_args = new BuildControlArguments();

        /// <summary>
        /// Builds a solution in Release with msbuild found on the PATH and returns its exit code;
        /// -nodeReuse:false makes sure no build node process outlives the call.
        /// </summary>
        private static int RunMSBuild(string solution)
        {
            var info = new ProcessStartInfo("msbuild", $"\"{solution}\" -nologo -nodeReuse:false -p:Configuration=Release")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            using (var process = Process.Start(info))
            {
                // Standard output is drained before waiting, so a full output pipe cannot block
                // the child process and hang WaitForExit.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void ModuleAndRootSolutionsHoldEveryComponentProjectAndBuild()
        {
            using (var tree = new TestTree())
            {
                var reporter = new RecordingReporter();
                var root = tree.WriteProduct(reporter, ("Parser", "", ""), ("Common", "", ""));
                var module = root.Subsystems[0].Modules[0];

                // The module solution is written first, and no workspace is passed.
                Assert.True(module.WriteSolutionFile(null, s_args, reporter));
                Assert.True(root.WriteSolutionFile(null, s_args, reporter));

                var reader = new SolutionReader(root.SolutionFile);
                reader.Read();
                Assert.Equal(new[] { tree.PathOf("S/M/Parser/src/Parser.proj"), tree.PathOf("S/M/Common/src/Common.proj") }, reader.Projects.Select(p => p.FullPath));
                // Project paths are stored relative to the folder of the solution holding them,
                // with backslashes.
                Assert.Equal("S\\M\\Parser\\src\\Parser.proj", reader.Projects[0].RelativePath);
                Assert.Equal(new[] { "Debug|Any CPU", "Release|Any CPU" }, reader.SolutionConfigurationPlatforms.Select(c => c.ToString()));
                // Two projects, two configurations each, and two lines per pair give 8 lines.
                Assert.Equal(8, reader.ProjectConfigurationPlatforms.Count);
                var moduleReader = new SolutionReader(tree.PathOf("S/M/M.sln"));
                moduleReader.Read();
                Assert.Equal("Parser\\src\\Parser.proj", moduleReader.Projects[0].RelativePath);

                // Exit code 0 means the written root solution is complete enough for MSBuild to
                // build every project.
                Assert.Equal(0, RunMSBuild(root.SolutionFile));
                Assert.True(File.Exists(tree.PathOf("S/M/Parser/src/bin/Release/Parser.dll")));
                Assert.True(File.Exists(tree.PathOf("S/M/Common/src/bin/Release/Common.dll")));
            }
        }

        [Fact]
        public void AProjectSharedByTwoComponentsIsWrittenOnceAndAnUnchangedSolutionIsLeftAlone()
        {
            using (var tree = new TestTree())
            {
                var reporter = new RecordingReporter();
                var root = tree.WriteProduct(reporter, ("Parser", "", ""), ("Common", "", ""));
                // Common's solution also lists Parser's project by a path reaching into Parser's
                // folder, with the same GUID Parser's solution uses.
                tree.Write("S/M/Common/Common.sln", TestTree.Solution(("src\\Common.proj", "{00000000-0000-0000-0000-000000000002}"),
                    ("..\\Parser\\src\\Parser.proj", "{00000000-0000-0000-0000-000000000001}")));
                var module = root.Subsystems[0].Modules[0];
                Assert.True(module.WriteSolutionFile(null, s_args, reporter));
                // Backdating the file by an hour lets the test detect whether the second write
                // touches it.
                var written = DateTime.UtcNow.AddHours(-1);
                File.SetLastWriteTimeUtc(module.SolutionFile, written);

                Assert.True(module.WriteSolutionFile(null, s_args, reporter));

                // The unchanged time shows that a solution whose content would stay the same is
                // not written again.
                Assert.Equal(written, File.GetLastWriteTimeUtc(module.SolutionFile));
                var reader = new SolutionReader(module.SolutionFile);
                reader.Read();
                // The shared project appears once, so the module solution holds 2 projects rather
                // than 3.
                Assert.Equal(2, reader.Projects.Count);
            }
        }

        [Fact]
        public void AReadOnlySolutionIsMadeWritableAndRewritten()
        {
            using (var tree = new TestTree())
            {
                var reporter = new RecordingReporter();
                var root = tree.WriteProduct(reporter, ("Parser", "", ""));
                // A $tf folder in the tree's base folder lets TfsWorkspace.Init succeed for the
                // product file.
                tree.Write("$tf/marker", "");
                var tfs = new TfsWorkspace();
                Assert.True(tfs.Init(root.FileName));
                // The stale content differs from what will be generated, so a write is needed on a
                // read-only file.
                File.WriteAllText(root.SolutionFile, "old");
                File.SetAttributes(root.SolutionFile, FileAttributes.ReadOnly);

                Assert.True(root.WriteSolutionFile(tfs, s_args, reporter));

                Assert.Contains("Parser.proj", File.ReadAllText(root.SolutionFile));
                // After the rewrite, the ReadOnly attribute has been cleared.
                Assert.Equal(0, (int)(File.GetAttributes(root.SolutionFile) & FileAttributes.ReadOnly));
            }
        }

        [Fact]
        public void ASolutionThatCannotBeWrittenIsReported()
        {
            using (var tree = new TestTree())
            {
                var reporter = new RecordingReporter();
                var root = tree.WriteProduct(reporter, ("Parser", "", ""));
                // A folder at the solution's path makes writing the file fail.
                Directory.CreateDirectory(root.SolutionFile);

                Assert.False(root.WriteSolutionFile(null, s_args, reporter));

                Assert.Contains(reporter.Errors, e => e.Contains(root.SolutionFile));
            }
        }

        [Fact]
        public void TfsWorkspaceIsFoundUpwardFromThePath()
        {
            using (var tree = new TestTree())
            {
                var file = tree.Write("a/b/Product.abc", "<Root />");

                // Init returns false when no marker folder is found above the file.
                Assert.False(new TfsWorkspace().Init(file));
                // The marker folder is two levels above the file, so the search has to climb past
                // b.
                Directory.CreateDirectory(tree.PathOf("a/.tf"));
                Assert.True(new TfsWorkspace().Init(file));
            }
        }
    }
}
