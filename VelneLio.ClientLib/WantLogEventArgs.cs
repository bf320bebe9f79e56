/*
 * Carries one piece of log text to event handlers, fixed at construction.
 */
using System;

namespace VelneLio.ClientLib
{
    public sealed class WantLogEventArgs : EventArgs
    {
        public string Text { get; }

        public WantLogEventArgs(string text)
        {
            Text = text;
        }
    }
}
