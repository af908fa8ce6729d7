/*
 * Identifies an external deployment by organization id and deployment id with value equality: keys
 * are equal exactly when both strings match ordinally.
 */
using System;

namespace Aldator.Modules.WebService.ServiceLayer;

public struct ExternalDeploymentKey : IEquatable<ExternalDeploymentKey>
{
    /// <summary>
    /// Its fields are empty strings, unlike default(ExternalDeploymentKey) whose fields are null,
    /// so the two keys compare unequal.
    /// </summary>
    public static ExternalDeploymentKey EmptyKey = new ExternalDeploymentKey(string.Empty, string.Empty);

    public string ExtDeploymentId { get; }
    public string ExtOrgId { get; }

    public ExternalDeploymentKey(string extOrgId, string extDeploymentId)
    {
        ExtOrgId = extOrgId;
        ExtDeploymentId = extDeploymentId;
    }

    public bool Equals(ExternalDeploymentKey other)
    {
        // Boxes both values; object.Equals then calls the override below on the boxed other, so
        // every equality path shares one comparison.
        return object.Equals(other, this);
    }

    public override bool Equals(object obj)
    {
        // Passes only for another boxed ExternalDeploymentKey.
        if (obj is null || this.GetType() != obj.GetType())
        {
            return false;
        }

        ExternalDeploymentKey other = (ExternalDeploymentKey)obj;
        return other.ExtOrgId == ExtOrgId && other.ExtDeploymentId == ExtDeploymentId;
    }

    public static bool operator ==(ExternalDeploymentKey edk1, ExternalDeploymentKey edk2)
    {
        return edk1.Equals(edk2);
    }

    public static bool operator !=(ExternalDeploymentKey edk1, ExternalDeploymentKey edk2)
    {
        return !edk1.Equals(edk2);
    }

    public override int GetHashCode()
    {
        // Overflow wraps instead of throwing; a null field, as in a default key, throws here.
        unchecked
        {
            int hash = 17;
            hash = hash * 23 + ExtOrgId.GetHashCode();
            hash = hash * 23 + ExtDeploymentId.GetHashCode();
            return hash;
        }
    }
}
