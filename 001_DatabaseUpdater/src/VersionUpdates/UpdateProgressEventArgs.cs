/*
 * Carries one progress report: an integer percentage and a text message, both fixed at
 * construction and read-only afterwards. The updaters send 0 for start, end and failure messages.
 */
using System;

namespace DatabaseUpdater.VersionUpdates
{
    public class UpdateProgressEventArgs : EventArgs
    {
        private int progressCompleted;
        private string message;

        public UpdateProgressEventArgs(int progressCompleted,string message)
        {
            this.progressCompleted = progressCompleted;
            this.message = message;
        }

        public string Message
        {
            get { return this.message; }
        }

        public int Progress
        {
            get { return this.progressCompleted; }
        }
    }
}
