/*
 * View model for a long operation: a message, a cancel prompt, and the task, progress and
 * cancellation source.
 */
using Obsidian.Services;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Obsidian.UI.LongOperation
{
    public interface ILongOperationViewModel
    {
        string Message { get; set; }
        string CancelQuestion { get; set; }

        /// <summary>
        /// The view model gets the close task, progress reporter and cancellation source together
        /// in one call.
        /// </summary>
        void SetInformation(Task<bool> closeTask, Progress<ProgressReport> report, CancellationTokenSource cancelSource);
    }
}
