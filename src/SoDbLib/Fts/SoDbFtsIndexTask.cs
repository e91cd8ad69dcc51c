/*
 * Carries one note's or asset's text to the full-text engine, keyed by the object's id and its
 * item's id, with a type that SoDb sets to "N" or "AST". FtsSearchResult is what a search returns,
 * with camel-case JSON names for the RPC reply.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SoDbLib.Fts
{
    internal class SoDbFtsIndexTask
    {
        internal SoDbFtsIndexTask(string objectId, string itemId, string type, string content)
        {
            ObjectId = objectId;
            ItemId = itemId;
            Type = type;
            Content = content;
        }

        internal string ObjectId { get; }
        internal string ItemId { get; }
        internal string Type { get; }
        internal string Content { get; }

        /// <summary>
        /// Each annotation holds "id", "title" and "contents".
        /// </summary>
        internal List<Dictionary<string, object>> PdfAnnotations { get; set; }
    }

    /// <summary>
    /// The constructor is internal, so only the library creates results; the get-only properties
    /// are fixed once created.
    /// </summary>
    public class FtsSearchResult
    {
        internal FtsSearchResult(string id, string itemId, string parentId, string type, string snippet)
        {
            Id = id;
            ItemId = itemId;
            ParentId = parentId;
            Type = type;
            Snippet = snippet;
        }

        [JsonProperty("id")] public string Id { get; }
        [JsonProperty("itemId")] public string ItemId { get; }
        [JsonProperty("parentId")] public string ParentId { get; }
        [JsonProperty("type")] public string Type { get; }
        [JsonProperty("snippet")] public string Snippet { get; }
    }
}
