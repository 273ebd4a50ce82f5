/*
 * Event arguments that carry one line of text, which handlers can read or replace.
 */
using System;

namespace JalsaLor.Utils
{

    public class LogEntryEventArgs : EventArgs
    {

        string logLine;

        public string LogLine { get => logLine; set => logLine = value; }
    }
}
