using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Pelralio.Net {
    /// <summary>
    /// Fields absent from the JSON keep their initializers, so Discovered, Owned and BaitStock come
    /// out empty rather than null.
    /// </summary>
    public class MeView {
        [JsonProperty("id")] public string Id;
        [JsonProperty("nickname")] public string Nickname;
        [JsonProperty("regionId")] public string RegionId;
        [JsonProperty("money")] public long Money;
        /// <summary>
        /// Keyed by species id, with the time of the first catch.
        /// </summary>
        [JsonProperty("discovered")] public Dictionary<string, DateTimeOffset> Discovered = new Dictionary<string, DateTimeOffset>();
        [JsonProperty("owned")] public List<string> Owned = new List<string>();
        [JsonProperty("baitStock")] public Dictionary<string, int> BaitStock = new Dictionary<string, int>();
        /// <summary>
        /// This field has no initializer, so it is null when the JSON has no "equipped".
        /// </summary>
        [JsonProperty("equipped")] public Equipped Equipped;
    }

    public class Equipped {
        [JsonProperty("rod")] public string Rod;
    }

    public class WorldView {
        [JsonProperty("geometryHash")] public string GeometryHash;
        [JsonProperty("minClientVersion")] public string MinClientVersion;
        [JsonProperty("hour")] public double Hour;
    }

    public class CatchView { }

    public class CatchPage { }

    public class CountsDto { }

    public class Vec2Dto { }

    public class TrapView { }

    public class ProvidersView {
        [JsonProperty("providers")] public List<string> Providers = new List<string>();
    }

    public class TokenLogin {
        [JsonProperty("id")] public string Id;
        [JsonProperty("nickname")] public string Nickname;
        [JsonProperty("token")] public string Token;
        [JsonProperty("expiresAt")] public DateTimeOffset ExpiresAt;
    }
}
