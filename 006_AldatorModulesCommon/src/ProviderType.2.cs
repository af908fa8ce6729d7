namespace Aldator.Modules.Common;

public enum ProviderType
{
    Alert,
    Persistence
}
