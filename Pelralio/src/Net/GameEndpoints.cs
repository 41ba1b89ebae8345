/*
 * Defines the request and response bodies for the game's server calls, covering boot, cast, hook,
 * result, sale, purchase, equip, trap and nickname. Each public field is bound to a camelCase JSON
 * key by Newtonsoft, so renaming a field is harmless but editing a key string changes the wire
 * format. Request fields marked NullValueHandling.Ignore are left out of the body when unset
 * instead of being sent as null. Nullable numbers in responses stay null when the key is missing,
 * which keeps that case apart from zero.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Pelralio.Net {
    /// <summary>
    /// Bundles several separately shaped views into one payload and reuses CollectionResponse for
    /// its collection part.
    /// </summary>
    public class BootView {
        [JsonProperty("me")] public MeView Me;
        [JsonProperty("world")] public WorldView World;
        [JsonProperty("backpack")] public CatchPage Backpack;
        [JsonProperty("counts")] public CountsDto Counts;
        [JsonProperty("collection")] public CollectionResponse Collection;
    }

    public class CastRequest {
        [JsonProperty("angler")] public Vec2Dto Angler;
        [JsonProperty("landing")] public Vec2Dto Landing;
    }

    public class FightDto {
        [JsonProperty("strength")] public float Strength;
        [JsonProperty("stamina")] public float Stamina;
        [JsonProperty("aggression")] public float Aggression;
        [JsonProperty("pattern")] public string Pattern;
    }
    public class BaitDto {
        [JsonProperty("id")] public string Id;
        /// <summary>
        /// Null when the key is absent or null, which keeps it distinct from a stock of zero.
        /// </summary>
        [JsonProperty("stock")] public int? Stock;
    }

    public class CastResponse {
        [JsonProperty("encounterId")] public string EncounterId;
        [JsonProperty("speciesId")] public string SpeciesId;
        /// <summary>
        /// Per its key this is in milliseconds and is held as a plain int. ExpiresAt is parsed from
        /// a JSON date string with its offset kept.
        /// </summary>
        [JsonProperty("biteDelayMs")] public int BiteDelayMs;
        [JsonProperty("fight")] public FightDto Fight;
        [JsonProperty("expiresAt")] public DateTimeOffset ExpiresAt;
        [JsonProperty("replayed")] public bool Replayed;
        [JsonProperty("bait")] public BaitDto Bait;
        [JsonProperty("zone")] public string Zone;
        [JsonProperty("zoneDiscovered")] public bool ZoneDiscovered;
    }

    public class HookResponse {
        [JsonProperty("encounterId")] public string EncounterId;
        [JsonProperty("hookedAt")] public DateTimeOffset HookedAt;
        [JsonProperty("replayed")] public bool Replayed;
    }

    public class ResultRequest {
        [JsonProperty("outcome")] public string Outcome;
        /// <summary>
        /// When Reason is null the key is dropped, so a body built with only an outcome serializes
        /// with no reason key at all.
        /// </summary>
        [JsonProperty("reason", NullValueHandling = NullValueHandling.Ignore)] public string Reason;
    }
    public class RecordDto {
        [JsonProperty("kind")] public string Kind;
        /// <summary>
        /// Nullable so a missing earlier score stays null instead of 0, while Delta is not nullable
        /// and becomes 0 when absent.
        /// </summary>
        [JsonProperty("previousScore")] public long? PreviousScore;
        [JsonProperty("delta")] public long Delta;
    }
    public class RegionBestDto {
        [JsonProperty("improved")] public bool Improved;
        [JsonProperty("previousScore")] public long? PreviousScore;
    }
    public class RankPosDto {
        /// <summary>
        /// Before may be null when there was no earlier position, while After is always an int.
        /// </summary>
        [JsonProperty("before")] public int? Before;
        [JsonProperty("after")] public int After;
    }
    public class RankDto {
        [JsonProperty("species")] public RankPosDto Species;
        [JsonProperty("region")] public RankPosDto Region;
    }
    public class ResultResponse {
        [JsonProperty("outcome")] public string Outcome;
        [JsonProperty("catch")] public CatchView Catch;
        [JsonProperty("discovery")] public bool Discovery;
        [JsonProperty("record")] public RecordDto Record;
        [JsonProperty("regionBest")] public RegionBestDto RegionBest;
        [JsonProperty("rank")] public RankDto Rank;
        [JsonProperty("value")] public long Value;
        [JsonProperty("replayed")] public bool Replayed;
    }

    public class SaleRequest {
        /// <summary>
        /// Starts empty, so a request built without adding ids serializes as an empty array rather
        /// than null.
        /// </summary>
        [JsonProperty("catchIds")] public List<string> CatchIds = new List<string>();
    }
    public class SoldItem {
        [JsonProperty("catchId")] public string CatchId;
        [JsonProperty("value")] public long Value;
    }
    public class SaleResponse {
        [JsonProperty("money")] public long Money;
        [JsonProperty("sold")] public List<SoldItem> Sold = new List<SoldItem>();
    }

    /// <summary>
    /// Each slot left null is omitted from the body, so a request carries only the slots that are
    /// set.
    /// </summary>
    public class EquipRequest {
        [JsonProperty("rod", NullValueHandling = NullValueHandling.Ignore)] public string Rod;
        [JsonProperty("reel", NullValueHandling = NullValueHandling.Ignore)] public string Reel;
        [JsonProperty("bait", NullValueHandling = NullValueHandling.Ignore)] public string Bait;
    }
    public class PurchaseRequest {
        [JsonProperty("equipmentId")] public string EquipmentId;
        /// <summary>
        /// Null leaves the equip key out entirely, so only an explicit true or false is ever sent.
        /// </summary>
        [JsonProperty("equip", NullValueHandling = NullValueHandling.Ignore)] public bool? Equip;
    }
    public class PurchaseResponse {
        [JsonProperty("equipmentId")] public string EquipmentId;
        [JsonProperty("cost")] public long Cost;
        [JsonProperty("units")] public int? Units;
        [JsonProperty("money")] public long Money;
        [JsonProperty("equipped")] public Equipped Equipped;
        [JsonProperty("replayed")] public bool Replayed;
        [JsonProperty("owned")] public List<string> Owned = new List<string>();
        /// <summary>
        /// An absent key leaves these pre-created collections empty rather than null.
        /// </summary>
        [JsonProperty("baitStock")] public Dictionary<string, int> BaitStock = new Dictionary<string, int>();
    }

    public class TrapInstallRequest {
        [JsonProperty("siteId")] public string SiteId;
    }
    public class TrapCollectResponse {
        [JsonProperty("trap")] public TrapView Trap;
        [JsonProperty("catches")] public List<CatchView> Catches = new List<CatchView>();
    }

    public class NicknameRequest {
        [JsonProperty("nickname")] public string Nickname; // null clears
    }

    /// <summary>
    /// Matches an error envelope in which code, message and details sit under a top-level error
    /// key.
    /// </summary>
    public class ApiErrorBody {
        public class ApiErrorInner {
            [JsonProperty("code")] public string Code;
            [JsonProperty("message")] public string Message;
            /// <summary>
            /// Values come back as Newtonsoft's default object types, so nested objects arrive as
            /// JObject and arrays as JArray.
            /// </summary>
            [JsonProperty("details")] public Dictionary<string, object> Details;
        }
        [JsonProperty("error")] public ApiErrorInner Error;
    }
}
