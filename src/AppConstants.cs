namespace ValleTra
{
    /// <summary>
    /// Values fixed at build time; the version is the assembly's, as reported to the backend.
    /// </summary>
    public static class AppConstants
    {
        public static readonly string AppVersion = typeof(AppConstants).Assembly.GetName().Version!.ToString(3);
    }
}
