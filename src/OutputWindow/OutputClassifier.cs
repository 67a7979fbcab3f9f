/*
 * Classifies spans of the Output content type into the autobuild classification types by their
 * text, and returns no spans for empty buffers or other content types. The rules are tried in
 * order and the first match wins: a leading " *** " marks a header, one further in marks an
 * 8-character timestamp followed by header text, then error and warning prefixes, then the
 * Building component pattern, which FormatBuildLine splits into build-line and target-name parts,
 * then Wix tool lines, and anything else is information.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;

namespace Garvotia.MelraVia.AutoBuildExtension.OutputWindow
{
   public class OutputClassifier : IClassifier
   {
      public event EventHandler<ClassificationChangedEventArgs> ClassificationChanged;
      private readonly IClassificationTypeRegistryService m_registry;

      public OutputClassifier(IClassificationTypeRegistryService registry)
      {
         m_registry = registry;
      }


      /// <summary>
      /// Treats the whole span as one unit, so offsets such as the 8-character timestamp and the
      /// regex group positions are measured from span.Start.
      /// </summary>
      public IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan span)
      {
        var snapshot = span.Snapshot;
        var ret = new List<ClassificationSpan>();

        // An empty snapshot or another content type gives an empty list, leaving the text without
        // autobuild colors.
        if (snapshot.Length == 0 || !IsAutobuildOutput(snapshot))
          return ret;

        string text = span.GetText();
        // Tested before Contains, so a line that begins with the marker is all header rather than
        // split at a timestamp.
        if (text.StartsWith(" *** "))
        {
          var classification = m_registry.GetClassificationType(OutputClassDefinitions.Header);
          ret.Add(new ClassificationSpan(span, classification));
        }
        else if (text.Contains(" *** "))
        {
          var classification1 = m_registry.GetClassificationType(OutputClassDefinitions.Timestamp);
          // For "12:34:56 *** Build done" the first 8 characters become the timestamp and the
          // rest, from the space before ***, the header.
          ret.Add(new ClassificationSpan(new SnapshotSpan(span.Start, 8), classification1));
          var classification2 = m_registry.GetClassificationType(OutputClassDefinitions.Header);
          ret.Add(new ClassificationSpan(new SnapshotSpan(span.Start.Add(8), span.End), classification2));
        }
        else if (IsError(text))
        {
          var classification = m_registry.GetClassificationType(OutputClassDefinitions.ErrorMessage);
          ret.Add(new ClassificationSpan(span, classification));
        }
        else if (IsWarning(text))
        {
          var classification = m_registry.GetClassificationType(OutputClassDefinitions.WarningMessage);
          ret.Add(new ClassificationSpan(span, classification));
        }
        else
        {
          // Lines that fail the pattern may still be Wix tool lines, which start with Generating,
          // Linking or Compiling followed by Wix and are colored as a whole build line.
          var match = s_buildingComponentRegex.Match(text);
          if (match.Success)
          {
            FormatBuildLine(span, match, ret, text);
          }
          else if (Regex.IsMatch(text, @"^(Generating|Linking|Compiling) Wix"))
          {
            var classification = m_registry.GetClassificationType(OutputClassDefinitions.BuildLine);
            ret.Add(new ClassificationSpan(span, classification));
          }
          else
          {
            // A build line that the pattern misses stops only a debugger that is already
            // attached; without one, Break would ask for a debugger in the middle of rendering.
            if (text.Contains("Building component") && System.Diagnostics.Debugger.IsAttached)
              System.Diagnostics.Debugger.Break();

            var classification = m_registry.GetClassificationType(OutputClassDefinitions.InfoMessage);
            ret.Add(new ClassificationSpan(span, classification));
          }
        }

        return ret;

      }
    
      /// <summary>
      /// Only the content type is checked, so any buffer typed Output is classified, not only the
      /// build tool's pane.
      /// </summary>
      private bool IsAutobuildOutput(ITextSnapshot snapshot)
      {
      if (snapshot.ContentType?.TypeName == "Output")
         return true;
      return false;
      }

      /// <summary>
      /// Splits a matched line into build line up to the bracketed target, target name, and build
      /// line for the rest. For "Building component Core [Release] done", group 2 is Release at
      /// index 25 with length 7, giving spans 0 to 25, 25 to 32, and 32 to the end.
      /// </summary>
      private void FormatBuildLine(SnapshotSpan span, Match m, List<ClassificationSpan> spans, string text)
      {
         if (m.Groups.Count < 3)
         {
            var classification = m_registry.GetClassificationType(OutputClassDefinitions.BuildLine);
            spans.Add(new ClassificationSpan(span, classification));
            return;
         }
         var classification1 = m_registry.GetClassificationType(OutputClassDefinitions.BuildLine);
         int begin = m.Groups[2].Index;
         int end = begin + m.Groups[2].Length;
         spans.Add(new ClassificationSpan(new SnapshotSpan(span.Start, begin), classification1));
         var classification2 = m_registry.GetClassificationType(OutputClassDefinitions.TargetName);
         spans.Add(new ClassificationSpan(new SnapshotSpan(span.Start.Add(begin), span.Start.Add(end)), classification2));
         // The tail starts at the closing bracket and stays a build line.
         if (text.Length > end)
         {
            var classification3 = m_registry.GetClassificationType(OutputClassDefinitions.BuildLine);
            spans.Add(new ClassificationSpan(new SnapshotSpan(span.Start.Add(end), span.End), classification3));
         }
      }

      /// <summary>
      /// Case-insensitive prefix test: "ERROR:" counts, but a line with error later in its text
      /// does not.
      /// </summary>
      private static bool IsError(string text)
      {
         if (text.StartsWith("error", StringComparison.OrdinalIgnoreCase))
            return true;
         return false;
      }

      /// <summary>
      /// The prefix test ignores case, while the dependency phrase matches anywhere but only with
      /// exact case.
      /// </summary>
      private static bool IsWarning(string text)
      {
         if (text.StartsWith("warning", StringComparison.OrdinalIgnoreCase))
            return true;
         if (text.Contains("Unable to resolve dependency"))
            return true;
         return false;
      }



      protected virtual void OnClassificationChanged(ClassificationChangedEventArgs e)
      {
         ClassificationChanged?.Invoke(this, e);
      }

      /// <summary>
      /// Group 1 takes the component name, everything before a '[', and group 2 the word characters
      /// inside the brackets; Compiled trades startup time for faster matching on each classified
      /// line.
      /// </summary>
      static readonly Regex s_buildingComponentRegex = new Regex(@"Building component ([^\[]+) \[(\w+)\]", RegexOptions.Compiled);
   }
}
