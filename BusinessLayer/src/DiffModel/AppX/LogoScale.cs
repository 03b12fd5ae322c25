/*
 * Maps each logo scale to the file-name suffix placed before the image extension. Only Scale100
 * exists, backed by the single shared instance Scale_100 with suffix ".scale-100". The private
 * constructor prevents any other instances.
 */
namespace BusinessLayer.DiffModel.AppX
{
    public class LogoScale
    {
        public enum LogoScaleType
        {
            Scale100
        }

        private LogoScale.LogoScaleType _logoScaleType;
        private string _fileSuffix;

        public readonly static LogoScale Scale_100 = new LogoScale(LogoScale.LogoScaleType.Scale100, ".scale-100");

        public static LogoScale GetScaleInfoByScaleType(LogoScale.LogoScaleType targetType)
        {
            switch (targetType)
            {
                case LogoScale.LogoScaleType.Scale100:
                    return Scale_100;

                default:
                    // Reached only by values outside the declared enum members, such as a cast
                    // integer.
                    throw new System.NotSupportedException();
            }
        }

        private LogoScale(LogoScale.LogoScaleType logoScaleType, string fileSuffix)
        {
            _logoScaleType = logoScaleType;
            _fileSuffix = fileSuffix;
        }

        public LogoScale.LogoScaleType ScaleType { get => _logoScaleType; }
        public string FileSuffix { get => _fileSuffix; }
    }
}
