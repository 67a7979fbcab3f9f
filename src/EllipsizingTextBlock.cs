using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    /// <summary>
    /// A replacement for a text block that trims text to be one line but with a horizontal ellipsis (…) at the start.
    /// </summary>
    internal class EllipsizingTextBlock : Control
    {
        #region Members

        /// <summary>
        /// The full text to display.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(EllipsizingTextBlock),
                new PropertyMetadata(string.Empty, OnTextChanged));

        /// <summary>
        /// The key is kept private so only this control can set RenderedText; outside code can read
        /// the public property but cannot write it.
        /// </summary>
        private static readonly DependencyPropertyKey RenderedTextPropertyKey =
            DependencyProperty.RegisterReadOnly("RenderedText", typeof(string), typeof(EllipsizingTextBlock),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// The ellipsized text that is actually displayed.
        /// </summary>
        public static readonly DependencyProperty RenderedTextProperty = RenderedTextPropertyKey.DependencyProperty;

        /// <summary>
        /// The text to display
        /// </summary>
        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        /// <summary>
        /// The ellipsized version of the Text
        /// </summary>
        public string RenderedText
        {
            get => (string)GetValue(RenderedTextProperty);
            private set => SetValue(RenderedTextPropertyKey, value);
        }

        #endregion

        #region Constructors

        static EllipsizingTextBlock()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(EllipsizingTextBlock),
                new FrameworkPropertyMetadata(typeof(EllipsizingTextBlock)));
        }

        public EllipsizingTextBlock()
        {
            SizeChanged += (s, e) => UpdateText();
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ellipsizingTextBlock = (EllipsizingTextBlock)d;
            ellipsizingTextBlock.UpdateText();
        }

        #endregion

        /// <summary>
        /// Recomputes RenderedText on every text change and every resize, so the shown text always
        /// matches the current width.
        /// </summary>
        private void UpdateText()
        {
            // We only want to display text if we're not empty.
            if (string.IsNullOrEmpty(Text))
            {
                RenderedText = "";
                return;
            }

            // FormattedText throws ArgumentException for some inputs, so a failed measurement
            // shows nothing instead of throwing out of a layout or property callback.
            try
            {
                RenderedText = TrimText(Text);
            }
            catch (ArgumentException)
            {
                RenderedText = "";
            }
        }

        /// <summary>
        /// Keeps the tail of the text and puts the ellipsis in front. For example, 300 units of
        /// text in a 200 unit control with "m" 10 wide starts the search by dropping 10 characters.
        /// </summary>
        private string TrimText(string text)
        {
            // We occasionally get text with no rendered size.
            double widthOfControl = ActualWidth;
            // Before the first layout the width can be NaN, and then every comparison below would
            // be false.
            if (double.IsNaN(widthOfControl))
                return text;

            // If the text fits fully, just use it unmodified.
            double actualWidth = GetWidthOfText(text);
            if (actualWidth <= widthOfControl)
                return text;

            // Estimate how many characters we need to lop off, and then move forward one at a time until we get a good fit.
            double widthOfM = GetWidthOfText("m");
            // "m" is usually the widest letter, so this guess tends to be low, and the loop only
            // ever moves forward from it.
            int initialGuess = (int)Math.Floor((actualWidth - widthOfControl) / widthOfM);

            // If every suffix is still too wide, the loop ends and falls through to the
            // last-character result below.
            for (int i = initialGuess; i < text.Length; i++)
            {
                // We don't want the trimmed text to start with a period, so just skip this iteration.
                if (text[i] == '.') continue;

                string shortenedText = "…" + text.Substring(i);
                double shortenedTextWidth = GetWidthOfText(shortenedText);

                if (shortenedTextWidth <= widthOfControl) return shortenedText;
            }

            // Nothing fit, return the last character
            return "…" + text.Last();
        }

        /// <summary>
        /// This measures with the control's own font settings, so the result matches what the
        /// template draws only if the template uses the same font.
        /// </summary>
        private double GetWidthOfText(string text)
        {
            var font = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);

            // dummy scale of 1
            var formattedText = new FormattedText(
                text, CultureInfo.CurrentCulture, GetFlowDirection(this),
                font,
                FontSize, Foreground, 1);

            return formattedText.Width;
        }
    }
}
