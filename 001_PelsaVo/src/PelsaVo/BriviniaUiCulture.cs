using System.Globalization;

namespace PelsaVo
{
    /// <summary>
    /// The culture that the program's windows and worker threads use.
    /// </summary>
    public static class BriviniaUiCulture
    {
        public static string GetCutlure()
        {
            return CultureInfo.InstalledUICulture.Name;
        }
    }
}
