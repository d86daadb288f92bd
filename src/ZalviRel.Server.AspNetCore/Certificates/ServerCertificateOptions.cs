using System;
using System.Collections.Generic;

namespace ZalviRel.Server.AspNetCore.Certificates
{
    /// <summary>
    /// Settings for loading server signing certificates and for the anonymous demo-signing
    /// features.
    /// </summary>
    public sealed class ServerCertificateOptions
    {
        /// <summary>File-system directory to load server certificates from.</summary>
        public string CertsPath { get; set; } = "/data/certs";

        /// <summary>Password map (case-insensitive alias → password).</summary>
        public Dictionary<string, string> Passwords { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Alias used when the client does not pass one.</summary>
        public string? DefaultAlias { get; set; }

        /// <summary>Allow clients to obtain a demo certificate.</summary>
        public bool EnableDemoCert { get; set; }

        /// <summary>Allow public demo signing.</summary>
        public bool EnableDemoPublicSign { get; set; }

        /// <summary>Max anonymous signs per client IP per rolling hour.</summary>
        public int DemoSignsPerHourPerIp { get; set; } = 5;
    }
}
