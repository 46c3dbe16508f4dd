/*
 * Carries eight config values between server and client as a protobuf message: FromConfig copies
 * them out of an EsConfig, and ToConfig builds a fresh EsConfig from them on the receiving side.
 */
using ProtoBuf;

namespace EternalStew;

/// <summary>
/// The server's config values, sent to each client when it starts playing.
/// </summary>
[ProtoContract]
public class EsConfigSyncPacket
{
    /// <summary>
    /// Protobuf matches fields by these tag numbers, not by property name, so each number must stay
    /// with its value and any added value needs an unused number that both sides agree on.
    /// </summary>
    [ProtoMember(1)] public float SimmerBurnRateMult { get; set; }
    [ProtoMember(2)] public float KeepWarmBurnRateMult { get; set; }
    [ProtoMember(3)] public int MaxFuelItems { get; set; }
    [ProtoMember(4)] public int MaxIngredientItems { get; set; }
    [ProtoMember(5)] public float SimmerDurationMult { get; set; }
    [ProtoMember(6)] public float BowlSatietyTarget { get; set; }
    [ProtoMember(7)] public float BowlFreshHours { get; set; }
    [ProtoMember(8)] public float BowlRotHours { get; set; }

    public static EsConfigSyncPacket FromConfig(EsConfig config)
    {
        return new EsConfigSyncPacket
        {
            SimmerBurnRateMult = config.SimmerBurnRateMult,
            KeepWarmBurnRateMult = config.KeepWarmBurnRateMult,
            MaxFuelItems = config.MaxFuelItems,
            MaxIngredientItems = config.MaxIngredientItems,
            SimmerDurationMult = config.SimmerDurationMult,
            BowlSatietyTarget = config.BowlSatietyTarget,
            BowlFreshHours = config.BowlFreshHours,
            BowlRotHours = config.BowlRotHours
        };
    }

    public EsConfig ToConfig()
    {
        // Only these eight members are set; any other member of the new EsConfig keeps whatever
        // its constructor gives it.
        return new EsConfig
        {
            SimmerBurnRateMult = SimmerBurnRateMult,
            KeepWarmBurnRateMult = KeepWarmBurnRateMult,
            MaxFuelItems = MaxFuelItems,
            MaxIngredientItems = MaxIngredientItems,
            SimmerDurationMult = SimmerDurationMult,
            BowlSatietyTarget = BowlSatietyTarget,
            BowlFreshHours = BowlFreshHours,
            BowlRotHours = BowlRotHours
        };
    }
}
