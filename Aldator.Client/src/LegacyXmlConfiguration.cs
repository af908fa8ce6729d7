/*
 * Wraps a cache configuration name in an object that can be passed wherever an IConfiguration is
 * expected, while its IConfiguration members all throw NotSupportedException. Only the internal
 * CacheConfigName carries information, and the constructor validates it.
 */
using Microsoft.Extensions.Configuration;
using System;

namespace Aldator.Client
{
    public class LegacyXmlConfiguration : IConfiguration
    {
        #region Constants

        private const string ERROR_MSG = "LegacyXmlConfiguration is not for direct use by client applications.";

        #endregion

        #region Constructors

        public LegacyXmlConfiguration(string cacheConfigName)
        {
            // Whitespace-only names are rejected too, so CacheConfigName is never null or blank
            // once an instance exists.
            if (string.IsNullOrWhiteSpace(cacheConfigName))
                throw new ArgumentException("cacheConfigName may not be null or zero-length string",
                    nameof(cacheConfigName));

            CacheConfigName = cacheConfigName;
        }

        #endregion

        #region Properties

        internal string CacheConfigName { get; }

        #endregion

        #region IConfiguration

        /// <summary>
        /// The explicit implementation keeps the indexer off the class's public surface; both
        /// reading and writing throw.
        /// </summary>
        string IConfiguration.this[string key] { get => throw new NotSupportedException(ERROR_MSG); set => throw new
                NotSupportedException(ERROR_MSG);
        }

        System.Collections.Generic.IEnumerable<IConfigurationSection> IConfiguration.GetChildren() => throw new
                NotSupportedException(ERROR_MSG);

        Microsoft.Extensions.Primitives.IChangeToken IConfiguration.GetReloadToken() => throw new NotSupportedException
            (ERROR_MSG);

        IConfigurationSection IConfiguration.GetSection(string key) => throw new NotSupportedException(ERROR_MSG);

        #endregion
    }
}
