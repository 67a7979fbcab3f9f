using System;
using System.IO;
using Garvotia.MelraVia.BuildControl;
using Garvotia.MelraVia.BuildControl.Utils;

namespace Garvotia.MelraVia.BuildControl.Example
{
    /// <summary>
    /// Reads a build tree, lists its units and processes each loaded component in tree order.
    /// Usage: BuildControlExample root.abc "Build, Install" Release target-folder
    /// </summary>
    internal static class Program
    {
        private sealed class ConsoleReporter : IBuildControlReporter
        {
            public void FailedToLoadFile(string fileName) => Console.WriteLine("Failed to load file " + fileName);
            public void Report(string format, params object[] args) => Console.WriteLine(format, args);
            public void ReportError(string format, params object[] args) => Console.WriteLine("ERROR: " + format, args);
            public void ReportWarning(string format, params object[] args) => Console.WriteLine("WARNING: " + format, args);
        }

        private static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("usage: BuildControlExample <root build file> <commands> <configuration> <target folder>");
                return 2;
            }
            var reporter = new ConsoleReporter();
            var rootFile = Path.GetFullPath(args[0]);
            var root = new RootFile();
            root.Read(Path.GetDirectoryName(rootFile), Path.GetFileName(rootFile), reporter);

            Console.WriteLine($"Root {root.Name}");
            foreach (var subsystem in root.Subsystems)
            {
                Console.WriteLine($"  Subsystem {subsystem.Name}");
                foreach (var module in subsystem.Modules)
                {
                    Console.WriteLine($"    Module {module.Name}");
                    foreach (var component in module.Components)
                        Console.WriteLine($"      Component {component.Name}" + (component.LoadedCorrectly ? "" : $" (not loaded: {component.ErrorReason})"));
                }
            }

            var commands = (ProcessCommands)Enum.Parse(typeof(ProcessCommands), args[1], true);
            var arguments = new BuildControlArguments { AbortOnError = true, CollectWarningStats = true, Target = args[2], ToolsVersion = 17 };
            VersionHelper.RefreshVersion();
            bool allOk = true;
            foreach (var subsystem in root.Subsystems)
            foreach (var module in subsystem.Modules)
            foreach (var component in module.Components)
            {
                if (!component.LoadedCorrectly) continue;
                var ok = component.ProcessUnit(commands, args[3], args[2], arguments, reporter);
                Console.WriteLine($"{component.Name}: {(ok ? "succeeded" : "failed")}, {component.WarningStatistics?.Count ?? 0} warning(s)");
                allOk &= ok;
            }
            return allOk ? 0 : 1;
        }
    }
}
