using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace VALVINEX.Common.UI.Core
{
    /// <summary>
    /// Base of the view models: raises PropertyChanged by name or from a property expression, e.g. OnPropertyChanged(() => Name).
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void OnPropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            OnPropertyChanged(PropertyChangedEventHandlerExtensions.PropertyName(propertyExpression));
        }
    }

    public static class PropertyChangedEventHandlerExtensions
    {
        /// <summary>
        /// Raises the event for the property in an expression such as () => this.Name, the sender being the
        /// object that the expression reads the property from.
        /// </summary>
        public static void Raise<T>(this PropertyChangedEventHandler handler, Expression<Func<T>> propertyExpression)
        {
            var member = (MemberExpression)propertyExpression.Body;
            var sender = Expression.Lambda(member.Expression).Compile().DynamicInvoke();
            handler(sender, new PropertyChangedEventArgs(member.Member.Name));
        }

        internal static string PropertyName<T>(Expression<Func<T>> propertyExpression)
        {
            if (!(propertyExpression?.Body is MemberExpression member))
            {
                throw new ArgumentException("The expression must read a property, e.g. () => Name", nameof(propertyExpression));
            }

            return member.Member.Name;
        }
    }
}
