/*
 * Registers with the editor, through MEF, a base classification type named autobuild, eight
 * classification types derived from it, and one format definition for each that sets its first
 * foreground, background and bold from ClassificationColorManager. Each string constant is at once
 * the classification type name, the format's Name and the key into both color tables, so the three
 * uses must stay equal. MEF builds the format classes and hands the color manager to their
 * importing constructors; the colors they read are those of the theme active at creation, and
 * later theme changes are applied by the manager itself.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace Garvotia.MelraVia.AutoBuildExtension.OutputWindow
{
   /// <summary>
   /// OutputClassifier and the keys in ClassificationColorManager use these names. The registry
   /// returns null for a name it does not know.
   /// </summary>
   internal class OutputClassDefinitions
   {
      /// <summary>
      /// A renamed constant must still match a key in both color tables, or GetColor falls back to
      /// plain WhiteSmoke or Black for it.
      /// </summary>
      public const string Timestamp  = "autobuild.timestamp";
      public const string ComponentName = "autobuild.componentName";
      public const string Header     = "autobuild.header";
      public const string BuildLine  = "autobuild.buildLine";
      public const string TargetName = "autobuild.targetName";
      public const string ErrorMessage   = "autobuild.error";
      public const string WarningMessage = "autobuild.warning";
      public const string InfoMessage    = "autobuild.information";

      /// <summary>
      /// The static fields stay null; MEF reads only their attributes, where Name gives the
      /// classification type name and BaseDefinition its parent.
      /// </summary>
      [Export]
      [Name("autobuild")]
      internal static ClassificationTypeDefinition AutobuildClassificationDefinition = null;

      /// <summary>
      /// Each derived type names "autobuild" as its base, which must match the Name of the base
      /// export above.
      /// </summary>
      [Export]
      [Name(Timestamp)]
      [BaseDefinition("autobuild")]
      internal static ClassificationTypeDefinition TimestampDefinition = null;

      [Export]
      [Name(ComponentName)]
      [BaseDefinition("autobuild")]
      internal static ClassificationTypeDefinition ComponentNameDefinition = null;

      [Export]
      [Name(Header)]
      [BaseDefinition("autobuild")]
      internal static ClassificationTypeDefinition HeaderDefinition = null;

      [Export]
      [Name(BuildLine)]
      [BaseDefinition("autobuild")]
      internal static ClassificationTypeDefinition BuildLineDefinition = null;

      [Export]
      [Name(TargetName)]
      [BaseDefinition("autobuild")]
      internal static ClassificationTypeDefinition TargetNameDefinition = null;

      [Export]
      [Name(ErrorMessage)]
      [BaseDefinition("autobuild")]
      internal static ClassificationTypeDefinition ErrorDefinition = null;

      [Export]
      [Name(WarningMessage)]
      [BaseDefinition("autobuild")]
      internal static ClassificationTypeDefinition WarningDefinition = null;

      [Export]
      [Name(InfoMessage)]
      [BaseDefinition("autobuild")]
      internal static ClassificationTypeDefinition InformationDefinition = null;


      /// <summary>
      /// Exported as an EditorFormatDefinition and tied to its classification by
      /// ClassificationTypeNames; the same pattern repeats for each format class below.
      /// </summary>
      [Export(typeof(EditorFormatDefinition))]
      [ClassificationType(ClassificationTypeNames = Timestamp)]
      [Name(Timestamp)]
      internal sealed class TimestampFormat : ClassificationFormatDefinition
      {
         /// <summary>
         /// Copies the active theme's Timestamp entry, which is bold in both tables; a null
         /// Foreground or Background leaves that format property null.
         /// </summary>
         [ImportingConstructor]
         public TimestampFormat(ClassificationColorManager colorManager)
         {
            var fontColor = colorManager.GetColor(Timestamp);
            this.ForegroundColor = fontColor.Foreground;
            this.BackgroundColor = fontColor.Background;
            this.IsBold = fontColor.IsBold;
         }
      }

      /// <summary>
      /// Component names get Chocolate in both tables, so this color does not change with the
      /// theme.
      /// </summary>
      [Export(typeof(EditorFormatDefinition))]
      [ClassificationType(ClassificationTypeNames = ComponentName)]
      [Name(ComponentName)]
      internal sealed class ComponentNameFormat : ClassificationFormatDefinition   
      {
         [ImportingConstructor]
         public ComponentNameFormat(ClassificationColorManager colorManager)
         {
            var fontColor = colorManager.GetColor(ComponentName);
            this.ForegroundColor = fontColor.Foreground;
            this.BackgroundColor = fontColor.Background;
            this.IsBold = fontColor.IsBold;
         }

      }

      /// <summary>
      /// Header is bold in both tables, so lines starting with " *** " and the text after a
      /// timestamp show in bold.
      /// </summary>
      [Export(typeof(EditorFormatDefinition))]
      [ClassificationType(ClassificationTypeNames = Header)]
      [Name(Header)]
      internal sealed class HeaderFormat : ClassificationFormatDefinition
      {
         [ImportingConstructor]
         public HeaderFormat(ClassificationColorManager colorManager)
         {
            var fontColor = colorManager.GetColor(Header);
            this.ForegroundColor = fontColor.Foreground;
            this.BackgroundColor = fontColor.Background;
            this.IsBold = fontColor.IsBold;
         }
      }

      /// <summary>
      /// Covers matched build lines around the target name, the whole line when the pattern has too
      /// few groups, and Wix generating, linking and compiling lines.
      /// </summary>
      [Export(typeof(EditorFormatDefinition))]
      [ClassificationType(ClassificationTypeNames = BuildLine)]
      [Name(BuildLine)]
      internal sealed class BuildLineFormat : ClassificationFormatDefinition
      {
         [ImportingConstructor]
         public BuildLineFormat(ClassificationColorManager colorManager)
         {
            var fontColor = colorManager.GetColor(BuildLine);
            this.ForegroundColor = fontColor.Foreground;
            this.BackgroundColor = fontColor.Background;
            this.IsBold = fontColor.IsBold;
         }
      }

      /// <summary>
      /// Colors only the bracketed word that FormatBuildLine cuts out of a build line.
      /// </summary>
      [Export(typeof(EditorFormatDefinition))]
      [ClassificationType(ClassificationTypeNames = TargetName)]
      [Name(TargetName)]
      internal sealed class TargetNameFormat : ClassificationFormatDefinition
      {
         [ImportingConstructor]
         public TargetNameFormat(ClassificationColorManager colorManager)
         {
            var fontColor = colorManager.GetColor(TargetName);
            this.ForegroundColor = fontColor.Foreground;
            this.BackgroundColor = fontColor.Background;
            this.IsBold = fontColor.IsBold;
         }
      }

      /// <summary>
      /// Used for lines whose text starts with "error" in any case.
      /// </summary>
      [Export(typeof(EditorFormatDefinition))]
      [ClassificationType(ClassificationTypeNames = ErrorMessage)]
      [Name(ErrorMessage)]
      internal sealed class ErrorMessageFormat : ClassificationFormatDefinition
      {
         [ImportingConstructor]
         public ErrorMessageFormat(ClassificationColorManager colorManager)
         {
            var fontColor = colorManager.GetColor(ErrorMessage);
            this.ForegroundColor = fontColor.Foreground;
            this.BackgroundColor = fontColor.Background;
            this.IsBold = fontColor.IsBold;
         }
      }

      /// <summary>
      /// Used for lines starting with "warning" in any case and for lines containing the unresolved
      /// dependency phrase.
      /// </summary>
      [Export(typeof(EditorFormatDefinition))]
      [ClassificationType(ClassificationTypeNames = WarningMessage)]
      [Name(WarningMessage)]
      internal sealed class WarningMessageFormat : ClassificationFormatDefinition
      {
         [ImportingConstructor]
         public WarningMessageFormat(ClassificationColorManager colorManager)
         {
            var fontColor = colorManager.GetColor(WarningMessage);
            this.ForegroundColor = fontColor.Foreground;
            this.BackgroundColor = fontColor.Background;
            this.IsBold = fontColor.IsBold;
         }
      }

      /// <summary>
      /// Fallback for any output line that no earlier rule in OutputClassifier matches.
      /// </summary>
      [Export(typeof(EditorFormatDefinition))]
      [ClassificationType(ClassificationTypeNames = InfoMessage)]
      [Name(InfoMessage)]
      internal sealed class InfoMessageFormat : ClassificationFormatDefinition
      {
         [ImportingConstructor]
         public InfoMessageFormat(ClassificationColorManager colorManager)
         {
            var fontColor = colorManager.GetColor(InfoMessage);
            this.ForegroundColor = fontColor.Foreground;
            this.BackgroundColor = fontColor.Background;
            this.IsBold = fontColor.IsBold;
         }


      }
   }
}
