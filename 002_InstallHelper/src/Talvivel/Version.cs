namespace Talvivel
{
    public class Version
    {
        /// <summary>
        /// Build stamp constants that are compiled into this assembly; the values are plain strings
        /// and nothing here parses or validates them.
        /// </summary>
        public const string PRODUCT_VERSION = "9.22.1011";
        public const string BUILD_DATE = "11/08/2024";
        public const string BUILD_TIME = "12:37";
        public const string COMPANY_NAME = "AlraVia Corporation";
        public const string PRODUCT_NAME = "AlraVia Server Backup vSphere Recovery Agent";
        public const string PROCESS_TYPE = "(64-bit)";
        public const string COPYRIGHT_TEXT = "Copyright 2024 AlraVia Corporation";
    }
}
