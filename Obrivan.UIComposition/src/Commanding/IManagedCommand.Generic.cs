/*
 * Extends a managed command with strongly typed CanExecute and Execute calls that take T.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Obrivan.UIComposition.Resources;

namespace Obrivan.UIComposition.Commanding
{
    public interface IManagedCommand<T> : IManagedCommand
    {
        bool CanExecute(T parameter);
        void Execute(T parameter);

        /// <summary>
        /// Builds a wrapper for TSource parameters, where the selector maps each one into T, with
        /// an optional extra CanExecute predicate.
        /// </summary>
        IManagedCommand<TSource> CreateCommandWrapper<TSource>(Func<TSource, T> parameterSelector, Func<TSource, bool> canExecuteExtraHandler = null);
    }
}
