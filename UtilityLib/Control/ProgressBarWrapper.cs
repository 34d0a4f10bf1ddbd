/*
 * Shows an indeterminate progress bar only while the bindable IsLoading flag is true. The control
 * starts collapsed, and each change of the dependency property goes through a static callback that
 * switches it between visible and collapsed.
 */
#region Using directives
using System.Windows;
using System.Windows.Controls;

#endregion Using directives

namespace WelriTia.Utility.Control
{
    /// <summary>
    /// A progress bar that is shown while IsLoading is true
    /// </summary>
    public class ProgressBarWrapper : UserControl
    {
        /// <summary>
        /// The default of false matches the collapsed state set in the constructor, so a control
        /// whose IsLoading is never set stays hidden.
        /// </summary>
        public static readonly DependencyProperty IsLoadingProperty =
            DependencyProperty.Register("IsLoading", typeof(bool), typeof(ProgressBarWrapper),
                new PropertyMetadata(false, new PropertyChangedCallback(OnIsLoadingChanged)));

        public ProgressBarWrapper()
        {
            this.Content = new ProgressBar() { IsIndeterminate = true };
            this.Visibility = Visibility.Collapsed;
        }

        public bool IsLoading
        {
            get { return (bool)GetValue(IsLoadingProperty); }
            // The value goes through the dependency property system. Setting the value it already
            // holds raises no change callback, so visibility is left as it is.
            set { SetValue(IsLoadingProperty, value); }
        }

        /// <summary>
        /// The property is registered with ProgressBarWrapper as owner, which is why the cast of
        /// the sender is expected to hold.
        /// </summary>
        private static void OnIsLoadingChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((ProgressBarWrapper)o).Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
