// Stand-in for MvvmCross's WPF platform (not the real library), written for this project.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MvvmCross.Navigation;
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Presenters;
using MvvmCross.Presenters.Attributes;
using MvvmCross.ViewModels;
using MvvmCross.Views;

namespace MvvmCross.Platforms.Wpf.Presenters
{
    /// <summary>
    /// Shows view models' views. The view of a view model is the class marked
    /// [MvxViewFor(typeof(XViewModel))], else the class named XView, in the given assemblies.
    /// A content presentation becomes the main window's Content; any other opens a window, modal
    /// (owned by the main window) for a view model that returns a result. Show and Close run on
    /// the main window's dispatcher, whatever thread calls them. Show of a modal view completes
    /// when its dialog closes.
    /// </summary>
    public class MvxWpfViewPresenter : IMvxViewPresenter
    {
        private readonly ContentControl _mainWindow;
        private readonly Assembly[] _viewAssemblies;
        private readonly Dictionary<Type, Type> _viewTypes = new Dictionary<Type, Type>();
        private readonly List<OpenWindow> _openWindows = new List<OpenWindow>();

        /// <summary>
        /// viewAssemblies defaults to the entry assembly when null.
        /// </summary>
        public MvxWpfViewPresenter(ContentControl mainWindow, IEnumerable<Assembly> viewAssemblies, IMvxNavigationService navigationService = null)
        {
            _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
            _viewAssemblies = (viewAssemblies ?? new[] { Assembly.GetEntryAssembly() }).Where(a => a != null).Distinct().ToArray();
            NavigationService = navigationService;
        }

        /// <summary>
        /// Told to Close a result view model whose window the user closed, so its caller gets
        /// default instead of waiting forever. May be null.
        /// </summary>
        public IMvxNavigationService NavigationService { get; set; }

        public Task<bool> Show(MvxViewModelRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            return _mainWindow.Dispatcher.InvokeAsync(() => ShowOnUiThread(request)).Task;
        }

        public Task<bool> Close(IMvxViewModel viewModel)
        {
            if (viewModel == null)
            {
                throw new ArgumentNullException(nameof(viewModel));
            }

            return _mainWindow.Dispatcher.InvokeAsync(() => CloseOnUiThread(viewModel)).Task;
        }

        private bool ShowOnUiThread(MvxViewModelRequest request)
        {
            // The navigation service creates view models and always passes the instance.
            IMvxViewModel viewModel = (request as MvxViewModelInstanceRequest)?.ViewModelInstance;
            if (viewModel == null)
            {
                return false;
            }

            Type viewType = FindViewType(request.ViewModelType);
            var view = (FrameworkElement)Activator.CreateInstance(viewType);
            MvxBasePresentationAttribute attribute = view is IMvxOverridePresentationAttribute overriding
                ? overriding.PresentationAttribute(request)
                : viewType.GetCustomAttribute<MvxBasePresentationAttribute>(true);
            attribute = attribute ?? new MvxWindowPresentationAttribute();
            attribute.ViewType = viewType;
            attribute.ViewModelType = request.ViewModelType;
            view.DataContext = viewModel;

            if (attribute is MvxContentPresentationAttribute)
            {
                _mainWindow.Content = view;
                return true;
            }

            string identifier = (attribute as MvxWindowPresentationAttribute)?.Identifier;
            OpenWindow open = identifier == null ? null : _openWindows.FirstOrDefault(w => w.Identifier == identifier);
            if (open != null)
            {
                open.Window.Activate();
                return false;
            }

            Window window = view as Window ?? new Window { Content = view, Title = viewType.Name, SizeToContent = SizeToContent.WidthAndHeight };
            window.DataContext = viewModel;
            Window owner = Window.GetWindow(_mainWindow);
            if (owner != null && owner != window && owner.IsLoaded)
            {
                window.Owner = owner;
            }

            open = new OpenWindow { Window = window, ViewModel = viewModel, Identifier = identifier };
            _openWindows.Add(open);
            window.Closed += (sender, e) => OnWindowClosed(open);
            if (IsResultViewModel(viewModel))
            {
                window.ShowDialog();
            }
            else
            {
                window.Show();
            }

            return true;
        }

        private bool CloseOnUiThread(IMvxViewModel viewModel)
        {
            OpenWindow open = _openWindows.FirstOrDefault(w => ReferenceEquals(w.ViewModel, viewModel));
            if (open != null)
            {
                open.ClosingByRequest = true;
                open.Window.Close();

                // Still listed only when a Closing handler cancelled the close.
                open.ClosingByRequest = false;
                return !_openWindows.Contains(open);
            }

            if (_mainWindow.Content is FrameworkElement content && ReferenceEquals(content.DataContext, viewModel))
            {
                _mainWindow.Content = null;
                return true;
            }

            return false;
        }

        private void OnWindowClosed(OpenWindow open)
        {
            _openWindows.Remove(open);
            IMvxNavigationService navigationService = NavigationService;
            if (!open.ClosingByRequest && navigationService != null && IsResultViewModel(open.ViewModel))
            {
                // Closed by the user: the navigation service completes the awaited result with
                // default. Its call back into Close finds no window left.
                _ = navigationService.Close(open.ViewModel);
            }
        }

        private Type FindViewType(Type viewModelType)
        {
            if (_viewTypes.TryGetValue(viewModelType, out Type viewType))
            {
                return viewType;
            }

            Type[] candidates = _viewAssemblies.SelectMany(GetLoadableTypes)
                .Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && typeof(FrameworkElement).IsAssignableFrom(t))
                .ToArray();
            string name = viewModelType.Name.EndsWith("ViewModel", StringComparison.Ordinal)
                ? viewModelType.Name.Substring(0, viewModelType.Name.Length - "Model".Length)
                : null;
            viewType = candidates.FirstOrDefault(t => t.GetCustomAttribute<MvxViewForAttribute>(false)?.ViewModel == viewModelType)
                ?? candidates.FirstOrDefault(t => t.Name == name)
                ?? throw new InvalidOperationException("No view found for " + viewModelType.FullName + ".");
            _viewTypes[viewModelType] = viewType;
            return viewType;
        }

        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }

        private static bool IsResultViewModel(IMvxViewModel viewModel)
        {
            return viewModel.GetType().GetInterfaces()
                .Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IMvxViewModelResult<>));
        }

        private sealed class OpenWindow
        {
            public Window Window { get; set; }

            public IMvxViewModel ViewModel { get; set; }

            public string Identifier { get; set; }

            public bool ClosingByRequest { get; set; }
        }
    }
}
