/*
 * Carries one status update for the splash window: the text to show, a progress value, and whether
 * the step is a long operation, which stops SetProcessDefinition from reshowing the window.
 */
using System;

namespace InstallerExtractorRes
{
    internal sealed class CurrentProcessEventArgs : EventArgs
    {
        public CurrentProcessEventArgs(string processDefinition)
        {
            ProcessDefinition = processDefinition;
        }

        public CurrentProcessEventArgs(string processDefinition, bool longOperation, double progress)
            : this(processDefinition)
        {
            LongOperation = longOperation;
            Progress = progress;
        }

        public bool LongOperation { get; }

        public double Progress { get; }

        public string ProcessDefinition { get; }
    }
}
