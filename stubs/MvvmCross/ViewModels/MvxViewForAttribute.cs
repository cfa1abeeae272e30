// Stand-in for MvvmCross (not the real library), written for this project.
using System;

namespace MvvmCross.ViewModels
{
    /// <summary>
    /// Marks a view class as the view for a view model type: [MvxViewFor(typeof(SomeViewModel))].
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class MvxViewForAttribute : Attribute
    {
        public MvxViewForAttribute(Type viewModelType)
        {
            ViewModel = viewModelType;
        }

        public Type ViewModel { get; set; }
    }
}
