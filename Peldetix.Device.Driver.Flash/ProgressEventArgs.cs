/*
 * Carries either a numeric progress value or a text message for Loader's static progress event,
 * because each constructor sets only one of them.
 */
using System;

namespace Peldetix.Device.Driver.Flash
{
    public class ProgressEventArgs : EventArgs
    {
        public int Progress;
        public string Message;

        public ProgressEventArgs(int progress)
        {
            this.Progress = progress;
        }

        public ProgressEventArgs(string message)
        {
            this.Message = message;
        }

    }
}
