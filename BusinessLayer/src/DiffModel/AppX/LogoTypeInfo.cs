namespace BusinessLayer.DiffModel.AppX
{
    /// <summary>
    /// Describes one tile logo kind: file name, pixel size at scale 100, whether it is mandatory,
    /// and the scale. Instances are immutable; the private constructor limits the set of kinds to
    /// the fields and factories below.
    /// </summary>
    public class LogoTypeInfo
    {
        #region Static

        /// <summary>
        /// Logo file 'StoreLogo.png' size is 50x50 pixels
        /// </summary>
        public static readonly LogoTypeInfo AppTabLogo_50x50_Scale100 = new LogoTypeInfo("StoreLogo", 50, 50, true, LogoScale.Scale_100);

        /// <summary>
        /// Logo file 'Square44x44Logo.png' size is 44x44 pixels
        /// </summary>
        public static readonly LogoTypeInfo AppListLogo_44x44_Scale100 = new LogoTypeInfo("Square44x44Logo", 44, 44, true, LogoScale.Scale_100);

        /// <summary>
        /// Logo file 'Square71x71Logo.png' size is 71x71 pixels
        /// </summary>
        public static readonly LogoTypeInfo SmallLogo_71x71_Scale100 = new LogoTypeInfo("Square71x71Logo", 71, 71, false, LogoScale.Scale_100);

        /// <summary>
        /// Logo file 'Square150x150Logo.png' size is 150x150 pixels
        /// </summary>
        public static readonly LogoTypeInfo MediumLogo_150x150_Scale100 = new LogoTypeInfo("Square150x150Logo", 150, 150, true, LogoScale.Scale_100);

        /// <summary>
        /// Logo file 'Wide310x150Logo.png' size is 310x150 pixels
        /// </summary>
        public static readonly LogoTypeInfo WideLogo_310x150_Scale100 = new LogoTypeInfo("Wide310x150Logo", 310, 150, false, LogoScale.Scale_100);

        /// <summary>
        /// Logo file 'Square310x310Logo.png' size is 310x310 pixels
        /// </summary>
        public static readonly LogoTypeInfo LargeLogo_310x310_Scale100 = new LogoTypeInfo("Square310x310Logo", 310, 310, false, LogoScale.Scale_100);

        #endregion Static

        #region Static Factory Methods

        /// <summary>
        /// Creates a AppTabLogo_50x50 with the specified dmScale
        /// </summary>
        /// <param name="scaleInfo">The dmScale of the logo file</param>
        public static LogoTypeInfo CreateAppTabLogo_50x50(LogoScale scaleInfo)
        {
            // Same file name, size and mandatory flag as AppTabLogo_50x50_Scale100; only the scale
            // differs, so keep the two in step.
            return new LogoTypeInfo("StoreLogo", 50, 50, true, scaleInfo);
        }

        /// <summary>
        /// Creates a AppListLogo_44x44 with the specified dmScale
        /// </summary>
        /// <param name="scaleInfo">The dmScale of the logo file</param>
        public static LogoTypeInfo CreateAppListLogo_44x44(LogoScale scaleInfo)
        {
            return new LogoTypeInfo("Square44x44Logo", 44, 44, true, scaleInfo);
        }

        /// <summary>
        /// Creates a SmallLogo_71x71 with the specified dmScale
        /// </summary>
        /// <param name="scaleInfo">The dmScale of the logo file</param>
        public static LogoTypeInfo CreateSmallLogo_71x71(LogoScale scaleInfo)
        {
            // Not mandatory, like SmallLogo_71x71_Scale100.
            return new LogoTypeInfo("Square71x71Logo", 71, 71, false, scaleInfo);
        }

        /// <summary>
        /// Creates a MediumLogo_150x150 with the specified dmScale
        /// </summary>
        /// <param name="scaleInfo">The dmScale of the logo file</param>
        public static LogoTypeInfo CreateMediumLogo_150x150(LogoScale scaleInfo)
        {
            return new LogoTypeInfo("Square150x150Logo", 150, 150, true, scaleInfo);
        }

        /// <summary>
        /// Creates a WideLogo_310x150 with the specified dmScale
        /// </summary>
        /// <param name="scaleInfo">The dmScale of the logo file</param>
        public static LogoTypeInfo CreateWideLogo_310x150(LogoScale scaleInfo)
        {
            // The only non-square kind: width 310, height 150.
            return new LogoTypeInfo("Wide310x150Logo", 310, 150, false, scaleInfo);
        }

        /// <summary>
        /// Creates a LargeLogo_310x310 with the specified dmScale
        /// </summary>
        /// <param name="scaleInfo">The dmScale of the logo file</param>
        public static LogoTypeInfo CreateLargeLogo_310x310(LogoScale scaleInfo)
        {
            return new LogoTypeInfo("Square310x310Logo", 310, 310, false, scaleInfo);
        }

        #endregion

        #region Fields

        private string _logoFileName;

        /// <summary>
        /// Width and height are the base size at scale 100; the scale is kept separately in
        /// _scaleInfo rather than multiplied in.
        /// </summary>
        private double _width;
        private double _height;
        /// <summary>
        /// True only for StoreLogo, Square44x44Logo and Square150x150Logo.
        /// </summary>
        private bool _isMandatory;

        private LogoScale _scaleInfo;

        #endregion Fields

        #region Constructors

        private LogoTypeInfo(string logoFileName, double width, double height, bool isMandatory, LogoScale scaleInfo)
        {
            _logoFileName = logoFileName;
            _width = width;
            _height = height;
            _isMandatory = isMandatory;
            _scaleInfo = scaleInfo;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Scale info of the logo file
        /// </summary>
        public LogoScale ScaleInfo
        {
            get { return _scaleInfo; }
        }

        /// <summary>
        /// The logo file name
        /// </summary>
        public string LogoFileName
        {
            get { return _logoFileName; }
        }

        /// <summary>
        /// Base width in pixels, independent of ScaleInfo.
        /// </summary>
        public double Width
        {
            get { return _width; }
        }

        public double Height
        {
            get { return _height; }
        }

        public bool IsMandatory
        {
            get { return _isMandatory; }
        }

        #endregion Properties
    }
}
