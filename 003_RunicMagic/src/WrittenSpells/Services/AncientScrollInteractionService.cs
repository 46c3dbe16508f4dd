/*
 * Handles a player using an ancient scroll on the server. It checks the held stack and the
 * offhand, finds or creates the server binding record the stack points to, reports the scroll's
 * effect text and runs the cast through CastService. The scroll is removed only after a successful
 * cast that left the binding unavailable for replay. A stack gets its binding lazily on first use:
 * a stack with a schema or binding id is only looked up, a stack carrying just an effect tome id
 * is rebuilt from that tome, and any other stack gets a random tome of its discovery tier. Each
 * refusal sends a chat notification and leaves the item in place.
 */
using System;
using System.Linq;
using RunicMagic.Casting.Model;
using RunicMagic.Casting.Presentation;
using RunicMagic.Casting.Services;
using RunicMagic.Core;
using RunicMagic.Core.Configuration;
using RunicMagic.Discovery.Services;
using RunicMagic.Language.SpellSyntax;
using RunicMagic.WrittenSpells.Items;
using RunicMagic.WrittenSpells.Model;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace RunicMagic.WrittenSpells.Services;

/// <summary>
/// Runtime side materialization, attunement, and consume-on-success resolution
/// for ancient scrolls. Presentation metadata may be stale or forged; only a
/// server-owned binding record is authoritative.
/// </summary>
public sealed class AncientScrollInteractionService
{
    /// <summary>
    /// A discovery tier outside 1..4 cannot produce a scroll binding, so a stack at tier 0 or 5 is
    /// refused in TryBindIfNeeded.
    /// </summary>
    const int MinimumDiscoveryTier = 1;
    const int MaximumDiscoveryTier = 4;
    /// <summary>
    /// TryResolveBinding rejects any stack whose schema attribute differs from this value,
    /// including a stack with no schema attribute, which reads as 0.
    /// </summary>
    const int CurrentSchemaVersion = 1;
    const string DomainId = "runicmagic";
    const string SchemaAttribute = "runicmagic:writtenSpellSchemaVersion";
    const string BindingIdAttribute = "runicmagic:writtenSpellBindingId";
    const string EffectTomeIdAttribute = "runicmagic:scrollEffectTomeId";
    const string DiscoveryTierAttribute = "runicmagic:discoveryTier";
    public const string ItemCodePath = "ancient-scroll";

    readonly ICoreServerAPI api;
    readonly MagicAssetCatalog catalog;
    readonly SpellCodec spellCodec;
    readonly WrittenSpellBindingRegistry bindings;
    readonly CastService casting;

    public AncientScrollInteractionService(
        ICoreServerAPI api,
        MagicAssetCatalog catalog,
        SpellCodec spellCodec,
        WrittenSpellBindingRegistry bindings,
        CastService casting)
    {
        this.api = api ?? throw new ArgumentNullException(nameof(api));
        this.catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        this.spellCodec = spellCodec ?? throw new ArgumentNullException(nameof(spellCodec));
        this.bindings = bindings ?? throw new ArgumentNullException(nameof(bindings));
        this.casting = casting ?? throw new ArgumentNullException(nameof(casting));
    }

    public void UseScroll(IServerPlayer player, ItemSlot? slot, long? targetEntityId)
    {
        if (!IsAuthoritativeHeldScroll(slot))
        {
            Notify(player, "scroll-status-invalid");
            return;
        }

        if (!CastHandRequirements.HasEmptyOffhand(player))
        {
            Notify(player, "cast-status-offhand-must-be-empty");
            return;
        }

        // Binding may create a new record and stamp it on the stack, so it runs only after both
        // hand checks have passed.
        if (!TryBindIfNeeded(slot!, out var binding) || binding is null)
        {
            Notify(player, "scroll-status-invalid");
            return;
        }

        // A recorded consumption time or a still-pending operation both count as spent, so a
        // scroll whose earlier spend has not finished cannot be cast again.
        if (binding.ConsumedAtTotalHours.HasValue || binding.PendingConsumptionOperationId is not null)
        {
            Notify(player, "scroll-status-spent");
            return;
        }

        // The effect text is shown before the cast result, whether or not the cast then succeeds.
        string effect = ResolveEffectText(player, slot!, binding);
        Notify(player, "scroll-effect", effect);

        // Each attempt gets a fresh operation id: a GUID in "N" format, which is 32 hex digits
        // without hyphens.
        var attempt = casting.TryCastVerifiedInscription(
            Guid.NewGuid().ToString("N"),
            player.PlayerUID,
            binding,
            targetEntityId);
        Notify(
            player,
            CastAttemptStatusPresentation.GetLanguageKey(attempt.Status, attempt.CooldownMilliseconds, attempt.RetryAfterMilliseconds),
            CastAttemptStatusPresentation.GetLanguageArguments(
                attempt.Status,
                attempt.CooldownMilliseconds,
                attempt.RetryAfterMilliseconds));
        if (!attempt.Success) return;

        // The item is removed only when the registry confirms the binding can no longer be
        // replayed. Otherwise the error is logged and the scroll stays.
        if (!bindings.IsUnavailableForReplay(binding.BindingId, CastSourceProfileKind.AncientScroll))
        {
            api.Logger.Error(
                "RunicMagic ancient scroll cast succeeded without a durable consumed/claimed binding state for {0}; physical medium retained.",
                binding.BindingId);
            return;
        }

        // A successful cast is the single spend path. Validation and CastService
        // failures above deliberately leave the physical medium untouched.
        slot!.TakeOut(1);
        slot.MarkDirty();
        Notify(player, "scroll-status-consumed");
    }

    bool TryBindIfNeeded(ItemSlot slot, out WrittenSpellBindingRecord? binding)
    {
        binding = null;
        var stack = slot.Itemstack;
        // A stack carrying any of the forbidden written-spell attributes is refused outright and
        // never receives a binding.
        if (stack is null || HasForbiddenBindingAttribute(stack)) return false;

        // Once a stack has the schema or binding id attribute, it is only looked up. A failed
        // lookup returns false instead of falling through to create a new binding.
        if (stack.Attributes.HasAttribute(SchemaAttribute)
            || stack.Attributes.HasAttribute(BindingIdAttribute))
        {
            return TryResolveBinding(stack, out binding);
        }

        if (!string.IsNullOrWhiteSpace(
                stack.Attributes.GetString(EffectTomeIdAttribute, string.Empty)))
        {
            // If recovery fails, the code falls through to a fresh random selection for the
            // stack's tier.
            if (TryRecoverBindingFromPresentation(slot, stack, out binding)) return true;
        }

        int discoveryTier = GetDiscoveryTier(stack);
        // Example: a stack with no tier attribute, on an item whose attributes give discoveryTier
        // 2, uses tier 2. A tier of 0 or above 4 ends here with false.
        if (discoveryTier is < MinimumDiscoveryTier or > MaximumDiscoveryTier
            || !TrySelectScrollSpell(discoveryTier, api.World.Rand, out var tome)
            || tome is null)
        {
            return false;
        }

        // The binding stores the codec's serialized form of the selected tome's spell as its
        // inscription.
        string inscription = spellCodec.Serialize(DiscoveryContentSelector.CreateSpell(tome));
        var create = bindings.TryCreate(null, CastSourceProfileKind.AncientScroll, inscription, api.World.Calendar.TotalHours);
        if (!create.Success || create.Binding is not { } created) return false;

        // Only a stable binding identity enters an item stack. If a later save
        // pass prunes this record, the item fails closed and is not lazily
        // regenerated under another identity.
        stack.Attributes.SetInt(SchemaAttribute, CurrentSchemaVersion);
        stack.Attributes.SetString(BindingIdAttribute, created.BindingId);
        stack.Attributes.SetString(EffectTomeIdAttribute, tome.Id);
        // Writing the tier and tome id back pins the values that GetDiscoveryTier and presentation
        // recovery later read from this stack.
        stack.Attributes.SetInt(DiscoveryTierAttribute, discoveryTier);
        slot.MarkDirty();
        binding = created;
        return true;
    }

    bool TryRecoverBindingFromPresentation(ItemSlot slot, ItemStack stack, out WrittenSpellBindingRecord? binding)
    {
        binding = null;
        string tomeId = stack.Attributes.GetString(EffectTomeIdAttribute, string.Empty);
        int tier = GetDiscoveryTier(stack);
        // The tome must be enabled, match the stored id exactly (ordinal comparison) and match the
        // stack's current tier; otherwise recovery is abandoned.
        var tome = catalog.Tomes.FirstOrDefault(candidate =>
            candidate.Enabled
            && candidate.DiscoveryTier == tier
            && string.Equals(candidate.Id, tomeId, StringComparison.Ordinal));
        if (tome is null) return false;

        string inscription = spellCodec.Serialize(DiscoveryContentSelector.CreateSpell(tome));
        // Recovery creates a new binding record from the tome rather than looking up an earlier
        // one.
        var create = bindings.TryCreate(null, CastSourceProfileKind.AncientScroll, inscription, api.World.Calendar.TotalHours);
        if (!create.Success || create.Binding is not { } recovered) return false;

        binding = recovered;
        // Only the schema and binding id are written, because the tome id is already on the stack.
        // Later uses will take the TryResolveBinding path.
        stack.Attributes.SetInt(
            SchemaAttribute,
            CurrentSchemaVersion);
        stack.Attributes.SetString(BindingIdAttribute, binding.BindingId);
        slot.MarkDirty();
        api.Logger.Notification(
            "RunicMagic recovered ancient scroll binding {0} from persisted scroll presentation metadata.",
            binding.BindingId);
        return true;
    }

    bool TryResolveBinding(ItemStack stack, out WrittenSpellBindingRecord? binding)
    {
        binding = null;
        if (stack.Attributes.GetInt(SchemaAttribute, 0)
            != CurrentSchemaVersion)
        {
            return false;
        }

        string bindingId = stack.Attributes.GetString(BindingIdAttribute, string.Empty);
        // The id must be canonical, exist in the registry and belong to an ancient scroll. A
        // binding from another source kind is refused even when the id matches.
        return WrittenSpellBindingRegistry.IsCanonicalBindingId(bindingId)
            && bindings.TryGet(bindingId, out binding)
            && binding?.SourceKind == CastSourceProfileKind.AncientScroll;
    }

    bool TrySelectScrollSpell(int discoveryTier, Random random, out TomeDefinition? selected)
    {
        ArgumentNullException.ThrowIfNull(random);
        // Each selection draws one random roll in [0, 1) and hands it to the presentation helper.
        return AncientScrollPresentation.TrySelectDefinition(catalog, discoveryTier, random.NextDouble(), out selected);
    }

    string ResolveEffectText(IServerPlayer player, ItemSlot slot, WrittenSpellBindingRecord binding)
    {
        string tomeId = string.Empty;
        // The tome is derived from the binding's inscription, not from the stack, so the shown
        // effect follows the server record. If the stack's stored tome id differs, it is rewritten
        // to match.
        if (AncientScrollPresentation.TryResolveDefinitionForInscription(
                catalog,
                spellCodec,
                binding.InscriptionText,
                out var tome)
            && tome is not null)
        {
            tomeId = tome.Id;
            var stack = slot.Itemstack;
            if (stack is not null
                && !string.Equals(
                    stack.Attributes.GetString(EffectTomeIdAttribute, string.Empty),
                    tomeId,
                    StringComparison.Ordinal))
            {
                stack.Attributes.SetString(EffectTomeIdAttribute, tomeId);
                slot.MarkDirty();
            }
        }

        // When no tome matches, tomeId stays empty, and that empty id is what the language key
        // helper receives.
        return Lang.GetL(player.LanguageCode, $"runicmagic:{AncientScrollPresentation.GetEffectLanguageKey(tomeId)}");
    }

    static int GetDiscoveryTier(ItemStack stack)
    {
        // A positive per-stack tier wins. Otherwise the item's own discoveryTier attribute is
        // used, and 1 when that attribute is absent or the item has no attributes.
        int runtimeTier = stack.Attributes.GetInt(DiscoveryTierAttribute, 0);
        return runtimeTier > 0
            ? runtimeTier
            : stack.Collectible.Attributes?["discoveryTier"].AsInt(1) ?? 1;
    }

    static bool IsAuthoritativeHeldScroll(ItemSlot? slot)
    {
        var stack = slot?.Itemstack;
        // The stack must hold exactly one item of the ItemAncientScroll class, with a code domain
        // and path matching the constants, so a stack of two scrolls is refused.
        return stack is not null
            && stack.StackSize == 1
            && stack.Collectible is ItemAncientScroll
            && string.Equals(stack.Collectible.Code?.Domain, DomainId, StringComparison.Ordinal)
            && string.Equals(stack.Collectible.Code?.Path, ItemCodePath, StringComparison.Ordinal);
    }

    static bool HasForbiddenBindingAttribute(ItemStack stack)
    {
        return stack.Attributes.HasAttribute("runicmagic:writtenSpellText")
            || stack.Attributes.HasAttribute("runicmagic:writtenSpellFingerprint")
            || stack.Attributes.HasAttribute("runicmagic:writtenSpellSource")
            || stack.Attributes.HasAttribute("runicmagic:writtenSpellMedium")
            || stack.Attributes.HasAttribute("runicmagic:writtenSpellAuthority")
            || stack.Attributes.HasAttribute("runicmagic:writtenSpellKnowledgePolicy")
            || stack.Attributes.HasAttribute("runicmagic:writtenSpellConsumptionPolicy");
    }

    static void Notify(IServerPlayer player, string langCode, params object[] args)
    {
        // Messages go to the general chat group as notifications, localized for the player's
        // language under the runicmagic: prefix.
        player.SendMessage(
            GlobalConstants.GeneralChatGroup,
            Lang.GetL(player.LanguageCode, $"runicmagic:{langCode}", args),
            EnumChatType.Notification);
    }
}
