/*
 * Declares what a build tool offers: settings, a log, the package, a reporter and a workspace,
 * plus calls that start builds, report a component's result, supply build arguments, fetch a
 * service and create an installer.
 */
using Garvotia.MelraVia.BuildControl;

namespace Garvotia.MelraVia.AutoBuildExtension
{
   internal interface IBuildTool
   {
      AutoBuildSettings Settings { get; }
      IBuildControlReporter BuildControlReporter { get; }
      GarvotiaAutoBuildPackage Package { get; }
      Log Log { get; }
      void ShowLog();
      void ReloadRootFile();
      void BeginBuild(BuildItemVM item, ProcessCommands commands);
      void BeginBuildToEnd(BuildItemVM item, ProcessCommands commands);
      bool CanBeginBuild { get; }
      TfsWorkspace TfsWorkspace { get; }
      void ReportBuildDone(ComponentVM comp, bool ok);
      BuildControlArguments GetBuildControlArguments(BuildItemVM buildItem);
      TInterface GetVsService<TService, TInterface>() where TInterface : class;
      void BeginCreateInstaller(bool buildFirst);
   }
}
