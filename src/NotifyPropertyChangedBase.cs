/*
 * Raises PropertyChanged for a property named by a string or by a lambda such as () => Device. For
 * the lambda, the body is read as a member access to get the name.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;

namespace DeviceConnectionManagement
{
    public class NotifyPropertyChangedBase : INotifyPropertyChanged
    {
        protected virtual void NotifyPropertyChanged(string propertyName)
        {
            // The event is copied to a local so the null check and the call use the same delegate
            // list.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        protected virtual void NotifyPropertyChanged<T>(Expression<Func<T>> property)
        {
            var propertyName = GetPropertyName(property);
            NotifyPropertyChanged(propertyName);
        }

        public static string GetPropertyName<T>(Expression<Func<T>> property)
        {
            // This is a cast rather than 'as', so a body that is not a member access, such as ()
            // => 5, throws InvalidCastException here. The ArgumentException below covers field
            // accesses.
            var memberExpression = (MemberExpression) property.Body;

            var propertyInfo = memberExpression.Member as PropertyInfo;
            if (propertyInfo == null)
            {
                throw new ArgumentException("The lambda expression 'property' should point to a valid Property");
            }
            return propertyInfo.Name;
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
