namespace NorroLor.Helpers
{
    /// <summary>
    /// Carries the message of an exception thrown by a command to whoever shows errors (the main
    /// window's banner, MainViewModel.ShowError).
    /// </summary>
    public static class CommandErrorBus
    {
        public static event Action<string?>? ErrorOccurred;

        /// <summary>
        /// Returns false when nobody listens, so the caller lets the exception go on.
        /// </summary>
        public static bool Report(string? message)
        {
            var handler = ErrorOccurred;
            if (handler == null) return false;
            handler(message);
            return true;
        }
    }
}
