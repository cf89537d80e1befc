/*
 * Declares an empty class whose only member is a parameterless constructor.
 */
using System.Activities;

namespace CYVIVEX.Interface.Module.OPCUA.Helpers
{
    public class ConfigurationHelpers
    {
        public ConfigurationHelpers()
        {
        }
    }
}
