namespace RevitExtensionsBTsut
{
    /// <summary>
    /// Helpers that report a long operation's progress to the user and ask whether it was cancelled.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// The message last shown in the status window.
        /// </summary>
        public static string StatusWindowMessage { get; private set; } = string.Empty;

        /// <summary>
        /// Set by the user's cancel request; nothing cancels while no status window is open.
        /// </summary>
        public static bool OperationAborted { get; set; }

        /// <summary>
        /// Shows a message in the status window and returns the message shown before it.
        /// </summary>
        public static string UpdateStatusWindowMessage(string message)
        {
            string previous = StatusWindowMessage;
            StatusWindowMessage = message ?? string.Empty;
            return previous;
        }

        /// <summary>
        /// True once the user cancelled the running operation.
        /// </summary>
        public static bool IsOperationAborted()
        {
            return OperationAborted;
        }
    }
}
