/*
 * Stand-ins for two members that .NET Framework 4.8 lacks and no package gives:
 * Application.SetHighDpiMode with its HighDpiMode enum (called by ApplicationConfiguration; under
 * Mono it changes nothing and returns false) and HttpStatusCode.TooManyRequests (HTTP 429, read by
 * Engine.RequestOnce).
 */
namespace System.Windows.Forms
{
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    public static class HighDpiModeExtension
    {
        extension(Application)
        {
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }
    }
}

namespace SoltaNex
{
    public static class HttpStatusCodeExtension
    {
        extension(System.Net.HttpStatusCode)
        {
            public static System.Net.HttpStatusCode TooManyRequests => (System.Net.HttpStatusCode)429;
        }
    }
}
