/*
 * Defines the bounty settings: global switches, announcement templates and limits, plus a list of
 * tiers, each holding weighted ranges of items asked for (Needs) and paid out (Rewards).
 * CreateDefault builds a five-tier preset. Normalize clamps the numbers, swaps blank text for
 * fallbacks and prunes what cannot be used. Normalization cascades from BountiesConfig to each
 * BountyTier and then to each StackRange, and a tier is dropped only after its own stacks are
 * cleaned, so a tier left with no needs or no rewards disappears. StackRange.ToStackSpec turns a
 * range into one fixed-quantity stack once a quantity is chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace auctionsplus;

public class BountiesConfig
{
    public bool Enabled { get; set; } = true;
    public bool AnnounceBountiesInChat { get; set; } = true;
    public bool AnnounceBountiesInDiscord { get; set; } = true;
    public bool UseItemIconsInChat { get; set; } = true;
    /// <summary>
    /// Scale factor for inline item icons; Normalize clamps it to 0.25–2.0, so 0.1 becomes 0.25.
    /// </summary>
    public double ChatItemIconSize { get; set; } = 0.85;
    /// <summary>
    /// Normalize keeps this within 0–10000, so zero is allowed and negative values become 0.
    /// </summary>
    public double GenerationIntervalHours { get; set; } = 24.0;
    /// <summary>
    /// Braced tokens such as {tier}, {tierColor}, {id}, {request}, {reward} and {trader} stay as
    /// literal text here; a blank value is replaced by DefaultAnnouncementText in Normalize.
    /// </summary>
    public string AnnouncementText { get; set; } = "New <font color=\"{tierColor}\">{tier}</font> bounty posted! #{id} | Deliver {request} - Reward: {reward}. Visit {trader} to claim it!";
    /// <summary>
    /// Uses the same tokens as the chat text plus {hours}, and Markdown bold instead of font tags.
    /// </summary>
    public string AnnouncementDiscordText { get; set; } = "**New {tier} bounty posted!** #{id} | Deliver {request} - Reward: {reward}. Visit {trader} to claim it! ({hours}h left)";
    /// <summary>
    /// A blank value falls back to this same sentence, which Normalize holds as an inline literal.
    /// </summary>
    public string ClaimedAnnouncementText { get; set; } = "Bounty claimed! {player} delivered {request} for {reward}.";
    /// <summary>
    /// Normalize raises values below 1 to 1; there is no upper bound.
    /// </summary>
    public int MaxActiveBountiesPerTrader { get; set; } = 3;
    /// <summary>
    /// Clamped to 2–64 by Normalize, so 100 becomes 64 and 0.5 becomes 2.
    /// </summary>
    public double MaxTraderInteractionDistance { get; set; } = 8.0;
    /// <summary>
    /// Starts empty; CreateDefault fills this same list through a collection initializer instead of
    /// assigning a new one.
    /// </summary>
    public List<BountyTier> BountyTiers { get; set; } = [];
    /// <summary>
    /// These fallbacks equal the property initializers and are used only when a template is blank.
    /// </summary>
    private const string DefaultAnnouncementText = "New <font color=\"{tierColor}\">{tier}</font> bounty posted! #{id} | Deliver {request} - Reward: {reward}. Visit {trader} to claim it!";
    private const string DefaultAnnouncementDiscordText = "**New {tier} bounty posted!** #{id} | Deliver {request} - Reward: {reward}. Visit {trader} to claim it! ({hours}h left)";

    /// <summary>
    /// Builds tiers Common through Masterwork with weights 10, 6, 3, 2 and 1 (22 in total) and
    /// MaxRewardHours falling from 72 to 6. The nested brace initializers call Add on the lists the
    /// constructors already created. The colours and hours here equal the per-code fallbacks in
    /// BountyTier.Normalize, so normalizing this preset changes none of them.
    /// </summary>
    public static BountiesConfig CreateDefault()
    {
        return new BountiesConfig
        {
            BountyTiers =
            {
                new BountyTier
                {
                    Code = "Common",
                    Color = "#d6c39a",
                    MaxRewardHours = 72.0,
                    Weight = 10,
                    Needs =
                    {
                        Stack("game:flaxfibers", 16, 32, 3),
                        Stack("game:resin", 4, 8, 2),
                        Stack("game:hide-small-raw", 2, 5, 2)
                    },
                    Rewards =
                    {
                        Stack("game:ingot-copper", 1, 2, 2),
                        Stack("game:linen-normal-down", 2, 4, 1),
                        Stack("game:resin", 6, 12, 1)
                    }
                },
                new BountyTier
                {
                    Code = "Uncommon",
                    Color = "#8fb8ff",
                    MaxRewardHours = 48.0,
                    Weight = 6,
                    Needs =
                    {
                        Stack("game:ore-cassiterite", 8, 16, 2),
                        Stack("game:ingot-copper", 2, 4, 2),
                        Stack("game:leather-normal", 2, 4, 1)
                    },
                    Rewards =
                    {
                        Stack("game:ingot-tinbronze", 1, 2, 2),
                        Stack("game:ingot-copper", 3, 6, 1),
                        Stack("game:linen-normal-down", 4, 8, 1)
                    }
                },
                new BountyTier
                {
                    Code = "Rare",
                    Color = "#b18cff",
                    MaxRewardHours = 24.0,
                    Weight = 3,
                    Needs =
                    {
                        Stack("game:ingot-tinbronze", 2, 4, 2),
                        Stack("game:ore-cassiterite", 16, 32, 1),
                        Stack("game:gem-diamond-rough", 1, 1, 1)
                    },
                    Rewards =
                    {
                        Stack("game:ingot-iron", 1, 2, 2),
                        Stack("game:ingot-tinbronze", 4, 8, 1),
                        Stack("game:gem-emerald-rough", 1, 1, 1)
                    }
                },
                new BountyTier
                {
                    Code = "Exceptional",
                    Color = "#ff9f5a",
                    MaxRewardHours = 12.0,
                    Weight = 2,
                    Needs =
                    {
                        Stack("game:ingot-iron", 2, 4, 2),
                        Stack("game:gem-emerald-rough", 1, 1, 1)
                    },
                    Rewards =
                    {
                        Stack("game:ingot-steel", 1, 1, 1),
                        Stack("game:ingot-iron", 4, 8, 2)
                    }
                },
                new BountyTier
                {
                    Code = "Masterwork",
                    Color = "#ffd166",
                    MaxRewardHours = 6.0,
                    Weight = 1,
                    Needs =
                    {
                        Stack("game:ingot-steel", 1, 2, 1),
                        Stack("game:gem-diamond-rough", 1, 2, 1)
                    },
                    Rewards =
                    {
                        Stack("game:ingot-steel", 2, 4, 1),
                        Stack("game:gem-diamond-rough", 2, 3, 1)
                    }
                }
            }
        };
    }

    /// <summary>
    /// Shorthand for an item-type StackRange: Stack("game:resin", 4, 8, 2) means 4 to 8 resin with
    /// weight 2. Nothing is checked here; StackRange.Normalize repairs bad ranges.
    /// </summary>
    private static StackRange Stack(string code, int minQuantity, int maxQuantity, int weight)
    {
        return new StackRange
        {
            Type = "item",
            Code = code,
            MinQuantity = minQuantity,
            MaxQuantity = maxQuantity,
            Weight = weight
        };
    }

    public void Normalize()
    {
        MaxActiveBountiesPerTrader = Math.Max(1, MaxActiveBountiesPerTrader);
        MaxTraderInteractionDistance = Math.Clamp(MaxTraderInteractionDistance, 2.0, 64.0);
        ChatItemIconSize = Math.Clamp(ChatItemIconSize, 0.25, 2.0);
        // A value of zero passes through this clamp unchanged.
        GenerationIntervalHours = Math.Clamp(GenerationIntervalHours, 0.0, 10000.0);
        AnnouncementText = CleanTemplate(AnnouncementText, DefaultAnnouncementText);
        AnnouncementDiscordText = CleanTemplate(AnnouncementDiscordText, DefaultAnnouncementDiscordText);
        ClaimedAnnouncementText = CleanTemplate(ClaimedAnnouncementText, "Bounty claimed! {player} delivered {request} for {reward}.");
        // Replaces a null list so the loop and RemoveAll below can run.
        BountyTiers ??= [];
        // Tiers are normalized first because that step strips blank and excluded stacks; the
        // RemoveAll below then drops any tier left without needs or rewards.
        foreach (BountyTier tier in BountyTiers) tier.Normalize();
        BountyTiers.RemoveAll(tier => tier.Needs.Count == 0 || tier.Rewards.Count == 0);
    }

    /// <summary>
    /// True when at least one tier has both needs and rewards. A null list yields false, because
    /// null == true is false. After Normalize this is the same as BountyTiers.Count &gt; 0.
    /// </summary>
    public bool HasBountyTiers()
    {
        return BountyTiers?.Any(tier => tier.Needs.Count > 0 && tier.Rewards.Count > 0) == true;
    }

    /// <summary>
    /// Returns the trimmed template, or the fallback when the template is blank, then rewrites the
    /// arrow character and one further listed sequence to ASCII "-&gt;".
    /// </summary>
    private static string CleanTemplate(string value, string fallback)
    {
        return (string.IsNullOrWhiteSpace(value) ? fallback : value.Trim())
            .Replace("→", "->")
            .Replace("â†’", "->");
    }
}

/// <summary>
/// One rarity tier: display code and colour, MaxRewardHours, a Weight exposed through
/// IWeightedEntry, and the Needs and Rewards ranges.
/// </summary>
public class BountyTier : IWeightedEntry
{
    public string Code { get; set; } = "Common";
    /// <summary>
    /// The white default counts as unset; Normalize swaps it for the tier colour when Code is
    /// known.
    /// </summary>
    public string Color { get; set; } = "#ffffff";
    public double MaxRewardHours { get; set; }
    public int Weight { get; set; } = 1;
    public List<StackRange> Needs { get; set; } = new List<StackRange>();
    public List<StackRange> Rewards { get; set; } = new List<StackRange>();

    /// <summary>
    /// Fills blanks, resolves per-code defaults case-insensitively, clamps numbers and cleans both
    /// stack lists. Code is settled first because the colour and hours both switch on it.
    /// </summary>
    public void Normalize()
    {
        Code = string.IsNullOrWhiteSpace(Code) ? "Common" : Code.Trim();
        Color = string.IsNullOrWhiteSpace(Color) ? "#ffffff" : Color.Trim();
        // Code " rare " with Color "#FFFFFF" ends as Code "rare" and Color "#b18cff"; an unknown
        // code keeps white.
        if (Color.Equals("#ffffff", StringComparison.OrdinalIgnoreCase))
        {
            Color = Code.ToLowerInvariant() switch
            {
                "common" => "#d6c39a",
                "uncommon" => "#8fb8ff",
                "rare" => "#b18cff",
                "exceptional" => "#ff9f5a",
                "masterwork" => "#ffd166",
                _ => Color
            };
        }

        // Zero or negative hours take the per-code default, or 24 for an unknown code; positive
        // values are kept and only clamped below.
        if (MaxRewardHours <= 0)
        {
            MaxRewardHours = Code.ToLowerInvariant() switch
            {
                "common" => 72,
                "uncommon" => 48,
                "rare" => 24,
                "exceptional" => 12,
                "masterwork" => 6,
                _ => 24
            };
        }
        // 0.5 becomes 1 and 20000 becomes 10000.
        MaxRewardHours = Math.Clamp(MaxRewardHours, 1.0, 10000.0);
        Weight = Math.Max(1, Weight);
        Needs ??= new List<StackRange>();
        Rewards ??= new List<StackRange>();
        // Stacks are normalized before filtering, so a null Code has already become "" and is
        // caught by the blank check.
        foreach (StackRange stack in Needs) stack.Normalize();
        foreach (StackRange stack in Rewards) stack.Normalize();
        // Drops stacks with no code and any item stack whose code is game:gear-rusty, compared
        // ignoring case; a stack of another type with that code stays.
        Needs.RemoveAll(stack => string.IsNullOrWhiteSpace(stack.Code) || IsStack(stack, "game:gear-rusty"));
        Rewards.RemoveAll(stack => string.IsNullOrWhiteSpace(stack.Code) || IsStack(stack, "game:gear-rusty"));
    }

    /// <summary>
    /// Deep copy: the lists and every StackRange are new, so editing the clone's stacks leaves this
    /// tier untouched.
    /// </summary>
    public BountyTier Clone()
    {
        return new BountyTier
        {
            Code = Code,
            Color = Color,
            MaxRewardHours = MaxRewardHours,
            Weight = Weight,
            Needs = Needs.Select(stack => stack.Clone()).ToList(),
            Rewards = Rewards.Select(stack => stack.Clone()).ToList()
        };
    }

    /// <summary>
    /// Type must be "item" and the code must match, both ignoring case.
    /// </summary>
    private static bool IsStack(StackRange stack, string code)
    {
        return string.Equals(stack.Type, "item", StringComparison.OrdinalIgnoreCase)
               && string.Equals(stack.Code, code, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// A weighted range of one collectible: Type and Code identify it, and MinQuantity to MaxQuantity
/// bound the amount.
/// </summary>
public class StackRange : IWeightedEntry
{
    public string Type { get; set; } = "item";
    public string Code { get; set; } = "";
    public int MinQuantity { get; set; } = 1;
    public int MaxQuantity { get; set; } = 1;
    public int Weight { get; set; } = 1;

    /// <summary>
    /// Order matters: MinQuantity is raised to 1 first, then MaxQuantity is lifted to at least the
    /// new minimum. Min 0 and Max 0 give 1 and 1; Min 5 and Max 3 give 5 and 5. A null Code becomes
    /// "", which the tier's filter then removes.
    /// </summary>
    public void Normalize()
    {
        Type = string.IsNullOrWhiteSpace(Type) ? "item" : Type.Trim();
        Code = Code?.Trim() ?? "";
        MinQuantity = Math.Max(1, MinQuantity);
        MaxQuantity = Math.Max(MinQuantity, MaxQuantity);
        Weight = Math.Max(1, Weight);
    }

    /// <summary>
    /// Copies Type and Code with the given quantity; the quantity is not checked against the
    /// min/max range.
    /// </summary>
    public StackSpec ToStackSpec(int quantity)
    {
        return new StackSpec
        {
            Type = Type,
            Code = Code,
            Quantity = quantity
        };
    }

    public StackRange Clone()
    {
        return new StackRange
        {
            Type = Type,
            Code = Code,
            MinQuantity = MinQuantity,
            MaxQuantity = MaxQuantity,
            Weight = Weight
        };
    }

    /// <summary>
    /// Compares only Type and Code, ignoring case, quantities and weight.
    /// </summary>
    public bool SameCollectibleAs(StackRange other)
    {
        return string.Equals(Type, other.Type, StringComparison.OrdinalIgnoreCase)
               && string.Equals(Code, other.Code, StringComparison.OrdinalIgnoreCase);
    }
}
