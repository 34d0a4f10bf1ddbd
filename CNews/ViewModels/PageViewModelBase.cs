/*
 * Base for page view models: raises PropertyChanged for a named property and sets a
 * LoadingStatus's two flags on the UI dispatcher; ShowNetworkError tells derived models whether
 * load failures show a message.
 */
using System.ComponentModel;
using System.Windows;

namespace CNews.ViewModels
{
    public class PageViewModelBase : INotifyPropertyChanged
    {
        public bool ShowNetworkError { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        protected void SetLoadingStatus(LoadingStatus loadingStatus, bool isLoaded, bool isLoading)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                loadingStatus.IsDataLoaded = isLoaded;
                loadingStatus.IsLoading = isLoading;
            });
        }
    }
}
