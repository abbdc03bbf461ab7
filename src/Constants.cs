using System;

namespace DordeVio
{
    public static class Constants
    {
        /// <summary>
        /// The version of this module: the assembly's version.
        /// </summary>
        public static readonly Version version = typeof(Constants).Assembly.GetName().Version;
    }
}
