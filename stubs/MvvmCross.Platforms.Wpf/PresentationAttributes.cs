// Stand-in for MvvmCross's WPF platform (not the real library), written for this project.
using System;
using MvvmCross.Presenters.Attributes;
using MvvmCross.ViewModels;

namespace MvvmCross.Presenters.Attributes
{
    /// <summary>
    /// Says how a view is presented. The presenter fills in ViewType and ViewModelType.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public abstract class MvxBasePresentationAttribute : Attribute
    {
        public Type ViewType { get; set; }

        public Type ViewModelType { get; set; }
    }
}

namespace MvvmCross.Presenters
{
    /// <summary>
    /// Implemented by a view that picks its presentation per request. The presenter calls it
    /// before the view is shown.
    /// </summary>
    public interface IMvxOverridePresentationAttribute
    {
        MvxBasePresentationAttribute PresentationAttribute(MvxViewModelRequest request);
    }
}

namespace MvvmCross.Platforms.Wpf.Presenters.Attributes
{
    /// <summary>
    /// The view becomes the Content of the main window.
    /// </summary>
    public class MvxContentPresentationAttribute : MvxBasePresentationAttribute
    {
    }

    /// <summary>
    /// The view is shown in its own window. Only one window per non-null Identifier is open at a
    /// time; showing another with the same Identifier activates the open one.
    /// </summary>
    public class MvxWindowPresentationAttribute : MvxBasePresentationAttribute
    {
        public string Identifier { get; set; }
    }
}
