/*
 * Holds two fixed lists of assembly-qualified type names, each written as "Type, Assembly" with
 * the assembly after the comma. The class is sealed and has only these two static arrays.
 */
namespace AlreTro
{
    public sealed class WebRequestDependencies
    {
        /// <summary>
        /// Three entries: the HTTP, file and FTP request creator types from the System assembly.
        /// </summary>
        public static readonly string[] UnityProfile =
        {
            "System.Net.HttpRequestCreator, System",
            "System.Net.FileWebRequestCreator, System",
            "System.Net.FtpRequestCreator, System",
        };

        /// <summary>
        /// Starts with the same three creators as UnityProfile, then adds UriTypeConverter, the
        /// System.Net.Configuration section, element and handler types, several
        /// System.ComponentModel converters, and ExeConfigurationHost, the only entry from the
        /// System.Configuration assembly. The field is readonly, but callers can still overwrite
        /// entries in the array.
        /// </summary>
        public static readonly string[] Net20Profile =
        {
            "System.Net.HttpRequestCreator, System",
            "System.Net.FileWebRequestCreator, System",
            "System.Net.FtpRequestCreator, System",
            "System.UriTypeConverter, System",
            "System.Net.Configuration.DefaultProxySection, System",
            "System.Net.Configuration.BypassElementCollection, System",
            "System.Net.Configuration.ProxyElement, System",
            "System.Net.Configuration.ModuleElement, System",
            "System.Net.Configuration.NetSectionGroup, System",
            "System.Net.Configuration.SettingsSection, System",
            "System.Net.Configuration.Ipv6Element, System",
            "System.Net.Configuration.NetConfigurationHandler, System",
            "System.Net.Configuration.WebRequestModuleHandler, System",
            "System.Net.Configuration.WebRequestModulesSection, System",
            "System.Net.Configuration.WebRequestModuleElementCollection, System",
            "System.Net.Configuration.WebRequestModuleElement, System",
            "System.Net.Configuration.HttpWebRequestElement, System",
            "System.Net.Configuration.PerformanceCountersElement, System",
            "System.Net.Configuration.ServicePointManagerElement, System",
            "System.Net.Configuration.SocketElement, System",
            "System.Net.Configuration.WebProxyScriptElement, System",
            "System.Net.Configuration.ConnectionManagementSection, System",
            "System.Net.Configuration.ConnectionManagementElementCollection, System",
            "System.ComponentModel.CollectionConverter, System",
            "System.ComponentModel.StringConverter, System",
            "System.ComponentModel.BooleanConverter, System",
            "System.ComponentModel.Int32Converter, System",
            "System.ComponentModel.TimeSpanConverter, System",
            "System.ComponentModel.EnumConverter, System",
            "System.Configuration.ExeConfigurationHost, System.Configuration"
        };
    }
}
