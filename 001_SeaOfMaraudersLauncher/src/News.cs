using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SeaOfMarauders.Launcher
{
    /// <summary>The harbour news the patch host serves as news.json.</summary>
    [DataContract] internal sealed class News
    {
        /// <summary>
        /// The C# names can change freely, but the DataMember names must match the keys in
        /// news.json.
        /// </summary>
        [DataMember(Name = "items")] public List<NewsItem> Items;
    }

    [DataContract] internal sealed class NewsItem
    {
        [DataMember(Name = "date")] public string Date;
        [DataMember(Name = "title")] public string Title;
        [DataMember(Name = "body")] public string Body;
    }
}
