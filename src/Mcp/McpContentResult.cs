using System.Text.Json;
using System.Text.Json.Serialization;

namespace eMCPy.Mcp
{
    /// <summary>
    /// Represents a structured result returned from an MCP tool.
    /// </summary>
    public sealed class McpContentResult
    {
        /// <summary>
        /// Gets or sets the collection of content items returned by the tool.
        /// </summary>
        public object[] Content { get; set; }
    }
}
