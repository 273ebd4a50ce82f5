/*
 * Base INotifyPropertyChanged implementation with optional batching. RaisePropertyChanged normally
 * calls the OnPropertyChanged hook and the PropertyChanged event at once. Inside a deferred scope
 * it instead queues the args by property name, and they are replayed when the scope ends. The
 * GetPropertyName helpers turn a property-access lambda into its name, and SetProperty stores a
 * value and raises only when the value changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using Obrivan.Core.Resources;
using Obrivan.Utils;

namespace Obrivan.Core
{
    public class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Created on the first deferred scope; while it is null, notifications are never deferred.
        /// </summary>
        private ScopedValue<bool> DeffereNotification;

        /// <summary>
        /// Keyed by property name, so repeated changes to one property queue a single entry.
        /// </summary>
        private Dictionary<string, PropertyChangedEventArgs> DefferedNotifications;

        /// <summary>
        /// Only the outermost scope starts a fresh queue; nested scopes keep notifications already queued.
        /// </summary>
        public IDisposable BeginDeferredNotificationScope()
        {
            if (DeffereNotification == null)
            {
                DeffereNotification = new ScopedValue<bool>();
                // Created and hooked only once, so the scope-end handler never runs twice for one
                // scope.
                DeffereNotification.OnScopeEnd += DeffereNotification_OnScopeEnd;
            }
            if (false == DeffereNotification.Value || DefferedNotifications == null)
                DefferedNotifications = new Dictionary<string, PropertyChangedEventArgs>();
            return DeffereNotification.BeginValueScope(true);
        }

        void DeffereNotification_OnScopeEnd(object sender, ScopeChangedEventArgs<bool> args)
        {
            // Replays the queue through RaisePropertyChanged, which raises the args immediately
            // only once the deferral flag reads false.
            if (false == args.Scope.Value && args.Value)
                foreach (var value in DefferedNotifications.Values)
                    RaisePropertyChanged(value);
        }

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs args) { }

        public void RaisePropertyChanged<T>(Expression<Func<T>> propExpression)
        {
            var propArgs = new PropertyChangedEventArgs(GetPropertyName<T>(propExpression));
            RaisePropertyChanged(propArgs);
        }

        public void RaisePropertyChanged(string propName)
        {
            var propArgs = new PropertyChangedEventArgs(propName);
            RaisePropertyChanged(propArgs);
        }

        public void RaisePropertyChanged(PropertyChangedEventArgs propArgs)
        {
            propArgs = propArgs.AssertParameterNotNull("propArgs");
            if (DeffereNotification != null && DeffereNotification.Value)
            {
                // Only the first args for each name is kept. For example, raising Name, Age, Name
                // inside a scope queues two entries, Name and Age.
                if (false == DefferedNotifications.ContainsKey(propArgs.PropertyName))
                    DefferedNotifications.Add(propArgs.PropertyName, propArgs);
                return;
            }
            // The overridable hook runs before external subscribers.
            OnPropertyChanged(propArgs);
            if (PropertyChanged != null)
                PropertyChanged(this, propArgs);
        }

        public static string GetPropertyName<TResult>(Expression<Func<TResult>> propExpression)
        {
            propExpression = propExpression.AssertParameterNotNull("propExpression");
            // For example, () => Name yields "Name". A field access or a method call fails these
            // casts, and SafeCast is given the LambdaMustBePropertyAccess message for that case.
            var memberExpression = propExpression.Body.SafeCast<MemberExpression>(ErrorMessages.LambdaMustBePropertyAccess);
            var propInfo = memberExpression.Member.SafeCast<System.Reflection.PropertyInfo>(ErrorMessages.LambdaMustBePropertyAccess);

            return propInfo.Name;
        }

        /// <summary>
        /// Works without an instance; for example, (Person p) =&gt; p.Age yields "Age".
        /// </summary>
        public static string GetPropertyName<T, TResult>(Expression<Func<T, TResult>> propExpression)
        {
            propExpression = propExpression.AssertParameterNotNull("propExpression");
            var memberExpression = propExpression.Body.SafeCast<MemberExpression>(ErrorMessages.LambdaMustBePropertyAccess);
            var propInfo = memberExpression.Member.SafeCast<System.Reflection.PropertyInfo>(ErrorMessages.LambdaMustBePropertyAccess);

            return propInfo.Name;
        }

        protected bool SetProperty<T>(ref T field, T value, PropertyChangedEventArgs propArgs)
        {
            // Uses the default equality comparer, so equal values, including two nulls, raise
            // nothing and return false.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            RaisePropertyChanged(propArgs);
            return true;
        }
    }
}
