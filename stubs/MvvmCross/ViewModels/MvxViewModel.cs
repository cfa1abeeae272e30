// Stand-in for MvvmCross (not the real library), written for this project.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using MvvmCross.Base;

namespace MvvmCross.ViewModels
{
    /// <summary>
    /// Base view model with property change notification. PropertyChanged is raised through
    /// AsyncDispatcher, so bound views are notified on the main thread.
    /// </summary>
    public class MvxViewModel : IMvxViewModel, INotifyPropertyChanged
    {
        public MvxViewModel()
        {
            AsyncDispatcher = new MvxMainThreadAsyncDispatcher();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Dispatcher used to raise PropertyChanged. It defaults to one created with the view model;
        /// the navigation service replaces it with its own.
        /// </summary>
        public IMvxMainThreadAsyncDispatcher AsyncDispatcher { get; set; }

        public virtual void Prepare()
        {
        }

        public virtual Task Initialize()
        {
            return Task.CompletedTask;
        }

        public Task RaisePropertyChanged(string name)
        {
            var args = new PropertyChangedEventArgs(name);
            var dispatcher = AsyncDispatcher;
            if (dispatcher == null)
            {
                PropertyChanged?.Invoke(this, args);
                return Task.CompletedTask;
            }

            return dispatcher.ExecuteOnMainThreadAsync(() => PropertyChanged?.Invoke(this, args));
        }

        public Task RaisePropertyChanged<T>(Expression<Func<T>> property)
        {
            if (property == null)
            {
                throw new ArgumentNullException(nameof(property));
            }

            Expression body = property.Body;
            if (body is UnaryExpression unary && unary.NodeType == ExpressionType.Convert)
            {
                body = unary.Operand;
            }

            if (!(body is MemberExpression member))
            {
                throw new ArgumentException("The expression must be a property access, for example () => Name.", nameof(property));
            }

            return RaisePropertyChanged(member.Member.Name);
        }

        /// <summary>
        /// Tells bound views that every property may have changed.
        /// </summary>
        public Task RaiseAllPropertiesChanged()
        {
            return RaisePropertyChanged(string.Empty);
        }

        /// <summary>
        /// Sets the field and raises PropertyChanged, only when the value differs. Returns whether it
        /// changed.
        /// </summary>
        public bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
            {
                return false;
            }

            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }
    }
}
