/*
 * Lists the five states a build can report, from Ok to Error.
 */
namespace Garvotia.MelraVia.AutoBuildExtension
{
   public enum BuildStatus
   {
      Ok,
      None,
      Waiting,
      Building,
      Error
   }
}
