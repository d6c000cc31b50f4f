namespace TormeRa
{
    /// <summary>The licence states the program's appLicense field takes.</summary>
    public static class Argument
    {
        /// <summary>The free version (0); the full version is 1.</summary>
        public const int Filenosearch = 0;
    }
}
