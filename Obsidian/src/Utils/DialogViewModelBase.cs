/*
 * Base class for dialog view models. It runs object initialization, accepts an optional validation
 * delegate, and provides a close request that is not lost when it is raised before any view has
 * subscribed. In that case a flag is set, and the request is replayed asynchronously once a
 * handler is added.
 */
using System;

using Obrivan.Core;
using System.Windows.Threading;
using Obrivan.Utils;
using Obrivan.CAL.Services;

namespace Obsidian.Utils
{
    [CompileInit]
    public class DialogViewModelBase
        : ObservableObject
        , IDialogViewModel
    {
        public DialogViewModelBase(IObjectInitializationService initService)
        {
            initService.Initialize(this);
        }


        #region Validation
        Func<bool> _Validate;
        public Func<bool> Validate
        {
            get { return _Validate; }
            set { _Validate = value; }
        }


        public virtual bool DoValidation()
        {
            // A null delegate counts as passing validation.
            if (Validate != null)
                return Validate();
            else
                return true;
        }

        #endregion

        #region Close

        EventHandler<RequestCloseEventArgs> _RequestCloseEvent;

        /// <summary>
        /// Custom accessors let a new subscription trigger any close request that arrived while
        /// there were no subscribers.
        /// </summary>
        public event EventHandler<RequestCloseEventArgs> RequestCloseEvent
        {
            add
            {
                _RequestCloseEvent += value;
                OnRequestCloseEventHookedUp();
            }
            remove
            {
                if (_RequestCloseEvent != null)
                {
                    _RequestCloseEvent -= value;
                }
            }
        }

        /// <summary>
        /// This is set only when a close was requested without a handler, and nothing here clears
        /// it, so every later subscription schedules another replay.
        /// </summary>
        private bool isCloseing = false;
        protected virtual void OnRequestCloseEventHookedUp()
        {
            if (isCloseing)
            {
                // Deferring the call through the current thread's dispatcher lets the add accessor
                // finish first. The replay passes a null return value.
                Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                        {
                            RaiseCloseRequest();
                        }));

            }
        }

        public void RaiseCloseRequest(bool? returnValue = null)
        {
            if (_RequestCloseEvent != null)
            {
                _RequestCloseEvent(this, new RequestCloseEventArgs(returnValue));
            }
            else
            {
                isCloseing = true;
            }
        }

        public virtual bool DoCancelValidation()
        {
            // By default, cancelling is always allowed.
            return true;
        }

        #endregion
    }
}
