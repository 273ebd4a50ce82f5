/*
 * A disposable handle to a dialog that can be set to close on its own.
 */
using System;

namespace Obsidian.Services
{
    public interface IAsyncDialogHandle : IDisposable
    {
        bool AutoClose { get; set; }
    }
}
