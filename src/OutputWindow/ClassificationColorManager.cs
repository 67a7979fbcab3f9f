/*
 * Keeps one table of colors per Visual Studio theme for the output window classifications, and
 * finds the active theme by reading the ColorTheme value from the current user's registry. The
 * format definitions in OutputClassDefinitions call GetColor for their first colors, which uses
 * the theme active at that moment. When the IDE raises ThemeChanged, UpdateColors reads the theme
 * again and, if it differs from the last one seen, rewrites the text properties of each
 * classification in the output window's format map in one batch. The two service fields are set by
 * MEF import, so UpdateColors depends on composition having finished.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Windows.Media;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Formatting;
using Garvotia.MelraVia.AutoBuildExtension.OutputWindow;
using Microsoft.Win32;
using Microsoft.VisualStudio.Shell;


namespace Garvotia.MelraVia.AutoBuildExtension.OutputWindow
{
   /// <summary>
   /// Color and weight for one classification; the fields are readonly, and a null color passes on
   /// as a null brush or a null format color.
   /// </summary>
   public class FontColor
   {
      public readonly Color? Foreground;
      public readonly Color? Background;
      public readonly bool IsBold;

      public FontColor(Color? foreground = null, Color? background = null, bool isBold = false)
      {
         Foreground = foreground;
         Background = background;
         IsBold = isBold;
      }
   }

   /// <summary>
   /// Exported so the format definitions can receive it through their importing constructors.
   /// </summary>
   [Export]
   public class ClassificationColorManager
   {
      public enum VisualStudioTheme
      {
         Dark,
         White,
         Blue
      };
      /// <summary>
      /// Theme seen at construction or at the last real change; UpdateColors compares against it to
      /// ignore events that leave the theme as it was.
      /// </summary>
      private VisualStudioTheme m_lastTheme;

      /// <summary>
      /// Builds the registry key under the IDE's registry root, or under
      /// Software\Microsoft\VisualStudio when the DTE service cannot be had, splits the ColorTheme
      /// value on '*' and takes the first part that parses as a GUID. A missing value, a value with
      /// no GUID or an unknown GUID all give Blue.
      /// </summary>
      static VisualStudioTheme GetVisualStudioTheme()
      {
         string basePath = @"Software\Microsoft\VisualStudio";
         var vsRoot = Package.GetGlobalService(typeof (EnvDTE._DTE)) as EnvDTE._DTE;
         if (vsRoot != null)
            basePath = vsRoot.RegistryRoot;
         // Registry.GetValue returns null when the key is missing and the empty default when only
         // the value is missing; both become an empty string here.
         var settings = (Registry.GetValue($@"HKEY_CURRENT_USER\{basePath}\ApplicationPrivateSettings\Microsoft\VisualStudio", "ColorTheme", "") ?? "").ToString();

         var actualTheme = Guid.Empty;
         // TryParse sets actualTheme to Guid.Empty on each failure, so if no part parses the loop
         // ends with Empty, which matches no theme.
         foreach (var setting in settings.Split('*'))
         {
            if (Guid.TryParse(setting, out actualTheme))
               break;
         }

         if (actualTheme == LightThemeGuid)
            return VisualStudioTheme.White;
         if (actualTheme == DarkThemeGuid)
            return VisualStudioTheme.Dark;
         if (actualTheme == BlueThemeGuid)
            return VisualStudioTheme.Blue;

         // Not supported VS theme is used.
         return VisualStudioTheme.Blue;
      }

      /// <summary>
      /// Theme to classification-name table; Blue and White point at the same dictionary, so a
      /// change to one shows in both.
      /// </summary>
      private readonly IDictionary<VisualStudioTheme, IDictionary<string, FontColor>> m_themeColors =
         new Dictionary<VisualStudioTheme, IDictionary<string, FontColor>>();

      public ClassificationColorManager()
      {
         var classificationFontColors = new Dictionary<string, FontColor>
         {
            {
               OutputClassDefinitions.Header,
               new FontColor(foreground: Colors.DarkSlateBlue, isBold: true)
            },
            {OutputClassDefinitions.BuildLine, new FontColor(foreground: Colors.DarkGreen)},
            {
               OutputClassDefinitions.Timestamp,
               new FontColor(foreground: Colors.DarkMagenta, isBold: true)
            },
            {
               OutputClassDefinitions.ComponentName, new FontColor(foreground: Colors.Chocolate)
            },
            {
               OutputClassDefinitions.TargetName, new FontColor(foreground: Colors.DarkOliveGreen)
            },
            {
               OutputClassDefinitions.ErrorMessage, new FontColor(foreground: Colors.DarkRed)
            },
            {
               OutputClassDefinitions.WarningMessage, new FontColor(foreground: Colors.DarkOrange)
            },
            {
               OutputClassDefinitions.InfoMessage, new FontColor(foreground: Colors.DimGray)
            }
         };

         m_themeColors.Add(VisualStudioTheme.Blue, classificationFontColors);
         m_themeColors.Add(VisualStudioTheme.White, classificationFontColors);

         var darkFontColor = new Dictionary<string, FontColor>
         {
            {
               OutputClassDefinitions.Header,
               new FontColor(foreground: Colors.LightSteelBlue, isBold: true)
            },
            {OutputClassDefinitions.BuildLine, new FontColor(foreground: Colors.OliveDrab)},
            {
               OutputClassDefinitions.Timestamp,
               new FontColor(foreground: Colors.MediumOrchid, isBold: true)
            },
            {
               OutputClassDefinitions.ComponentName, new FontColor(foreground: Colors.Chocolate)
            },
            {
               OutputClassDefinitions.TargetName, new FontColor(foreground: Colors.DarkSeaGreen)
            },
            {
               OutputClassDefinitions.ErrorMessage, new FontColor(foreground: Colors.Red)
            },
            {
               OutputClassDefinitions.WarningMessage, new FontColor(foreground: Colors.LightSalmon)
            },
            {
               OutputClassDefinitions.InfoMessage, new FontColor(foreground: Colors.LightSlateGray)
            }
         };

         m_themeColors.Add(VisualStudioTheme.Dark, darkFontColor);

         // Read after the tables are filled, so the first ThemeChanged event has a theme to
         // compare with.
         m_lastTheme = GetVisualStudioTheme();

         // The lambda is not kept anywhere, so this subscription cannot be removed later.
         VSColorTheme.ThemeChanged += evArgs => UpdateColors();
      }

      /// <summary>
      /// GUIDs matched against the registry value; any other theme falls back to Blue.
      /// </summary>
      private static readonly Guid LightThemeGuid = new Guid("de3dbbcd-f642-433c-8353-8f1df4370aba");
      private static readonly Guid DarkThemeGuid = new Guid("1ded0138-47ce-435e-84ef-9ec1f439b749");
      private static readonly Guid BlueThemeGuid = new Guid("a4d6a176-b948-4b29-8c66-53c97a1ed7d0");

      /// <summary>
      /// Reads the registry on every call and looks the name up in that theme's table; the lookup
      /// of the table cannot fail because all three themes are added in the constructor. An unknown
      /// name writes a line to debug output, which only debug builds compile, and gets WhiteSmoke
      /// on Dark or Black otherwise, so callers always receive a FontColor.
      /// </summary>
      public FontColor GetColor(string category)
      {
         var actualTheme = GetVisualStudioTheme();
         var allColors = m_themeColors[actualTheme];
         FontColor ret;
         if (allColors.TryGetValue(category, out ret))
            return ret;
         Debug.WriteLine("Couldn't get theme color for " + category);
         //The color for this was not found, or maybe we don't handle right now
         //the currently selected theme.  Let's fall back to our non-theme-specific colors.
         if (actualTheme == VisualStudioTheme.Dark)
            return new FontColor(foreground: Colors.WhiteSmoke);
         return new FontColor(foreground: Colors.Black);
      }

      /// <summary>
      /// Reapplies the active theme's colors to the output window's format map, returning at once
      /// if the theme is the same as m_lastTheme.
      /// </summary>
      private void UpdateColors()
      {
         var actualTheme = GetVisualStudioTheme();
         if (actualTheme == m_lastTheme)
            return;

         m_lastTheme = actualTheme;
         var allColors = m_themeColors[actualTheme];
         var category = 
         new FontsAndColorsCategory(Guid.Empty, // no category guid for output windows
                                    Guid.Parse("{9973EFDF-317D-431c-8BC1-5E88CBFD4F7F}"),
                                    Guid.Parse("{9973EFDF-317D-431c-8BC1-5E88CBFD4F7F}"));
         // The category's AppearanceCategory selects which format map is edited below.
         var map = m_classificationFormatMapService.GetClassificationFormatMap(category.AppearanceCategory);
         try
         {

            // Batching makes the map raise one change notice for all classifications rather than
            // one per SetTextProperties call; EndBatchUpdate sits in finally so the batch is
            // closed even when a lookup throws.
            map.BeginBatchUpdate();

            foreach (var cat in allColors)
            {
               var categoryString = cat.Key;
               var fontColor = cat.Value;
               var type = m_classificationTypeRegistry.GetClassificationType(categoryString);
               var defaultTextFormattingProperties = map.GetTextProperties(type);
               // Typeface, decorations, effects and culture are carried over from the current
               // properties and both size arguments are null, so only the brushes come from the
               // table; IsBold is not passed on here.
               var props =
                  TextFormattingRunProperties.CreateTextFormattingRunProperties(fontColor.Foreground == null ? null : new SolidColorBrush(fontColor.Foreground.Value),
                     fontColor.Background == null ? null : new SolidColorBrush(fontColor.Background.Value),
                     defaultTextFormattingProperties.Typeface, null, null, defaultTextFormattingProperties.TextDecorations, defaultTextFormattingProperties.TextEffects, defaultTextFormattingProperties.CultureInfo);
               map.SetTextProperties(type, props);
            }
         }
         finally
         {
            map.EndBatchUpdate();
         }

      }

      /// <summary>
      /// MEF sets these after the constructor has run, so they are still null there; only
      /// UpdateColors reads them.
      /// </summary>
      [Import]
      private IClassificationFormatMapService m_classificationFormatMapService = null;

      [Import]
      private IClassificationTypeRegistryService m_classificationTypeRegistry = null;

   }
}
