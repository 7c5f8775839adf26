namespace CyraLor.classes
{
    public static class CTVersion
    {
        /// <summary>
        /// The engine's version, that of this assembly.
        /// </summary>
        public static string GetVersion()
        {
            return typeof(CTVersion).Assembly.GetName().Version.ToString();
        }
    }
}
