/*
 * Decides whether a connection string suits a chosen provider by running fixed checks in order and
 * returning the first failure as a result with a readable message. The string is first parsed into
 * a case-insensitive key/value map. Keys belonging to other data-access layers are rejected first,
 * then any key outside the provider's required and optional sets, and finally provider-specific
 * checks test presence and non-empty values. All keyword tables are static and shared, and the
 * validator keeps no other state, so one instance can serve any number of calls.
 */
using Aldator.Modules.Common;
using Aldator.Modules.WebService.DatabaseConfiguration.DTO;

namespace Aldator.Modules.WebService.DatabaseConfiguration
{
    public class ConnectionStringValidator
    {
        // Key parameters that must exist for each provider
        private static readonly Dictionary<DatabaseProvider, HashSet<string>> RequiredKeywords = new()
        {
            { 
                DatabaseProvider.SqlServer, 
                new HashSet<string>(StringComparer.OrdinalIgnoreCase) 
                { 
                    "Server", 
                    "Database", 
                    "User Id", 
                    "Password" 
                }
            },

            { 
                DatabaseProvider.PostgreSQL, 
                new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "Host", 
                    "Database", 
                    "Username", 
                    "Password"
                } 
            },

            { 
                DatabaseProvider.Sqlite, 
                new HashSet<string>(StringComparer.OrdinalIgnoreCase) 
                { 
                    "Data Source" 
                } 
            }
        };

        // Optional parameters that are valid for each provider
        private static readonly Dictionary<DatabaseProvider, HashSet<string>> OptionalKeywords = new()
        {
            { 
                DatabaseProvider.SqlServer, 
                new HashSet<string>(StringComparer.OrdinalIgnoreCase) 
                { 
                    "Initial Catalog", 
                    "Persist Security Info", 
                    "TrustServerCertificate",
                    "Encrypt", 
                    "Connection Timeout", 
                    "Integrated Security",
                    "MultipleActiveResultSets"
                } 
            },

            { 
                DatabaseProvider.PostgreSQL,
                new HashSet<string>(StringComparer.OrdinalIgnoreCase) 
                { 
                    "Port",
                    "Pooling",
                    "Timeout",
                    "SSL Mode",
                    "Trust Server Certificate"
                }
            },

            { 
                DatabaseProvider.Sqlite, 
                new HashSet<string>(StringComparer.OrdinalIgnoreCase) 
                { 
                    "Mode", 
                    "Cache",
                    "Password",
                    "Pooling",
                    "Read Only"
                } 
            }
        };

        // Parameters that indicate a connection string is for an incompatible provider
        private static readonly HashSet<string> ForbiddenKeywords = new(StringComparer.OrdinalIgnoreCase)
        {
            "Provider",
            "Driver",
            "OLE DB",
            "ODBC"
        };

        /// <summary>
        /// Checks run in a fixed order and the first failure is returned, so a string with both a
        /// forbidden and an unknown key reports only the forbidden one. Null, empty and
        /// whitespace-only input fails before any parsing.
        /// </summary>
        public ConnectionStringValidationResult ValidateConnectionString(DatabaseProvider provider, string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return new ConnectionStringValidationResult
                {
                    IsValid = false,
                    Message = "Connection string cannot be empty or null."
                };
            }

            // Keys in the returned map compare case-insensitively, so "server=x" later matches the
            // "Server" lookups in the provider checks.
            Dictionary<string, string> parameters = ParseConnectionString(connectionString);

            // A non-empty string can still yield no pairs, for example "abc;def" or "=x", because
            // the parser drops parts that lack an '=' after at least one character.
            if (parameters.Count == 0)
            {
                return new ConnectionStringValidationResult
                {
                    IsValid = false,
                    Message = "Connection string contains no valid parameters."
                };
            }

            // Check for forbidden parameters indicating incompatible provider
            string? forbiddenFound = parameters.Keys.FirstOrDefault(k => ForbiddenKeywords.Contains(k));

            // The forbidden check runs before the allowed-key check so that a string carrying,
            // say, "Provider=..." or "Driver=..." gets a message pointing at a different data
            // layer instead of a generic unknown-parameter message; only the first such key found
            // is named.
            if (forbiddenFound != null)
            {
                return new ConnectionStringValidationResult
                {
                    IsValid = false,
                    Message = $"Connection string contains unsupported keyword '{forbiddenFound}'. " +
                              $"This appears to be from a different data provider."
                };
            }

            HashSet<string> requiredKeywords = RequiredKeywords[provider];
            HashSet<string> optionalKeywords = OptionalKeywords[provider];

            // The required and optional sets are merged only to decide which keys are allowed;
            // whether required keys are actually present is checked later by the provider-specific
            // methods, which for SQL Server also accept Initial Catalog in place of Database and
            // skip User Id and Password under Integrated Security.
            HashSet<string> allValidKeywords = new(requiredKeywords, StringComparer.OrdinalIgnoreCase);
            allValidKeywords.UnionWith(optionalKeywords);

            // Every unknown key is collected and listed, so "Server=a;Foo=1;Bar=2" for SQL Server
            // reports both Foo and Bar in one message.
            List<string> unknownParams = parameters.Keys.Where(k => !allValidKeywords.Contains(k)).ToList();

            if (unknownParams.Any())
            {
                return new ConnectionStringValidationResult
                {
                    IsValid = false,
                    Message = $"Unrecognized parameter(s) for database provider '{provider.GetDisplayName()}': {string.Join(", ", unknownParams)}"
                };
            }

            // Only reached when every key is known for the provider; a failing provider result is
            // passed through unchanged, while a passing one is replaced by the generic success
            // message below.
            ConnectionStringValidationResult providerResult = ValidateProviderSpecific(provider, connectionString, parameters);

            if (!providerResult.IsValid)
            {
                return providerResult;
            }

            return new ConnectionStringValidationResult
            {
                IsValid = true,
                Message = $"Connection string is valid for the specified database provider: '{provider.GetDisplayName()}'."
            };
        }

        /// <summary>
        /// Dispatches on the provider to its own rule set, each of which works on the parsed
        /// parameter map.
        /// </summary>
        private ConnectionStringValidationResult ValidateProviderSpecific(DatabaseProvider provider, string connectionString, Dictionary<string, string> parameters)
        {
            switch (provider)
            {
                case DatabaseProvider.SqlServer:
                    return ValidateMSSQLConnectionString(parameters);

                case DatabaseProvider.PostgreSQL:
                    return ValidatePostgreSQLConnectionString(parameters);

                case DatabaseProvider.Sqlite:
                    return ValidateSQLiteConnectionString(parameters);

                default:
                    return new ConnectionStringValidationResult
                    {
                        IsValid = false,
                        Message = $"Unknown database provider: {provider}"
                    };
            }
        }

        /// <summary>
        /// Requires a non-blank Server, a non-blank database name, and either Integrated Security
        /// set to true or sspi in any case, or a non-blank User Id and Password. Any other
        /// Integrated Security value, such as false, falls through to the User Id and Password
        /// checks.
        /// </summary>
        private ConnectionStringValidationResult ValidateMSSQLConnectionString(Dictionary<string, string> parameters)
        {
            // Check if Server is provided
            if (!parameters.ContainsKey("Server"))
            {
                return new ConnectionStringValidationResult
                {
                    IsValid = false,
                    Message = "Missing required parameter: Server."
                };
            }

            if (string.IsNullOrWhiteSpace(parameters["Server"]))
            {
                return new ConnectionStringValidationResult
                {
                    IsValid = false,
                    Message = "Server name cannot be empty."
                };
            }

            // Check if Database or Initial Catalog is provided
            bool hasDatabase = parameters.TryGetValue("Database", out string? database);
            bool hasInitialCatalog = parameters.TryGetValue("Initial Catalog", out string? initialCatalog);

            // Either key satisfies presence, so "Server=s;Initial Catalog=app;User
            // Id=u;Password=p" passes without Database.
            if (!hasDatabase && !hasInitialCatalog)
            {
                return new ConnectionStringValidationResult
                {
                    IsValid = false,
                    Message = "Missing required parameter: Database or Initial Catalog."
                };
            }

            // When both keys are present Database wins, so "Database=app;Initial Catalog=other" is
            // checked using app.
            string? dbName = hasDatabase ? database : initialCatalog;

            if (string.IsNullOrWhiteSpace(dbName))
            {
                return new ConnectionStringValidationResult
                {
                    IsValid = false,
                    Message = "Database name cannot be empty."
                };
            }

            // Check for authentication method
            bool hasIntegratedSecurity = parameters.TryGetValue("Integrated Security", out string? integratedSecurity);

            // The null-forgiving operator holds because TryGetValue returned true and the parser
            // stores only non-null strings.
            if (hasIntegratedSecurity && (integratedSecurity!.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                                          integratedSecurity.Equals("sspi", StringComparison.OrdinalIgnoreCase)))
            {
                // With Integrated Security, User Id and Password are not required
                return new ConnectionStringValidationResult
                {
                    IsValid = true,
                    Message = "Valid SQL Server connection string with Integrated Security."
                };
            }

            // Without Integrated Security, User Id and Password are required
            if (!parameters.ContainsKey("User Id"))
            {
                return new ConnectionStringValidationResult
                {
                    IsValid = false,
                    Message = "Missing required parameter: User Id (or use Integrated Security)."
                };
            }

            // Both keys are checked for presence before either is checked for emptiness, so a
            // string lacking Password and having a blank User Id reports the missing Password.
            if (!parameters.ContainsKey("Password"))
            {
                return new ConnectionStringValidationResult
                {
                    IsValid = false,
                    Message = "Missing required parameter: Password (or use Integrated Security)."
                };
            }

            // Presence alone is not enough: "User Id=;Password=p" passes the presence checks and
            // fails here.
            if (string.IsNullOrWhiteSpace(parameters["User Id"]))
            {
                return new ConnectionStringValidationResult
                {
                    IsValid = false,
                    Message = "User Id cannot be empty."
                };
            }

            if (string.IsNullOrWhiteSpace(parameters["Password"]))
            {
                return new ConnectionStringValidationResult
                {
                    IsValid = false,
                    Message = "Password cannot be empty."
                };
            }

            return new ConnectionStringValidationResult
            {
                IsValid = true,
                Message = "Valid SQL Server connection string."
            };
        }

        /// <summary>
        /// Checks Host, Database, Username and Password in that order, each first for presence and
        /// then for a non-blank value, so the message names the first gap; Port is optional.
        /// </summary>
        private ConnectionStringValidationResult ValidatePostgreSQLConnectionString(Dictionary<string, string> parameters)
        {
            if (!parameters.ContainsKey("Host"))
            {
                return new ConnectionStringValidationResult
                {
                    IsValid = false,
                    Message = "Missing required parameter: Host."
                };
            }

            if (string.IsNullOrWhiteSpace(parameters["Host"]))
            {
                return new ConnectionStringValidationResult
                {
                    IsValid = false,
                    Message = "Host cannot be empty."
                };
            }

            if (!parameters.ContainsKey("Database"))
            {
                return new ConnectionStringValidationResult
                {
                    IsValid = false,
                    Message = "Missing required parameter: Database."
                };
            }

            if (string.IsNullOrWhiteSpace(parameters["Database"]))
            {
                return new ConnectionStringValidationResult
                {
                    IsValid = false,
                    Message = "Database name cannot be empty."
                };
            }

            if (!parameters.ContainsKey("Username"))
            {
                return new ConnectionStringValidationResult
                {
                    IsValid = false,
                    Message = "Missing required parameter: Username."
                };
            }

            if (string.IsNullOrWhiteSpace(parameters["Username"]))
            {
                return new ConnectionStringValidationResult
                {
                    IsValid = false,
                    Message = "Username cannot be empty."
                };
            }

            if (!parameters.ContainsKey("Password"))
            {
                return new ConnectionStringValidationResult
                {
                    IsValid = false,
                    Message = "Missing required parameter: Password."
                };
            }

            if (string.IsNullOrWhiteSpace(parameters["Password"]))
            {
                return new ConnectionStringValidationResult
                {
                    IsValid = false,
                    Message = "Password cannot be empty."
                };
            }

            // Validate port if provided
            if (parameters.TryGetValue("Port", out string? port) && !string.IsNullOrWhiteSpace(port))
            {
                // Port must parse as a whole number from 1 to 65535: "5432" passes, while "0",
                // "70000" or "abc" fail; a blank Port is skipped and treated as absent.
                if (!int.TryParse(port, out int portNumber) || portNumber < 1 || portNumber > 65535)
                {
                    return new ConnectionStringValidationResult
                    {
                        IsValid = false,
                        Message = $"Invalid port number: {port}. Must be between 1 and 65535."
                    };
                }
            }

            // Pooling, Timeout, SSL Mode and Trust Server Certificate are allowed, but their
            // values are not checked.
            return new ConnectionStringValidationResult
            {
                IsValid = true,
                Message = "Valid PostgreSQL connection string."
            };
        }

        /// <summary>
        /// Only Data Source is needed; the other SQLite keys are allowed but unchecked, apart from
        /// Mode.
        /// </summary>
        private ConnectionStringValidationResult ValidateSQLiteConnectionString(Dictionary<string, string> parameters)
        {
            // SQLite requires Data Source parameter
            if (!parameters.ContainsKey("Data Source"))
            {
                return new ConnectionStringValidationResult
                {
                    IsValid = false,
                    Message = "Missing required parameter: Data Source."
                };
            }

            // A Data Source given only as spaces, as in "Data Source=  ", is trimmed to empty by
            // the parser and fails here.
            if (string.IsNullOrWhiteSpace(parameters["Data Source"]))
            {
                return new ConnectionStringValidationResult
                {
                    IsValid = false,
                    Message = "Data Source cannot be empty."
                };
            }

            // Validate Mode parameter if provided
            if (parameters.TryGetValue("Mode", out string? mode) && !string.IsNullOrWhiteSpace(mode))
            {
                // Mode is matched case-insensitively against these names, so "readonly" passes
                // while "Read Only" fails; the error lists the accepted spellings.
                string[] validModes = { "ReadWriteCreate", "ReadWrite", "ReadOnly", "Memory" };

                if (!validModes.Any(m => mode.Equals(m, StringComparison.OrdinalIgnoreCase)))
                {
                    return new ConnectionStringValidationResult
                    {
                        IsValid = false,
                        Message = $"Invalid Mode: {mode}. Valid modes are: {string.Join(", ", validModes)}."
                    };
                }
            }

            return new ConnectionStringValidationResult
            {
                IsValid = true,
                Message = "Valid SQLite connection string."
            };
        }

        /// <summary>
        /// Splits on ';' and then on the first '=' of each part, so "Password='a=b'" gives key
        /// Password and value a=b after quote removal. Keys and values are trimmed, lookups ignore
        /// key case, and a repeated key keeps its last value.
        /// </summary>
        private Dictionary<string, string> ParseConnectionString(string connectionString)
        {
            Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);

            // Split by semicolon
            string[] parts = connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries);

            foreach (string part in parts)
            {
                int separatorIndex = part.IndexOf('=');

                // A part with no '=' (index -1) or one starting with '=' (index 0) has no key and
                // is dropped.
                if (separatorIndex > 0)
                {
                    string key = part.Substring(0, separatorIndex).Trim();
                    string value = part.Substring(separatorIndex + 1).Trim();

                    // Remove quotes if present
                    if (value.Length >= 2 && (value.StartsWith("\"") && value.EndsWith("\"") ||
                        value.StartsWith("'") && value.EndsWith("'")))
                    {
                        // Quotes are stripped only when the same quote character opens and closes
                        // the value, so 'abc' becomes abc, while a value opened with ' and closed
                        // with " is kept as written.
                        value = value.Substring(1, value.Length - 2);
                    }

                    // A key made only of spaces trims to empty and is skipped.
                    if (!string.IsNullOrEmpty(key))
                    {
                        // The indexer is used rather than Add, so a duplicate key overwrites the
                        // earlier value instead of throwing.
                        result[key] = value;
                    }
                }
            }

            // An input made only of separators, such as ";;", yields an empty map, which
            // ValidateConnectionString reports as having no valid parameters.
            return result;
        }
    }
}
