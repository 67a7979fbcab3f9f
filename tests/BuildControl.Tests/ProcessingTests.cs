/*
 * Runs a single product component through ProcessUnit with different command flags and checks what
 * lands on disk and in the reporter. Each test builds a throwaway tree with TestTree.WriteProduct,
 * takes the first component of subsystem S, module M, and calls ProcessUnit with a target folder,
 * a configuration and BuildControlArguments. The tests cover five cases: a clean build followed by
 * install, a failing build, cancellation, revision stamping, and publishing. Warning statistics
 * are read back from the component after the call, so they must be collected during ProcessUnit.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Garvotia.MelraVia.BuildControl.Utils;
using Xunit;

namespace Garvotia.MelraVia.BuildControl.Tests
{
    public class ProcessingTests
    {
        /// <summary>
        /// Install element that copies every DLL from the project's output folder for the active
        /// configuration into bin under the target folder.
        /// </summary>
        private const string InstallParser = "<Install File='src/bin/$(Configuration)/*.dll' To='bin' />";

        /// <summary>
        /// CollectWarningStats is set so that WarningStatistics is filled and can be inspected
        /// after the call.
        /// </summary>
        private static BuildControlArguments Arguments(bool abortOnError = true) =>
            new BuildControlArguments { AbortOnError = abortOnError, CollectWarningStats = true, ToolsVersion = 17 };

        [Fact]
        public void BuildAndInstallCopiesTheOutputAndCollectsTheWarnings()
        {
            using (var tree = new TestTree())
            {
                var reporter = new RecordingReporter();
                // WriteProduct returns the RootFile it read back, and the tree holds exactly one
                // subsystem and one module, so these indexes reach the only component.
                var component = tree.WriteProduct(reporter, ("Parser", InstallParser, "")).Subsystems[0].Modules[0].Components[0];
                var target = tree.PathOf("Target");

                var ok = component.ProcessUnit(ProcessCommands.Build | ProcessCommands.Install, target, "Release", Arguments(), reporter);

                Assert.True(ok, string.Join("\n", reporter.Errors));
                // The generated project writes the configuration name into the DLL, so reading
                // "Release" proves the Release output was the file installed; Trim removes the
                // line ending the file is written with.
                Assert.Equal("Release", File.ReadAllText(Path.Combine(target, "bin", "Parser.dll")).Trim());
                Assert.Contains(reporter.Warnings, w => w.Contains("AB0001"));
                // Single fails if AB0001 is missing or recorded twice, so the warning must be
                // stored exactly once.
                var warning = component.WarningStatistics.Warnings.Single(w => w.Code == "AB0001");
                Assert.Equal(WarningStats.Warning, warning.Severity);
                Assert.Equal("Something odd, really", warning.Message);
                Assert.Equal("Parser.cs", warning.File);
                Assert.EndsWith("Parser.proj", warning.Project);
                var csv = new StringWriter();
                // The test expects the first exported line to be the header row.
                component.WarningStatistics.ExportEntries(csv, true);
                var lines = csv.ToString().Split(Environment.NewLine);
                Assert.Equal("Component,Severity,Code,Message,File,Line", lines[0]);
                // The message contains a comma, so it is quoted in the CSV; the Line column stays
                // empty because the Warning task gives no line.
                Assert.Contains("Parser,warning,AB0001,\"Something odd, really\",Parser.cs,", lines);
            }
        }

        [Fact]
        public void AFailingBuildIsReportedAndSkipsTheInstallUnderAbortOnError()
        {
            using (var tree = new TestTree())
            {
                var reporter = new RecordingReporter();
                // The Error task runs before the DLL is written, so the build fails and leaves no
                // output.
                var component = tree.WriteProduct(reporter, ("Parser", InstallParser, "<Error Text='Broken' Code='AB0002' />")).Subsystems[0].Modules[0].Components[0];
                var target = tree.PathOf("Target");

                var ok = component.ProcessUnit(ProcessCommands.Build | ProcessCommands.Install, target, "Debug", Arguments(), reporter);

                Assert.False(ok);
                Assert.Contains(reporter.Errors, e => e.Contains("AB0002"));
                // Under AbortOnError the install step never runs, so the target folder is not even
                // created.
                Assert.False(Directory.Exists(target));
                // First throws on an empty list, so the failed build must leave at least one
                // entry, and the lowest BySeverity key among the entries must be 0.
                Assert.Equal(0, WarningStats.BySeverity(component.WarningStatistics.Warnings.OrderBy(WarningStats.BySeverity).First()));
            }
        }

        [Fact]
        public void CancellingKillsMSBuild()
        {
            // The token source cancels by itself two seconds after it is created.
            using (var tree = new TestTree())
            using (var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
            {
                var reporter = new RecordingReporter();
                var component = tree.WriteProduct(reporter, ("Parser", "", "<Exec Command='sleep 60' />")).Subsystems[0].Modules[0].Components[0];
                var args = Arguments();
                args.CancellationToken = cancellation.Token;
                // The project's Exec task sleeps for 60 seconds, so a run that ends well inside 30
                // seconds shows the build was stopped rather than waited out.
                var started = DateTime.Now;

                Assert.Throws<OperationCanceledException>(() => component.ProcessUnit(ProcessCommands.Build, null, "Debug", args, reporter));
                Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(30));
            }
        }

        [Fact]
        public void IncrementRevisionRewritesTheAssemblyInfoFiles()
        {
            using (var tree = new TestTree())
            {
                var reporter = new RecordingReporter();
                var component = tree.WriteProduct(reporter, ("Parser", "", "")).Subsystems[0].Modules[0].Components[0];
                var info = tree.Write("S/M/Parser/src/Properties/AssemblyInfo.cs",
                    "[assembly: AssemblyVersion(\"1.2.3.0\")]\n[assembly: AssemblyFileVersion(\"1.2.3.*\")]\n[assembly: AssemblyInformationalVersion(\"1.2.3.4\")]\n");
                // The file is made read-only, so ProcessUnit must be able to rewrite it anyway.
                File.SetAttributes(info, FileAttributes.ReadOnly);
                // The revision is refreshed before processing, and after processing the test reads
                // the same Revision value to predict the new file text.
                VersionHelper.RefreshVersion();

                Assert.True(component.ProcessUnit(ProcessCommands.IncrementRevisionToUse, null, "Debug", Arguments(), reporter));

                var r = VersionHelper.Revision;
                Assert.InRange(r, 0, 43199);
                Assert.Equal($"[assembly: AssemblyVersion(\"1.2.3.{r}\")]\n[assembly: AssemblyFileVersion(\"1.2.3.{r}\")]\n[assembly: AssemblyInformationalVersion(\"1.2.3.4\")]\n",
                    File.ReadAllText(info));
            }
        }

        [Fact]
        public void PublishCopiesIntoThePublishFolder()
        {
            using (var tree = new TestTree())
            {
                var reporter = new RecordingReporter();
                var component = tree.WriteProduct(reporter, ("Parser", InstallParser, "")).Subsystems[0].Modules[0].Components[0];

                // No target is given, yet publishing writes under Publish in the tree's base
                // folder.
                Assert.True(component.ProcessUnit(ProcessCommands.Build | ProcessCommands.Publish, null, "Debug", Arguments(), reporter));

                Assert.True(File.Exists(tree.PathOf("Publish/bin/Parser.dll")));
            }
        }

        [Fact]
        public void InstallWithoutTargetWarnsAndAnUnmatchedFileFails()
        {
            using (var tree = new TestTree())
            {
                var reporter = new RecordingReporter();
                var component = tree.WriteProduct(reporter, ("Parser", InstallParser, "")).Subsystems[0].Modules[0].Components[0];

                // With no target folder, install is skipped with a warning and still counts as
                // success.
                Assert.True(component.ProcessUnit(ProcessCommands.Install, null, "Debug", Arguments(), reporter));
                Assert.Contains(reporter.Warnings, w => w.Contains("nothing is installed"));
                Assert.Empty(reporter.Errors);

                // Nothing has been built, so src/bin/Debug has no DLL; the unmatched pattern fails
                // the install and the error names the pattern.
                Assert.False(component.ProcessUnit(ProcessCommands.Install, tree.PathOf("Target"), "Debug", Arguments(), reporter));
                Assert.Contains(reporter.Errors, e => e.Contains("*.dll"));
            }
        }

        [Fact]
        public void WithoutAbortOnErrorTheLaterStepsStillRun()
        {
            using (var tree = new TestTree())
            {
                var reporter = new RecordingReporter();
                var component = tree.WriteProduct(reporter, ("Parser", InstallParser, "<Error Text='Broken' Code='AB0002' />")).Subsystems[0].Modules[0].Components[0];
                // A DLL that exists before the build, which will fail, gives the install pattern
                // something to match.
                tree.Write("S/M/Parser/src/bin/Debug/Old.dll", "old");

                // The overall result is still false, but with AbortOnError off the install runs
                // after the failed build and copies Old.dll.
                Assert.False(component.ProcessUnit(ProcessCommands.Build | ProcessCommands.Install, tree.PathOf("Target"), "Debug", Arguments(abortOnError: false), reporter));

                Assert.True(File.Exists(tree.PathOf("Target/bin/Old.dll")));
            }
        }
    }
}
