namespace CNews.ViewModels
{
    /// <summary>
    /// Track the loading and loaded status of a data or resource
    /// </summary>
    public class LoadingStatus : PageViewModelBase
    {
        #region Constructor

        public LoadingStatus()
        {
        }


        #endregion Constructor

        #region Public Property

        /// <summary>
        /// Unlike IsLoading, setting this raises no PropertyChanged, so bindings do not see changes
        /// to it.
        /// </summary>
        public bool IsDataLoaded { get; set; }

        private bool _isLoading;
        public bool IsLoading 
        {
            get
            {
                return _isLoading;
            }

            set 
            {
                _isLoading = value;

                // Raised on every set, even when the value does not change.
                NotifyPropertyChanged("IsLoading");
            }
        }

        #endregion 
    }
}
