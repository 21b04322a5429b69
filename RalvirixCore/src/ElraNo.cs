/*
 * A terminal type whose installer settings are read from TerminalModel.VendorSpecificParams, a
 * string dictionary, every time a property is accessed. Each helper returns the given default when
 * the dictionary is null, when the key is missing or when the text does not parse. ElraNoManager
 * reads these properties to pick the install mode and build the installer command line.
 * GetTcpProvider binds a RalvirixTcpProvider to this terminal.
 */
using Core.Core;
using Core.Database.Model;
using Core.Network;

namespace Ralvirix.Core
{
    public class ElraNo : Terminal
    {
        /// <summary>
        /// Null when the key is absent, because no default is passed.
        /// </summary>
        public string AdminPin => ParseVendorParamString("adminPin");
        public bool LogDebug => ParseVendorParamBoolean("logDebugEnabled", false);
        public InstallationType InstallationType => ParseVendorParamEnum("installType", InstallationType.Full);
        public string AppList => ParseVendorParamString("appList");
        public bool ValidateInstallCertificate => ParseVendorParamBoolean("validateInstallCertificate", false);
        
        /// <summary>
        /// Minutes. Missing or non-numeric text gives 60, but "0" or "-5" passes through;
        /// ElraNoManager replaces those values.
        /// </summary>
        public int InstallTimeout => int.TryParse(ParseVendorParamString("installTimeout"), out var minutes) ? minutes : 60;
        
        /// <summary>
        /// Text such as "EnableJavaInstallerDevMode, junk" yields only that flag, because unknown
        /// names are skipped.
        /// </summary>
        public CustomOptions CustomOptions => ParseVendorParamStringFlags("customOptions", CustomOptions.None);
        public bool RejectUnauthorizedJobs => ParseVendorParamBoolean("rejectUnauthorizedJobs", true);

        public bool ConfigureSmtp => ParseVendorParamBoolean("configureSmtp", true);

        public override TcpProvider? GetTcpProvider()
        {
            return new RalvirixTcpProvider(this);
        }

        private T ParseVendorParamEnum<T>(string key, T def)
            where T : Enum
        {
            // The value must be a number that the enum defines: "1" gives Binaries, while
            // "Binaries" or "7" fall back to the default.
            if (TerminalModel.VendorSpecificParams != null &&
                TerminalModel.VendorSpecificParams.TryGetValue(key, out var res) &&
                int.TryParse(res, out var n) && Enum.IsDefined(typeof(T), n))
            {
                return (T) Enum.ToObject(typeof(T), n);
            }

            return def;
        }

        private T ParseVendorParamStringFlags<T>(string key, T def)
            where T : Enum
        {
            if (TerminalModel.VendorSpecificParams == null ||
                !TerminalModel.VendorSpecificParams.TryGetValue(key, out var str))
            {
                return def;
            }

            // Names are trimmed and matched case-insensitively, and each match is ORed in. If the
            // key is present but nothing matches, the result is 0 (None), not the default.
            var flags = str.Split(',')
                .Select(opt => opt.Trim())
                .Aggregate(0,
                    (acc, opt) => Enum.TryParse(typeof(T), opt, true, out var res)
                        ? Convert.ToInt32(res) | acc
                        : acc
                );

            return (T) Enum.ToObject(typeof(T), flags);
        }

        private string ParseVendorParamString(string key, string? def = null)
            => TerminalModel.VendorSpecificParams != null &&
               TerminalModel.VendorSpecificParams.TryGetValue(key, out var res)
                ? res
                : def;

        /// <summary>
        /// bool.TryParse accepts "true" or "false" in any case; "1" or "yes" give the default.
        /// </summary>
        private bool ParseVendorParamBoolean(string key, bool def = false)
            => TerminalModel.VendorSpecificParams != null &&
               TerminalModel.VendorSpecificParams.TryGetValue(key, out var res) &&
               bool.TryParse(res, out var b)
                ? b
                : def;
    }
}
