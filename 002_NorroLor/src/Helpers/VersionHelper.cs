namespace NorroLor.Helpers
{
    /// <summary>
    /// The app's version as sent to the servers and shown in the UI.
    /// </summary>
    public static class VersionHelper
    {
        /// <summary>
        /// Major.Minor.Build of the app assembly (the csproj's Version).
        /// </summary>
        public static string AppVersion { get; } =
            typeof(VersionHelper).Assembly.GetName().Version is { } v
                ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";
    }
}
