/*
 * Renderings of an exception for logs and error lists: with call stacks (WriteTo) and without
 * (WriteToNoCallstack).
 */
using System.Text;

namespace Aldator.Modules.Common;

public static class ExceptionExtensions
{
    public static void WriteTo(this Exception ex, StringBuilder sb)
    {
        sb.Append(ex.ToString());
    }

    public static string WriteTo(this Exception ex)
    {
        var sb = new StringBuilder();
        ex.WriteTo(sb);
        return sb.ToString();
    }

    /// <summary>
    /// Type and message of the exception and of each inner exception, without stack traces.
    /// </summary>
    public static void WriteToNoCallstack(this Exception ex, StringBuilder sb)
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
