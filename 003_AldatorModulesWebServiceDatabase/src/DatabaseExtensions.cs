/*
 * Helpers this assembly uses on its own: the provider's display name and the two renderings of an
 * exception (with and without call stacks).
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text;
using Aldator.Modules.Common;

namespace Aldator.Modules.WebService.DatabaseConfiguration;

internal static class DatabaseExtensions
{
    internal static string GetDisplayName(this DatabaseProvider provider)
    {
        return typeof(DatabaseProvider).GetField(provider.ToString())?
            .GetCustomAttribute<DisplayAttribute>()?.GetName() ?? provider.ToString();
    }

    internal static void WriteTo(this Exception ex, StringBuilder sb)
    {
        sb.Append(ex.ToString());
    }

    /// <summary>
    /// Type and message of the exception and of each inner exception, without stack traces.
    /// </summary>
    internal static void WriteToNoCallstack(this Exception ex, StringBuilder sb)
    {
        for (Exception e = ex; e != null; e = e.InnerException)
        {
            if (e != ex)
            {
                sb.Append(" ---> ");
            }

            sb.Append(e.GetType().Name).Append(": ").Append(e.Message);
        }
    }
}
