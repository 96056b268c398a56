/*
 * Binds the gosecure command's --allowlist string onto shared radar options.
 */
namespace Tungsten.RadarUtilities.Common.Shared
{
    public class SecureOptions : RadarOptions
    {
        public string AllowList { get; set; }

    }
}
