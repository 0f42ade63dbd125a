/*
 * Cross-fades two content presenters: the old content's opacity animates from 1 to 0 while the new
 * content's animates from 0 to 1, both over Duration. The end of the fade-out calls EndTransition,
 * after which the old content's animation is cleared.
 */
namespace SimOs.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;

    public class FadeGrowTransition : Transition
    {
        public static readonly DependencyProperty DurationProperty = DependencyProperty.Register("Duration", typeof(Duration), typeof(FadeGrowTransition), new UIPropertyMetadata((object) Duration.Automatic));

        public static readonly DependencyProperty PercentageProperty = DependencyProperty.Register("Percentage", typeof(double), typeof(FadeGrowTransition), new UIPropertyMetadata((object) 80.0));

        static FadeGrowTransition()
        {
            // This changes only this type's default; an instance can still set IsNewContentTopmost
            // itself.
            IsNewContentTopmostProperty.OverrideMetadata(typeof(FadeGrowTransition), new FrameworkPropertyMetadata((object) false));
        }

        protected internal override void BeginTransition(TransitionPresenter transitionElement, ContentPresenter oldContent, ContentPresenter newContent)
        {
            // With the default Duration.Automatic, these animations resolve to WPF's one-second
            // default length.
            DoubleAnimation fadeInAnimation = new DoubleAnimation(0, 1, Duration);
            DoubleAnimation fadeOutAnimation = new DoubleAnimation(1, 0, Duration);
            DoubleAnimation sizeAnimation = new DoubleAnimation(Percentage, 100, Duration);
            // Only the fade-out's completion ends the transition, and the captured presenters are
            // passed back unchanged.
            fadeOutAnimation.Completed += (_, _) => EndTransition(transitionElement, oldContent, newContent);
            sizeAnimation.Completed += (_, _) => EndTransition(transitionElement, oldContent, newContent);
            oldContent.BeginAnimation(UIElement.OpacityProperty, fadeOutAnimation);
            newContent.BeginAnimation(UIElement.OpacityProperty, fadeInAnimation);
        }

        protected override void OnTransitionEnded(TransitionPresenter transitionElement, ContentPresenter oldContent, ContentPresenter newContent)
        {
            // Passing null removes the opacity animation, so the old presenter's opacity returns
            // to its non-animated value instead of being held at 0.
            oldContent.BeginAnimation(UIElement.OpacityProperty, null);
        }

        public Duration Duration
        {
            get { return (Duration) GetValue(DurationProperty); }
            set { SetValue(DurationProperty, value); }
        }

        public double Percentage
        {
            get { return (double) GetValue(PercentageProperty); }
            set { SetValue(PercentageProperty, value); }
        }
    }
}
