/*
 * Cross-fades content: the old content's opacity goes from 1 to 0 and the new content's from 0 to
 * 1 over the same Duration. The fade-out's completion ends the transition, and the old content's
 * animation is then removed.
 */
namespace SimOs.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;

    public class FadeTransition : Transition
    {
        public static readonly DependencyProperty DurationProperty = DependencyProperty.Register("Duration", typeof(Duration), typeof(FadeTransition), new UIPropertyMetadata((object) Duration.Automatic));

        static FadeTransition()
        {
            // This changes only this type's default for IsNewContentTopmost; a value set on an
            // instance still wins.
            IsNewContentTopmostProperty.OverrideMetadata(typeof(FadeTransition), new FrameworkPropertyMetadata((object) false));
        }

        protected internal override void BeginTransition(TransitionPresenter transitionElement, ContentPresenter oldContent, ContentPresenter newContent)
        {
            DoubleAnimation fadeInAnimation = new DoubleAnimation(0, 1, Duration);
            DoubleAnimation fadeOutAnimation = new DoubleAnimation(1, 0, Duration);
            // The transition ends on the fade-out; both animations share Duration, so they finish
            // together.
            fadeOutAnimation.Completed += (_, _) => EndTransition(transitionElement, oldContent, newContent);
            oldContent.BeginAnimation(UIElement.OpacityProperty, fadeOutAnimation);
            newContent.BeginAnimation(UIElement.OpacityProperty, fadeInAnimation);
        }

        protected override void OnTransitionEnded(TransitionPresenter transitionElement, ContentPresenter oldContent, ContentPresenter newContent)
        {
            // Null removes the animation, so the old presenter's opacity is no longer held at 0 if
            // that presenter is shown again.
            oldContent.BeginAnimation(UIElement.OpacityProperty, null);
        }

        public Duration Duration
        {
            get { return (Duration)GetValue(DurationProperty); }
            set { SetValue(DurationProperty, value); }
        }
    }
}
