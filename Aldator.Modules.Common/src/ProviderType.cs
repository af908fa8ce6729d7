/*
 * Distinguishes alerting providers from storage providers; Alert is 0, so it is the default value.
 */
namespace Aldator.Modules.Common;

public enum ProviderType
{
    Alert,
    Persistence
}
