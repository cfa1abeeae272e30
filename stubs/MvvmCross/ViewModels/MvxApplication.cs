// Stand-in for MvvmCross (not the real library), written for this project.
using System;

namespace MvvmCross.ViewModels
{
    /// <summary>
    /// The application object. Initialize registers the first view model; the host reads
    /// StartViewModelType and navigates to it.
    /// </summary>
    public abstract class MvxApplication
    {
        /// <summary>
        /// The view model to show first, or null when none was registered.
        /// </summary>
        public Type StartViewModelType { get; private set; }

        public virtual void Initialize()
        {
        }

        protected void RegisterAppStart<TViewModel>() where TViewModel : IMvxViewModel
        {
            StartViewModelType = typeof(TViewModel);
        }
    }
}
