/*
 * Plain data types with no behavior: a typed entry, a cache form and response shapes for
 * Firestore's REST API. Because [DataMember] sets no Name, the lowercase property names are the
 * serialized member names. The cache entry keeps dates as strings, unlike the nullable DateTime
 * fields of the typed entry.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Custom_Structures
{
    /// <summary>
    /// Nullable timestamps let an entry exist without creation or update times.
    /// </summary>
    internal class CommunityStructureEntry
    {
        public string Id;
        public string Name;
        public string Author;
        public string Code;
        public DateTime? CreatedAtUtc;
        public DateTime? UpdatedAtUtc;
        public int Score;
    }

    /// <summary>
    /// Holds saved entries along with the catalog URL and page token stored with them.
    /// </summary>
    [DataContract]
    internal class CommunityStructureCatalogCache
    {
        [DataMember] public string catalogUrl { get; set; }
        [DataMember] public string nextPageToken { get; set; }
        [DataMember] public string savedAtUtc { get; set; }
        [DataMember] public List<CommunityStructureCatalogCacheEntry> entries { get; set; }
    }

    [DataContract]
    internal class CommunityStructureCatalogCacheEntry
    {
        [DataMember] public string id { get; set; }
        [DataMember] public string name { get; set; }
        [DataMember] public string author { get; set; }
        [DataMember] public string code { get; set; }
        [DataMember] public string createdAtUtc { get; set; }
        [DataMember] public string updatedAtUtc { get; set; }
        [DataMember] public int score { get; set; }
    }

    /// <summary>
    /// Lists, a single document and flat document fields share one shape, so one type can read
    /// several response forms; members absent from the input stay null.
    /// </summary>
    [DataContract]
    internal class FirestoreApiResponse
    {
        [DataMember] public FirestoreApiError error { get; set; }
        [DataMember] public List<FirestoreDocument> documents { get; set; }
        [DataMember] public FirestoreDocument document { get; set; }
        [DataMember] public string name { get; set; }
        [DataMember] public string createTime { get; set; }
        [DataMember] public Dictionary<string, FirestoreFieldValue> fields { get; set; }
        [DataMember] public string nextPageToken { get; set; }
    }

    [DataContract]
    internal class FirestoreApiError
    {
        [DataMember] public string message { get; set; }
    }

    [DataContract]
    internal class FirestoreDocument
    {
        [DataMember] public string name { get; set; }
        [DataMember] public string createTime { get; set; }
        [DataMember] public Dictionary<string, FirestoreFieldValue> fields { get; set; }
    }

    [DataContract]
    internal class FirestoreFieldValue
    {
        [DataMember] public string stringValue { get; set; }
        [DataMember] public string timestampValue { get; set; }
        /// <summary>
        /// Integers arrive as strings here, so reaching the int Score needs parsing.
        /// </summary>
        [DataMember] public string integerValue { get; set; }
    }
}
