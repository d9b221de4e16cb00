namespace Belsarel.VI.Core.Licensing
{
    public static class Constants
    {
        /// <summary>Part of the process file name that marks the modeling (TE) product.</summary>
        public const string TeFileName = "test";

        /// <summary>Part of the process file name that marks the runtime (RN) product.</summary>
        public const string RnFileName = "runtime";
    }
}
