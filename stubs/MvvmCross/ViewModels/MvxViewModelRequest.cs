// Stand-in for MvvmCross (not the real library), written for this project.
using System;

namespace MvvmCross.ViewModels
{
    /// <summary>
    /// A request to show a view model of the given type.
    /// </summary>
    public class MvxViewModelRequest
    {
        public Type ViewModelType { get; set; }
    }

    /// <summary>
    /// A request to show an already created view model instance.
    /// </summary>
    public class MvxViewModelInstanceRequest : MvxViewModelRequest
    {
        public MvxViewModelInstanceRequest(IMvxViewModel viewModelInstance)
        {
            ViewModelInstance = viewModelInstance ?? throw new ArgumentNullException(nameof(viewModelInstance));
            ViewModelType = viewModelInstance.GetType();
        }

        public IMvxViewModel ViewModelInstance { get; }
    }
}
