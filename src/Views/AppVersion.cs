using System;

namespace syrifen.Views
{
    public static class AppVersion
    {
        public static Version GetCurrentVersion()
        {
            return typeof(AppVersion).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);
        }
    }
}
