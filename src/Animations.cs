/*
 * Provides the page transitions. GridIntro makes a grid visible and clickable, then fades it in
 * while sliding it from a vertical offset back to its place. GridSwitch fades one grid out while
 * introducing another with no slide. IsHitTestVisible doubles as a flag that a grid is meant to be
 * shown, so a fade-out can skip collapsing a grid that was introduced again before the fade ended.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MD11InstallManager
{
    /// <summary>
    /// Page transitions, durations and delays in seconds
    /// </summary>
    public static class Animations
    {
        public static void GridIntro(Grid root, Grid grid, double duration, double offset, double delay)
        {
            TimeSpan begin = TimeSpan.FromSeconds(delay);
            Duration length = new Duration(TimeSpan.FromSeconds(duration));

            grid.IsHitTestVisible = true;
            grid.Visibility = Visibility.Visible;
            grid.Opacity = 0;
            grid.RenderTransform = new TranslateTransform(0, offset);

            grid.RenderTransform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(offset, 0, length) { BeginTime = begin });
            grid.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, length) { BeginTime = begin });
        }

        public static void GridSwitch(Grid root, Grid from, Grid to, double duration, double delay)
        {
            // The animation has no From value, so the fade starts at whatever opacity the grid has
            // now, for example part way through an earlier intro.
            DoubleAnimation fadeOut = new DoubleAnimation(0, new Duration(TimeSpan.FromSeconds(duration))) { BeginTime = TimeSpan.FromSeconds(delay) };
            fadeOut.Completed += (sender, e) =>
            {
                // Leave the grid alone when it has been shown again since
                if (!from.IsHitTestVisible)
                    from.Visibility = Visibility.Collapsed;
            };

            from.IsHitTestVisible = false;
            from.BeginAnimation(UIElement.OpacityProperty, fadeOut);

            GridIntro(root, to, duration, 0, delay);
        }
    }
}
