/*
 * Returns the version number of the assembly that contains Utilities, which is this program's own.
 */
using System;

namespace DravaVex.Misc
{
    public static class Utilities
    {
        #region Public Methods

        public static Version GetApplicationVersion()
        {
            return typeof(Utilities).Assembly.GetName().Version;
        }

        #endregion
    }
}
