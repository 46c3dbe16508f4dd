/*
 * Holds the persisted bounty state: an id counter, the next generation time, the traders seen so
 * far and the open bounties. Times are absolute totals in hours. BountiesSaveData.Normalize takes
 * the current total hours so it can drop expired bounties while repairing the other fields.
 * SystemBounty records a fixed request and reward as StackSpec values plus a copy of the trader's
 * name and position.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace auctionsplus;

public class BountiesSaveData
{
    public long NextBountyId { get; set; }
    public double NextGenerationTotalHours { get; set; }
    public List<KnownTrader> KnownTraders { get; set; } = [];
    public List<SystemBounty> Active { get; set; } = [];

    public void Normalize(double nowTotalHours)
    {
        KnownTraders ??= [];
        // Traders with a non-positive entity id are dropped before the survivors are normalized.
        KnownTraders.RemoveAll(trader => trader.EntityId <= 0);
        foreach (KnownTrader trader in KnownTraders) trader.Normalize();
        Active ??= [];
        // A bounty expiring exactly at nowTotalHours counts as expired.
        Active.RemoveAll(bounty => bounty.ExpiresTotalHours <= nowTotalHours);
        // NextBountyId 3 with active ids 5 and 7 becomes 7; with none active, a negative counter
        // is raised to 0.
        NextBountyId = Math.Max(NextBountyId, Active.Count == 0 ? 0 : Active.Max(bounty => bounty.Id));
        NextGenerationTotalHours = Math.Max(0.0, NextGenerationTotalHours);
    }
}

public class KnownTrader
{
    public long EntityId { get; set; }
    public string Name { get; set; } = "Trader";
    public string Code { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public List<string> DiscoveredByPlayerUids { get; set; } = [];
    public double LastSeenTotalHours { get; set; }

    public void Normalize()
    {
        DiscoveredByPlayerUids ??= [];
        // Removes blank ids and ordinal duplicates.
        DiscoveredByPlayerUids = DiscoveredByPlayerUids.Where(uid => !string.IsNullOrWhiteSpace(uid)).Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Expects a non-null list, as the initializer and Normalize ensure; Contains compares
    /// ordinally, matching Normalize's dedupe.
    /// </summary>
    public void AddDiscoverer(string playerUid)
    {
        if (string.IsNullOrWhiteSpace(playerUid) || DiscoveredByPlayerUids.Contains(playerUid)) return;
        DiscoveredByPlayerUids.Add(playerUid);
    }
}

public class SystemBounty
{
    public long Id { get; set; }
    public long TraderEntityId { get; set; }
    public double TraderX { get; set; }
    public double TraderY { get; set; }
    public double TraderZ { get; set; }
    public double CreatedTotalHours { get; set; }
    public double ExpiresTotalHours { get; set; }
    public string Tier { get; set; } = "Common";
    public string TierColor { get; set; } = "#ffffff";
    public string TraderName { get; set; } = "Trader";
    public StackSpec Request { get; set; } = new StackSpec();
    public StackSpec Reward { get; set; } = new StackSpec();
}

/// <summary>
/// A concrete stack with one chosen quantity, as produced from a StackRange by ToStackSpec.
/// </summary>
public class StackSpec
{
    public string Type { get; set; } = "item";
    public string Code { get; set; } = "";
    public int Quantity { get; set; } = 1;
}
