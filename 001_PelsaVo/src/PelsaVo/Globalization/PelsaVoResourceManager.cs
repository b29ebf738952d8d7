/*
 * Looks up a localized string by name in the PelsaVo.NetIDstrings resources of the running
 * assembly, for the current UI culture. A new ResourceManager is built on every call, and any
 * exception during the lookup gives back an empty string instead.
 */
using System.Text;
using System.Resources;
using System.Reflection;
using System.Globalization;

namespace PelsaVo.Globalization
{
    public class PelsaVoResourceManager
    {
        
        public PelsaVoResourceManager()
        {
            
        }
        public static string GetString(string name)
        {
            try
            {
                ResourceManager rm = new ResourceManager("PelsaVo.NetIDstrings", Assembly.GetExecutingAssembly());
                return rm.GetString(name, CultureInfo.CurrentUICulture);
            }
            catch
            {
            }
            return "";
        }
    }
}
