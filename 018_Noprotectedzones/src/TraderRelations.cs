/*
 * Tracks each player's standing with traders and stores it in the player entity's watched
 * attributes: anger, the hour anger was last updated, a hostility deadline in days, and a price
 * markup. Infractions add anger. Each time anger is read, it decays linearly over the game hours
 * that have passed. The anger thresholds and the kill deadline together pick a mood, and the mood
 * picks the markup. A periodic tick refreshes the markup of every online player and makes living
 * traders near hostile players aggressive. A small protobuf packet carries the mood and a zone
 * flag.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Noprotectedzones;

public enum TraderMood { Neutral, Annoyed, Gouging, Hostile }

public class TraderRelations
{
    /// <summary>
    /// These are the attribute keys on the player's WatchedAttributes, and all mood, decay and
    /// markup state is read and written through them.
    /// </summary>
    public const string AttrAnger = "noprotectedzones:anger";
    public const string AttrAngerHours = "noprotectedzones:angerHours";
    public const string AttrHostileUntilDays = "noprotectedzones:hostileUntilDays";
    public const string AttrMarkup = "noprotectedzones:trademarkup";

    readonly ICoreServerAPI sapi;
    readonly NoProtectedZonesConfig config;

    public TraderRelations(ICoreServerAPI sapi, NoProtectedZonesConfig config)
    {
        this.sapi = sapi;
        this.config = config;
    }

    public static bool IsTrader(Entity e) => e is EntityTradingHumanoid;

    /// <summary>
    /// Compares squared distances, so no square root is taken. For example, radius 5 gives r2 of
    /// 25, so a trader at squared distance 16 qualifies and one at 30 does not. Returns null when
    /// no living trader is in range.
    /// </summary>
    public EntityTradingHumanoid FindNearbyTrader(Vec3d pos, float radius)
    {
        float r2 = radius * radius;
        EntityTradingHumanoid best = null;
        double bestDist = double.MaxValue;
        foreach (var e in sapi.World.LoadedEntities.Values)
        {
            if (e is EntityTradingHumanoid th && th.Alive)
            {
                double d = th.Pos.XYZ.SquareDistanceTo(pos);
                if (d <= r2 && d < bestDist) { bestDist = d; best = th; }
            }
        }
        return best;
    }

    // current (decayed) anger, hours-based
    public double GetCurrentAnger(IPlayer player)
    {
        var wa = player?.Entity?.WatchedAttributes;
        if (wa == null) return 0;
        double anger = wa.GetDouble(AttrAnger, 0);
        double now = sapi.World.Calendar.TotalHours;
        // Defaulting the stored time to now makes elapsed zero when no time was stored, so the
        // first read applies no decay.
        double lastAt = wa.GetDouble(AttrAngerHours, now);
        double elapsed = now - lastAt;
        if (elapsed > 0 && anger > 0)
        {
            // For example, anger 10 with 4 hours elapsed and DecayPerHour 0.5 gives 8, and the
            // result is clamped at zero.
            anger = Math.Max(0, anger - elapsed * config.DecayPerHour);
            wa.SetDouble(AttrAnger, anger);
        }
        // The timestamp moves forward on every read, even at zero anger, so the same hours are
        // never decayed twice; the read therefore also writes.
        wa.SetDouble(AttrAngerHours, now);
        return anger;
    }

    public double HostileDaysRemaining(IPlayer player)
    {
        var wa = player?.Entity?.WatchedAttributes;
        if (wa == null) return 0;
        double until = wa.GetDouble(AttrHostileUntilDays, 0);
        // The deadline is measured in calendar days, and the result drops to zero once the
        // deadline has passed.
        return Math.Max(0, until - sapi.World.Calendar.TotalDays);
    }

    public TraderMood GetMood(IPlayer player)
    {
        // A live kill deadline overrides anger, so the player stays hostile even after anger
        // decays below the attack threshold. The thresholds are then checked from highest to
        // lowest.
        if (HostileDaysRemaining(player) > 0) return TraderMood.Hostile;
        double anger = GetCurrentAnger(player);
        if (anger >= config.AttackThreshold) return TraderMood.Hostile;
        if (anger >= config.DoubleThreshold) return TraderMood.Gouging;
        if (anger >= config.MildThreshold) return TraderMood.Annoyed;
        return TraderMood.Neutral;
    }

    public void AddInfraction(IPlayer player, double angerAmount, string reasonKey)
    {
        if (player?.Entity == null || angerAmount <= 0) return;
        // GetMood already applies decay and stamps the time, so the call on the next line decays
        // nothing more and the new amount is added on top of the decayed anger.
        var before = GetMood(player);
        double anger = GetCurrentAnger(player) + angerAmount;
        player.Entity.WatchedAttributes.SetDouble(AttrAnger, anger);
        player.Entity.WatchedAttributes.SetDouble(AttrAngerHours, sapi.World.Calendar.TotalHours);
        UpdateMarkup(player);
        var after = GetMood(player);
        sapi.Logger.Debug("[npz] {0} infraction '{1}': anger now {2:F1} -> mood {3}", player.PlayerName, reasonKey, anger, after);
        // Comparing the mood before and after means repeated infractions within the same mood send
        // no message.
        if (config.NotifyPlayer && after != before) NotifyMood(player, after);
    }

    public void OnTraderKilled(IPlayer killer)
    {
        if (killer?.Entity == null) return;
        // Years are converted to days with the calendar's DaysPerYear. For example, 1 year at 12
        // days per year puts the deadline 12 days ahead.
        double years = config.KillHostileYears * sapi.World.Calendar.DaysPerYear;
        double until = sapi.World.Calendar.TotalDays + years;
        killer.Entity.WatchedAttributes.SetDouble(AttrHostileUntilDays, until);
        // Anger is raised to at least four times the attack threshold, and any higher existing
        // anger is kept.
        double anger = Math.Max(GetCurrentAnger(killer), config.AttackThreshold * 4);
        killer.Entity.WatchedAttributes.SetDouble(AttrAnger, anger);
        killer.Entity.WatchedAttributes.SetDouble(AttrAngerHours, sapi.World.Calendar.TotalHours);
        UpdateMarkup(killer);
        if (config.NotifyPlayer) (killer as IServerPlayer)?.SendMessage(GlobalConstants.GeneralChatGroup,
            Lang.GetIfExists("noprotectedzones:trader-killed") ?? "Word of the murder spreads. Every trader will attack you on sight for a year.",
            EnumChatType.Notification);
    }

    public void UpdateMarkup(IPlayer player)
    {
        var wa = player?.Entity?.WatchedAttributes;
        if (wa == null) return;
        // Hostile players get the same markup as Gouging ones, and Neutral resets the markup to 1.
        float markup = GetMood(player) switch {
            TraderMood.Annoyed => config.MildMarkup,
            TraderMood.Gouging => config.DoubleMarkup,
            TraderMood.Hostile => config.DoubleMarkup,
            _ => 1f
        };
        wa.SetFloat(AttrMarkup, markup);
        // Marks the markup attribute dirty so it is synced to clients.
        wa.MarkPathDirty(AttrMarkup);
    }

    // keep markups synced and provoke nearby traders for hostile players
    public void OnHostilityTick(float dt)
    {
        // The markup of every online player is rewritten on each tick, and each GetMood call here
        // also applies decay.
        foreach (var player in sapi.World.AllOnlinePlayers)
        {
            if (player?.Entity == null) continue;
            UpdateMarkup(player);
            if (GetMood(player) == TraderMood.Hostile)
            {
                sapi.Logger.Debug("[npz] hostility tick: {0} is HOSTILE - provoking nearby traders", player.PlayerName);
                ProvokeNearbyTraders(player);
            }
        }
    }

    void ProvokeNearbyTraders(IPlayer player)
    {
        var center = player.Entity.Pos.XYZ;
        float r2 = config.HostileTriggerRange * config.HostileTriggerRange;
        long playerId = player.Entity.EntityId;
        foreach (var e in sapi.World.LoadedEntities.Values)
        {
            if (e is not EntityTradingHumanoid th || !th.Alive) continue;
            // Only living traders within HostileTriggerRange are provoked, with the player's
            // entity id as the target. Traders without the emotion-states behavior are skipped by
            // the null-conditional call.
            if (th.Pos.XYZ.SquareDistanceTo(center) > r2) continue;
            // trigger the aggressiveondamage emotion state on the trader
            th.GetBehavior<EntityBehaviorEmotionStates>()?.TryTriggerState("aggressiveondamage", 0.0, playerId);
        }
    }

    void NotifyMood(IPlayer player, TraderMood mood)
    {
        // Neutral maps to null, so calming down to neutral sends no message.
        string msg = mood switch {
            TraderMood.Annoyed => "A trader scowls at you. Word is getting around.",
            TraderMood.Gouging => "The trader network has marked you a thief. Prices are doubled everywhere.",
            TraderMood.Hostile => "You've gone too far. Traders will attack you on sight now.",
            _ => null
        };
        if (msg == null) return;
        (player as IServerPlayer)?.SendMessage(GlobalConstants.GeneralChatGroup, msg, EnumChatType.Notification);
    }

    /// <summary>
    /// The three removed attributes then fall back to their defaults, which are zero anger and no
    /// deadline. The markup is set to 1 rather than removed and is marked dirty so it syncs.
    /// </summary>
    public void Clear(IPlayer player)
    {
        var wa = player?.Entity?.WatchedAttributes;
        if (wa == null) return;
        wa.RemoveAttribute(AttrAnger);
        wa.RemoveAttribute(AttrAngerHours);
        wa.RemoveAttribute(AttrHostileUntilDays);
        wa.SetFloat(AttrMarkup, 1f);
        wa.MarkPathDirty(AttrMarkup);
    }
}

/// <summary>
/// Mood holds TraderMood's integer value, from Neutral as 0 to Hostile as 3. Fields 1 and 2 define
/// the serialized layout, so renumbering them breaks messages from peers that still use the old
/// numbers.
/// </summary>
[ProtoBuf.ProtoContract]
public class TraderStatusPacket
{
    [ProtoBuf.ProtoMember(1)] public int Mood;        // TraderMood as int
    [ProtoBuf.ProtoMember(2)] public bool InZone;
}
