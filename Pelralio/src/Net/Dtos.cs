/*
 * Shapes the JSON for a player's collection and for a ranking list. Newtonsoft binds each
 * camelCase key to a public field, and the list fields start empty, so an absent key leaves an
 * empty list rather than null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Pelralio.Net {
    public class CollectionItem {
        [JsonProperty("speciesId")] public string SpeciesId;
        [JsonProperty("regionId")] public string RegionId;
        [JsonProperty("firstCaughtAt")] public DateTimeOffset FirstCaughtAt;
        [JsonProperty("best")] public CatchView Best;
    }

    public class CollectionResponse {
        [JsonProperty("species")] public List<CollectionItem> Species = new List<CollectionItem>();
    }

    public class RankEntry {
        [JsonProperty("rank")] public int Rank;
        [JsonProperty("nickname")] public string Nickname;
        [JsonProperty("score")] public long Score;
        [JsonProperty("achievedAt")] public DateTimeOffset AchievedAt;
        /// <summary>
        /// These are nullable, so a JSON null or a missing key stays null instead of reading as 0.
        /// </summary>
        [JsonProperty("lengthCm")] public double? LengthCm;
        [JsonProperty("weightKg")] public double? WeightKg;
        [JsonProperty("speciesId")] public string SpeciesId;
        [JsonProperty("you")] public bool You;
    }

    public class RankingResponse {
        [JsonProperty("you")] public RankEntry You; // null = no record
        [JsonProperty("total")] public int Total;
        [JsonProperty("entries")] public List<RankEntry> Entries = new List<RankEntry>();
    }
}
