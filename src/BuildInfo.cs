namespace Brivaza
{
    /// <summary>What this build is. Not an official build: --server is honoured and the default server is this machine's.</summary>
    static class BuildInfo
    {
        public const bool Official = false;
        public const string DefaultServer = "http://localhost:8760";
    }
}
