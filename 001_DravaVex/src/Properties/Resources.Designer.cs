namespace DravaVex.Properties
{
    /// <summary>
    /// Typed access to the images in Resources.resx.
    /// </summary>
    internal class Resources
    {
        #region Private Fields

        private static System.Resources.ResourceManager resourceMan;
        private static System.Globalization.CultureInfo resourceCulture;

        #endregion

        #region Properties

        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new System.Resources.ResourceManager("DravaVex.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static System.Drawing.Bitmap Animation_FingerCentered
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("Animation_FingerCentered", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Animation_FingerForward
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("Animation_FingerForward", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Animation_FingerBackward
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("Animation_FingerBackward", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Animation_FingerLeftForward
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("Animation_FingerLeftForward", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Animation_FingerLeftBackward
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("Animation_FingerLeftBackward", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Animation_FingerRightForward
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("Animation_FingerRightForward", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Animation_FingerRightBackward
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("Animation_FingerRightBackward", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Animation_Hold
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("Animation_Hold", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Animation_HoldDone
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("Animation_HoldDone", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Animation_LiftTooFast
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("Animation_LiftTooFast", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Animation_BadCoverage
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("Animation_BadCoverage", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Success
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("Success", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Fail
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("Fail", resourceCulture); }
        }

        internal static System.Drawing.Bitmap FileToTable_16x
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("FileToTable_16x", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Cancel_16x
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("Cancel_16x", resourceCulture); }
        }

        internal static System.Drawing.Bitmap BrisariaBanner
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("BrisariaBanner", resourceCulture); }
        }

        #endregion
    }
}
