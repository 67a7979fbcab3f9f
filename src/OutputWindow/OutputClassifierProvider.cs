using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace Garvotia.MelraVia.AutoBuildExtension.OutputWindow
{
   /// <summary>
   /// Hands the editor one OutputClassifier per Output window buffer.
   /// </summary>
   [Export(typeof(IClassifierProvider))]
   [ContentType("Output")]
   internal class OutputClassifierProvider : IClassifierProvider
   {
      [Import]
      private IClassificationTypeRegistryService m_classificationRegistry = null;

      public IClassifier GetClassifier(ITextBuffer buffer)
      {
         return buffer.Properties.GetOrCreateSingletonProperty(() => new OutputClassifier(m_classificationRegistry));
      }
   }
}
