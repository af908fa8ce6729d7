/*
 * Generic envelope for a tool call's result: a failure flag, an error category, any messages, and
 * an optional payload of type T with a text description of it. The Description attributes carry
 * text published with the type for whoever reads the tool's schema. Nothing here sets or checks
 * the fields, so callers decide how they agree with one another.
 */
using System.ComponentModel;
using System.Collections.Generic;

namespace Aldator.Modules.WebService.ServiceLayer.Mcp
{
    [Description("MCP tools return this wrapper object that includes an IsError flag to indicate whether the tool executed " +
        "successfully, a collection of messages if there was an error, the actual return data if the tool returns any, " +
        "and a description of the data if the tool returns any.")]
    public class McpToolResponse<T>
    {
        [Description("Indicates whether the MCP tool executed successfully. If this is true, an error occurred and more details are provided " +
            "in the Messages collection.")]
        public bool IsError { get; set; }

        [Description("If an error occurred, this indicates the type of error (if known). Default is Unspecified. If the IsError field is set to " +
            "false, the ErrorType field can be ignored.")]
        public McpErrorType ErrorType { get; set; }

        [Description("This collection is populated with error messages if the execution of the MCP tool did not complete successfully.")]
        public IEnumerable<string> Messages { get; set; } = new List<string>();

        [Description("If the MCP tool returns data, this field contains the actual return data.")]
        public T? Data {  get; set; }

        [Description("This provides more information about the return data (if the MCP tool returns any).")]
        public string? DataDescription { get; set; }
    }
}
