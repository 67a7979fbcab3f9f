using System.Collections.Generic;
using System.Linq;
using Garvotia.MelraVia.BuildControl.Utils;
using Xunit;

namespace Garvotia.MelraVia.BuildControl.Tests
{
    public class DependencyTests
    {
        private static string DependsOn(params string[] names) => string.Concat(names.Select(n => $"<Dependency Name='{n}' />"));

        private static (bool Ok, RecordingReporter Reporter, List<ComponentFile> Components) Analyze(
            bool allowOutOfOrder, params (string Name, string Inner, string ExtraTasks)[] components)
        {
            using (var tree = new TestTree())
            {
                var reporter = new RecordingReporter();
                var root = tree.WriteProduct(reporter, components);
                var args = new BuildControlArguments { AllowOutOfOrderBuildDependencies = allowOutOfOrder };
                var ok = root.ReadAndAnalyzeDependencies(null, args, reporter, reporter);
                return (ok, reporter, root.Subsystems[0].Modules[0].Components);
            }
        }

        [Fact]
        public void DependenciesAreResolvedByName()
        {
            var (ok, reporter, components) = Analyze(false, ("Common", "", ""), ("Parser", DependsOn("Common", "Missing"), ""));

            Assert.True(ok);
            Assert.Equal(new[] { components[0] }, components[1].Dependencies);
            Assert.Empty(components[0].Dependencies);
            Assert.Equal(new[] { "Unable to resolve dependency Missing of Parser" }, reporter.Warnings);
            Assert.Equal(new[] { "Analyzing dependencies 0/2", "1", "2" }, reporter.Progress);
        }

        [Fact]
        public void DependenciesEditedSinceLoadingCount()
        {
            using (var tree = new TestTree())
            {
                var reporter = new RecordingReporter();
                var root = tree.WriteProduct(reporter, ("Common", "", ""), ("Parser", "", ""));
                tree.Write("S/M/Parser/build.abc", "<Component Solution='Parser.sln'>" + DependsOn("Common") + "</Component>");

                Assert.True(root.ReadAndAnalyzeDependencies(null, new BuildControlArguments(), reporter, reporter));

                var components = root.Subsystems[0].Modules[0].Components;
                Assert.Equal(new[] { components[0] }, components[1].Dependencies);
            }
        }

        [Fact]
        public void ADependencyAfterItsDependentIsRefusedUnlessAllowed()
        {
            var refused = Analyze(false, ("Parser", DependsOn("Common"), ""), ("Common", "", ""));
            Assert.False(refused.Ok);
            Assert.Single(refused.Reporter.Errors);
            Assert.Equal(refused.Reporter.Errors, refused.Reporter.ProgressErrors);

            var allowed = Analyze(true, ("Parser", DependsOn("Common"), ""), ("Common", "", ""));
            Assert.True(allowed.Ok);
            Assert.Empty(allowed.Reporter.Errors);
            Assert.Contains(allowed.Reporter.Warnings, w => w.Contains("Common") && w.Contains("Parser"));
            Assert.Equal(new[] { allowed.Components[1] }, allowed.Components[0].Dependencies);
        }

        [Fact]
        public void ACycleIsAnError()
        {
            var (ok, reporter, _) = Analyze(true, ("A", DependsOn("B"), ""), ("B", DependsOn("A"), ""));

            Assert.False(ok);
            Assert.Contains(reporter.Errors, e => e.Contains("A -> B -> A"));
        }

        private static ComponentFile[] Components(int count)
        {
            return Enumerable.Range(0, count).Select(_ => new ComponentFile()).ToArray();
        }

        [Fact]
        public void PathLengthsCountTheLongestChainOfDependents()
        {
            // a <- b <- c: c depends on b, b on a.
            var chain = Components(3);
            chain[1].Dependencies.Add(chain[0]);
            chain[2].Dependencies.Add(chain[1]);
            DependencyGraphUtils.CalcPathLengths(chain);
            Assert.Equal(new[] { 2, 1, 0 }, chain.Select(c => c.DependingOnThisMaxPathLength));

            // A diamond, top depending on left and right, both depending on bottom, and a longer
            // arm: right2 depends on right.
            var d = Components(5);
            d[1].Dependencies.Add(d[0]);
            d[2].Dependencies.Add(d[0]);
            d[3].Dependencies.AddRange(new[] { d[1], d[2] });
            d[4].Dependencies.Add(d[2]);
            DependencyGraphUtils.CalcPathLengths(d);
            Assert.Equal(new[] { 2, 1, 1, 0, 0 }, d.Select(c => c.DependingOnThisMaxPathLength));

            // Only the given components count: without top, left has no dependent.
            DependencyGraphUtils.CalcPathLengths(d.Take(3).ToList());
            Assert.Equal(new[] { 1, 0, 0 }, d.Take(3).Select(c => c.DependingOnThisMaxPathLength));
        }
    }
}
