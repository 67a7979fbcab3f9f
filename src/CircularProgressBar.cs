/*
 * Draws a WPF progress bar as a ring. Value changes light up a share of the template's
 * PART_ProgressHolder children, while PART_OuterBorder is refilled with rotated stars, each
 * running its own endlessly repeating storyboard. OnApplyTemplate collects the steps and builds
 * the stars. A change of IsIndeterminate rebuilds the stars with a different count and style. The
 * star storyboards are kept in one list so they can be removed on rebuild and paused or resumed as
 * the control's visibility changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    [System.Windows.TemplatePart(Name = "PART_ProgressHolder", Type = typeof(Panel))]
    [System.Windows.TemplatePart(Name = "PART_OuterBorder", Type = typeof(Panel))]
    public class CircularProgressBar : System.Windows.Controls.ProgressBar
    {
        /// <summary>
        /// Children of PART_ProgressHolder in template order, so the first children light first. It
        /// stays null until a template with that part is applied, and until then UpdateProgress
        /// does nothing.
        /// </summary>
        private List<UIElement> m_steps;
        /// <summary>
        /// Frozen once in the constructor so the same half-second fade from 0 to 1 can be started
        /// on any number of steps.
        /// </summary>
        private readonly DoubleAnimation m_lightUpAnimation;

        static CircularProgressBar()
        {
            // Makes the theme style keyed by this type apply, and that style supplies the template
            // and its named parts.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                typeof(CircularProgressBar),
                new FrameworkPropertyMetadata(typeof(CircularProgressBar)));
        }

        /// <summary>
        /// Each storyboard is paired with the star it was begun on, because a controllable
        /// storyboard is paused, resumed and removed through that same element.
        /// </summary>
        private readonly List<Tuple<Storyboard, FrameworkElement>> m_starAnimations = new List<Tuple<Storyboard, FrameworkElement>>();

        public CircularProgressBar()
        {
            m_lightUpAnimation = new DoubleAnimation(0.0, 1.0, new Duration(TimeSpan.FromSeconds(0.5)));
            m_lightUpAnimation.Freeze();

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Handlers added through a property descriptor stay attached until they are removed,
            // so OnUnloaded removes both again.
            var pd = DependencyPropertyDescriptor.FromProperty(IsIndeterminateProperty, typeof(ProgressBar));
            pd.AddValueChanged(this, OnIsIndeterminateChanged);

            pd = DependencyPropertyDescriptor.FromProperty(VisibilityProperty, typeof(UIElement));
            pd.AddValueChanged(this, OnVisibilityChanged);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            var pd = DependencyPropertyDescriptor.FromProperty(IsIndeterminateProperty, typeof(ProgressBar));
            pd.RemoveValueChanged(this, OnIsIndeterminateChanged);

            pd = DependencyPropertyDescriptor.FromProperty(VisibilityProperty, typeof(UIElement));
            pd.RemoveValueChanged(this, OnVisibilityChanged);
        }

        private int NumStars
        {
            get
            {
                // Indeterminate mode uses fewer stars. With 14 stars, neighbours are about 25.7
                // degrees apart; with 24 they are 15 degrees apart.
                if (IsIndeterminate) return 14;
                return 24;
            }
        }

        private void OnIsIndeterminateChanged(object sender, EventArgs e)
        {
            // Before a template is applied there is nothing to rebuild; OnApplyTemplate builds the
            // stars later for the current mode.
            if (Template == null) return;
            if (!(Template.FindName("PART_OuterBorder", this) is Panel outer)) return;
            InitializeStars(outer);
        }

        private void OnVisibilityChanged(object sender, EventArgs e)
        {
            // IsVisible also takes ancestors into account, but only this control's own Visibility
            // changes trigger this call.
            if (IsVisible)
            {
                ResumeSpinning();
            }
            else
            {
                PauseSpinning();
            }
        }

        protected override void OnValueChanged(double oldValue, double newValue)
        {
            // While indeterminate, the steps are left as they are and the base handler, which
            // raises ValueChanged, is not called.
            if (!IsIndeterminate)
            {
                UpdateProgress();
                base.OnValueChanged(oldValue, newValue);
            }
        }

        private void UpdateProgress()
        {
            if (m_steps != null)
            {
                // Value is mapped to a fraction of the range and then to a count of lit steps.
                // With 10 steps and a fraction of 0.37, floor(3.7) gives 3.
                double value = (Value - Minimum) / (Maximum - Minimum);
                var full = (int)Math.Floor((m_steps.Count * value));
                // Any progress above the minimum lights at least one step. A fraction of 0.05 over
                // 10 steps floors to 0 and is raised to 1.
                if (value > 0 && full == 0)
                {
                    full = 1;
                }

                for (int i = 0; i < m_steps.Count; i++)
                {
                    if (i < full)
                    {
                        TurnOn(m_steps[i]);
                    }
                    else
                    {
                        TurnOff(m_steps[i]);
                    }
                }
            }
        }

        private void TurnOff(UIElement element)
        {
            element.Visibility = Visibility.Collapsed;
        }

        private void TurnOn(UIElement element)
        {
            // Only a hidden step fades in, so steps that were already lit do not flash again on
            // every value change.
            if (element.Visibility != Visibility.Visible)
            {
                element.Visibility = Visibility.Visible;
                element.BeginAnimation(OpacityProperty, m_lightUpAnimation);
            }
        }

        /// <inheritdoc />
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (Template.FindName("PART_ProgressHolder", this) is Panel parent)
            {
                m_steps = parent.Children.OfType<UIElement>().ToList();
            }

            if (Template.FindName("PART_OuterBorder", this) is Panel outer)
            {
                InitializeStars(outer);
            }

            // Draws the current Value at once, since no value change may follow the template being
            // applied.
            if (!IsIndeterminate) UpdateProgress();
        }

        private void InitializeStars(Panel parent)
        {
            Style starContainerStyle = TryFindResource("StarContainerStyle") as Style;
            Style starStyle = TryFindResource("StarStyle") as Style;
            // Indeterminate mode swaps in AltStarStyle; a missing resource leaves the style null.
            if (IsIndeterminate) starStyle = TryFindResource("AltStarStyle") as Style;
            // The old storyboards are removed from their stars, which stops their clocks, and the
            // old stars are dropped before a rebuild.
            foreach (var anim in m_starAnimations)
            {
                anim.Item1.Remove(anim.Item2);
            }
            parent.Children.Clear();
            m_starAnimations.Clear();

            for (int i = 0; i < NumStars; i++)
            {
                // Each container is turned about its centre by an equal share of a full turn, so
                // with 24 stars, star i sits at i times 15 degrees.
                Canvas starContainer = new Canvas
                {
                    Style = starContainerStyle,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = new RotateTransform(i * (360.0 / NumStars)),
                };

                TransformGroup transform = new TransformGroup();
                // The ScaleTransform must stay the second child, because BeginSpinning animates it
                // through RenderTransform.Children[1].
                transform.Children.Add(new RotateTransform(-45.0));
                transform.Children.Add(new ScaleTransform(1.0, 1.0));

                var path = new Path
                {
                    Style = starStyle,
                    RenderTransform = transform
                };

                starContainer.Children.Add(path);

                parent.Children.Add(starContainer);
                BeginSpinning(path, i);
            }
        }

        private void BeginSpinning(FrameworkElement star, int i)
        {
            TimeSpan spinTime = TimeSpan.FromSeconds(1.0);
            var storyboard = new Storyboard
            {
                RepeatBehavior = RepeatBehavior.Forever,
            };

            var opacity = CreateAnimation(0.1, 1, spinTime);
            Storyboard.SetTarget(opacity, star);
            Storyboard.SetTargetProperty(opacity, new PropertyPath(OpacityProperty));

            var scaleX = CreateAnimation(0.6, 1.2, spinTime);
            var scaleY = CreateAnimation(0.6, 1.2, spinTime);
            Storyboard.SetTarget(scaleX, star);
            Storyboard.SetTarget(scaleY, star);
            Storyboard.SetTargetProperty(scaleX, new PropertyPath("RenderTransform.Children[1].ScaleX"));
            Storyboard.SetTargetProperty(scaleY, new PropertyPath("RenderTransform.Children[1].ScaleY"));

            storyboard.Children.Add(opacity);
            storyboard.Children.Add(scaleX);
            storyboard.Children.Add(scaleY);
            storyboard.Freeze();

            // The storyboard is begun as controllable, which Pause, Seek, Resume and the later
            // Remove need for this element.
            storyboard.Begin(star, true);
            storyboard.Pause(star);
            // Each star's phase is set by its index modulo half the star count. With 24 stars,
            // star 5 and star 17 both start 5/12 of a second into the cycle, so stars on opposite
            // sides pulse together.
            double d = (double)NumStars / 2;
            double res = (i % d) * (1.0 / d);
            TimeSpan seek = TimeSpan.FromSeconds(spinTime.TotalSeconds * res);
            storyboard.Seek(star, seek, TimeSeekOrigin.BeginTime);

            storyboard.Resume(star);

            m_starAnimations.Add(Tuple.Create(storyboard, star));
        }

        private DoubleAnimationUsingKeyFrames CreateAnimation(double min, double max, Duration duration)
        {
            // Each cycle jumps to max at 20% of the duration and then falls linearly back to min.
            return new DoubleAnimationUsingKeyFrames
            {
                Duration = duration,
                KeyFrames =
                {
                    new LinearDoubleKeyFrame(min, KeyTime.FromPercent(0.0)),
                    new DiscreteDoubleKeyFrame(max, KeyTime.FromPercent(0.2)),
                    new LinearDoubleKeyFrame(min, KeyTime.FromPercent(1.0)),
                },
            };
        }

        /// <summary>
        /// Pauses the animations to reduce the CPU load.
        /// </summary>
        public void PauseSpinning()
        {
            foreach (var anim in m_starAnimations)
            {
                anim.Item1.Pause(anim.Item2);
            }
        }

        /// <summary>
        /// Resumes the animations.
        /// </summary>
        public void ResumeSpinning()
        {
            foreach (var anim in m_starAnimations)
            {
                anim.Item1.Resume(anim.Item2);
            }
        }
    }
}
