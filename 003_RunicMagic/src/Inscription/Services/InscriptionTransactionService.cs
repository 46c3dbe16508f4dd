/*
 * Builds player-written spell parchments on the server and reports one status per attempt. The
 * single-parchment path runs one fixed sequence: it parses the text into a requirement plan,
 * reserves ink wear, snapshots the inventory, and assigns each requirement to a slot. It then
 * creates the binding, builds the output, revalidates, reserves materials, and only then changes
 * slots and commits. Once the binding exists, every failing branch removes it again, and a throw
 * during mutation rolls back both reservations. The book path instead exposes planning,
 * reservation and commit as separate calls rather than one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RunicMagic.Casting.Model;
using RunicMagic.Inscription.Model;
using RunicMagic.Language.Model;
using RunicMagic.WrittenSpells.Model;
using RunicMagic.WrittenSpells.Services;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace RunicMagic.Inscription.Services;

/// <summary>
/// Server authority for player inscription creation. A single transaction returns
/// a successful bound parchment or a validated generic failure.
/// </summary>
public sealed class InscriptionTransactionService
{
    /// <summary>
    /// Counts every slot the walk visits, empty ones included. Going past this limit fails the
    /// whole request instead of planning against a partial inventory.
    /// </summary>
    private const int MaxInventorySlotsInspected = 2048;

    private readonly ICoreServerAPI api;
    private readonly InscriptionRequirementRegistry requirements;
    private readonly WrittenSpellBindingRegistry bindings;
    private readonly WorldLexicon lexicon;
    /// <summary>
    /// Built from the same requirement registry. It captures the slot plan, revalidates it,
    /// reserves it and commits it.
    /// </summary>
    private readonly RunicRequirementInventoryService inventory;

    public InscriptionTransactionService(
        ICoreServerAPI api,
        InscriptionRequirementRegistry requirements,
        WrittenSpellBindingRegistry bindings,
        WorldLexicon lexicon)
    {
        this.api = api ?? throw new ArgumentNullException(nameof(api));
        this.requirements = requirements ?? throw new ArgumentNullException(nameof(requirements));
        this.bindings = bindings ?? throw new ArgumentNullException(nameof(bindings));
        this.lexicon = lexicon ?? throw new ArgumentNullException(nameof(lexicon));
        inventory = new RunicRequirementInventoryService(this.requirements);
    }

    /// <summary>
    /// Each spell text is planned under the book-page profile, and the first text that fails stops
    /// the loop with that text's detail. Consumables from all texts are merged into one list so the
    /// inventory service plans them together. Ink uses are counted over every text's plan. Nothing
    /// is reserved or removed here.
    /// </summary>
    public bool TryPlanBookInscriptionConsumption(
        IServerPlayer player,
        IEnumerable<string> spellTexts,
        out RunicMaterialConsumptionPlan plan,
        out int advancedInkUses,
        out string detail)
    {
        ArgumentNullException.ThrowIfNull(player);
        ArgumentNullException.ThrowIfNull(spellTexts);

        List<InscriptionRequirementSpec> combined = [];
        List<InscriptionRequirementPlan> plans = [];
        foreach (string spellText in spellTexts)
        {
            // On success this detail is later overwritten by the inventory planning call.
            if (!requirements.TryBuildPlan(CastSourceProfileKind.PlayerWrittenBookPage, spellText, out InscriptionRequirementPlan? requirementPlan, out detail) ||
                requirementPlan == null)
            {
                plan = null!;
                advancedInkUses = 0;
                return false;
            }

            plans.Add(requirementPlan);

            // The book itself is the substrate; only the other consumables are planned.
            combined.AddRange(requirementPlan.Requirements.Where(item =>
                item.Kind == "inscriptionConsume" &&
                !string.Equals(item.Role, "substrate", StringComparison.Ordinal)));
        }

        advancedInkUses = AdvancedRunicInkWearService.CountRequiredUses(plans);
        return inventory.TryPlanConsumption(player, combined, out plan, out detail);
    }

    /// <summary>
    /// These three members delegate directly, leaving the plan, reserve and commit steps for book
    /// inscription to the caller.
    /// </summary>
    public bool TryReserveConsumption(
        RunicMaterialConsumptionPlan plan,
        out RunicMaterialReservation reservation)
        => inventory.TryReserve(plan, out reservation);

    public bool TryReserveAdvancedInkWear(
        IServerPlayer player,
        int requiredUses,
        out AdvancedRunicInkWearReservation reservation)
        => AdvancedRunicInkWearService.TryReserve(api, player, requiredUses, out reservation);

    public bool TryCommitConsumption(RunicMaterialConsumptionPlan plan) => inventory.TryCommit(plan);

    /// <summary>
    /// The signer fields are written after the factory's readable-text decoration.
    /// </summary>
    public InscriptionTransactionResult TryInscribePlayerParchment(IServerPlayer player, string inscriptionText)
    {
        return TryCreatePlayerParchment(player, inscriptionText, null, false, (output, normalizedInscription) =>
        {
            WrittenSpellParchmentFactory.DecorateReadableText(output, normalizedInscription, lexicon);
            output.Attributes.SetString("signedby", player.PlayerName);
            output.Attributes.SetString("signedbyuid", player.PlayerUID);
        });
    }

    /// <summary>
    /// The edited parchment in the given slot becomes the substrate and is replaced by the bound
    /// output. No extra decoration is applied.
    /// </summary>
    public InscriptionTransactionResult TryFinalizeAuthoredParchment(
        IServerPlayer player,
        ItemSlot authoredSubstrateSlot,
        string inscriptionText)
    {
        ArgumentNullException.ThrowIfNull(authoredSubstrateSlot);
        return TryCreatePlayerParchment(player, inscriptionText, authoredSubstrateSlot, true, null);
    }

    /// <summary>
    /// The text is planned again under the parchment profile, so transcription needs the
    /// parchment's materials even though the book spell was already paid for.
    /// </summary>
    public InscriptionTransactionResult TryTranscribeBookSpellToPlayerParchment(
        IServerPlayer player,
        WrittenSpellBindingRecord sourceSpellBinding,
        ItemStack sourceBookStack,
        int selectedSpellIndex)
    {
        ArgumentNullException.ThrowIfNull(sourceSpellBinding);
        ArgumentNullException.ThrowIfNull(sourceBookStack);
        // Accepts only book-page bindings that have not been consumed and have a non-negative page
        // index.
        if (sourceSpellBinding.SourceKind != CastSourceProfileKind.PlayerWrittenBookPage ||
            sourceSpellBinding.ConsumedAtTotalHours.HasValue ||
            selectedSpellIndex < 0)
        {
            return new InscriptionTransactionResult(
                InscriptionTransactionStatus.InvalidRequest,
                Detail: "The selected Spellbook binding is not a reusable player-written spell.");
        }

        return TryCreatePlayerParchment(
            player,
            sourceSpellBinding.InscriptionText,
            null,
            false,
            (output, _) => DecorateTranscribedOutput(
                output,
                player,
                sourceBookStack,
                sourceSpellBinding.InscriptionText,
                selectedSpellIndex));
    }

    /// <summary>
    /// The order here matters: the binding is created only after all materials are planned.
    /// Inventory is changed only after the binding exists, the output is built and the plan is
    /// revalidated and reserved.
    /// </summary>
    private InscriptionTransactionResult TryCreatePlayerParchment(
        IServerPlayer player,
        string inscriptionText,
        ItemSlot? authoredSubstrateSlot,
        bool replaceAuthoredSubstrate,
        Action<ItemStack, string>? decorateOutput)
    {
        ArgumentNullException.ThrowIfNull(player);
        // Replacement mode needs a non-empty native parchment to replace.
        if (replaceAuthoredSubstrate &&
            (authoredSubstrateSlot == null || authoredSubstrateSlot.Empty || !RunicWrittenMediaRules.IsNativeParchment(authoredSubstrateSlot)))
        {
            return new InscriptionTransactionResult(
                InscriptionTransactionStatus.InvalidRequest,
                Detail: "The authored item is not a valid transcription substrate.");
        }

        if (!requirements.TryBuildPlan(CastSourceProfileKind.PlayerWrittenParchment, inscriptionText, out InscriptionRequirementPlan? plan, out string detail) ||
            plan == null)
        {
            return new InscriptionTransactionResult(InscriptionTransactionStatus.InvalidInscription, Detail: detail);
        }

        int advancedInkUses = AdvancedRunicInkWearService.CountRequiredUses(plan);
        // The wear is only reserved here; it is applied later, after the material reservation
        // succeeds.
        if (!AdvancedRunicInkWearService.TryReserve(api, player, advancedInkUses, out AdvancedRunicInkWearReservation? inkWearReservation))
        {
            return new InscriptionTransactionResult(
                InscriptionTransactionStatus.MissingMaterial,
                Detail: "The Advanced Runic Ink & Quill does not have enough remaining uses.");
        }

        // Take one inventory snapshot; removal still revalidates before mutation.
        List<ItemSlot> inventorySlots = [];
        int scannedInventorySlots = 0;
        bool inventoryScanExceeded = false;
        // Returning false stops the walk. The flag records that the limit was hit on the slot
        // after the last allowed one.
        player.Entity.WalkInventory(slot =>
        {
            scannedInventorySlots++;
            if (scannedInventorySlots > MaxInventorySlotsInspected)
            {
                inventoryScanExceeded = true;
                return false;
            }

            // Only non-empty slots are kept for planning.
            if (slot != null && !slot.Empty)
            {
                inventorySlots.Add(slot);
            }
            return true;
        });

        if (inventoryScanExceeded)
        {
            return new InscriptionTransactionResult(
                InscriptionTransactionStatus.InvalidRequest,
                Detail: $"Player inventory exceeds the RunicMagic safety scan limit of {MaxInventorySlotsInspected} slots.");
        }

        // Shared by all requirements, so units already taken from a slot count against it. For
        // example, with a stack of 3, a first requirement takes 2. A second requirement needing 2
        // then sees 3 - 2 = 1 and moves on to another slot.
        Dictionary<ItemSlot, int> plannedConsumption = [];
        bool authoredSubstrateSatisfiesRequirement = false;
        foreach (InscriptionRequirementSpec requirement in plan.Requirements)
        {
            if (replaceAuthoredSubstrate &&
                authoredSubstrateSlot != null &&
                IsSubstrateRequirement(requirement))
            {
                // Both factors are raised to at least 1, so 0 occurrences at 3 per occurrence
                // gives 1 * 3 = 3. The checked product throws on overflow.
                int requiredQuantity = requirement.ConsumeOnInscription
                    ? checked(Math.Max(1, requirement.LiteralOccurrences) * Math.Max(1, requirement.QuantityPerOccurrence))
                    : 0;
                // The authored slot gives up exactly one item, so any need above one fails. The
                // blank check is off because the edited parchment may already carry text.
                if (requiredQuantity > 1 ||
                    !SlotSatisfies(authoredSubstrateSlot, requirement, requiredQuantity, plannedConsumption, false))
                {
                    return new InscriptionTransactionResult(
                        InscriptionTransactionStatus.MissingMaterial,
                        Detail: requirement.Id + ": the edited parchment no longer satisfies the required substrate.");
                }

                // The authored slot is not added to the planned map. Its one unit is counted
                // separately in the final log.
                authoredSubstrateSatisfiesRequirement = requirement.ConsumeOnInscription;
                continue;
            }

            if (!TryPlanRequirement(player, inventorySlots, requirement, plannedConsumption, out string? requirementDetail))
            {
                return new InscriptionTransactionResult(
                    InscriptionTransactionStatus.MissingMaterial,
                    Detail: requirementDetail ?? requirement.Id);
            }
        }

        // Without a consumed substrate requirement, the edited parchment would be swapped for
        // output at no cost.
        if (replaceAuthoredSubstrate && !authoredSubstrateSatisfiesRequirement)
        {
            return new InscriptionTransactionResult(
                InscriptionTransactionStatus.InvalidRequest,
                Detail: "The player-written parchment profile does not consume a transcription substrate.");
        }

        // Snapshot taken before the binding, so the later revalidation compares against exactly
        // these slots and counts.
        RunicMaterialConsumptionPlan materialPlan = inventory.CapturePlan(plannedConsumption);

        // The binding is stamped with the world calendar's total hours at creation.
        WrittenSpellBindingCreateResult bindingResult = bindings.TryCreate(
            player.PlayerUID,
            CastSourceProfileKind.PlayerWrittenParchment,
            plan.NormalizedInscriptionText,
            api.World.Calendar.TotalHours);
        if (!bindingResult.Success || bindingResult.Binding == null)
        {
            // A knowledge rejection keeps its own status; every other failure reports as a binding
            // rejection.
            return new InscriptionTransactionResult(
                bindingResult.Status == WrittenSpellBindingCreateStatus.KnowledgeRejected
                    ? InscriptionTransactionStatus.KnowledgeRejected
                    : InscriptionTransactionStatus.BindingRejected,
                Detail: bindingResult.Detail);
        }

        WrittenSpellBindingRecord binding = bindingResult.Binding;
        ItemStack? output;
        try
        {
            // In normal mode, the parchment is the first slot with a positive planned quantity
            // that holds native parchment. Non-consumed requirements never enter the map, so they
            // cannot supply it.
            ItemStack? substrate = replaceAuthoredSubstrate
                ? authoredSubstrateSlot?.Itemstack
                : plannedConsumption
                    .Where(entry => entry.Value > 0)
                    .Select(entry => entry.Key.Itemstack)
                    .FirstOrDefault(stack => RunicWrittenMediaRules.IsNativeParchment(stack));
            if (substrate == null || !WrittenSpellParchmentFactory.TryCreateBoundFromSubstrate(
                    substrate,
                    binding,
                    lexicon,
                    out output) ||
                output == null)
            {
                // Removing the unconsumed binding leaves no record for an output the player never
                // receives.
                bindings.TryRemoveUnconsumed(binding.BindingId, binding.SourceKind);
                return new InscriptionTransactionResult(InscriptionTransactionStatus.OutputUnavailable);
            }

            decorateOutput?.Invoke(output, plan.NormalizedInscriptionText);
        }
        catch
        {
            // Undo the binding and let the exception continue to the caller.
            bindings.TryRemoveUnconsumed(binding.BindingId, binding.SourceKind);
            throw;
        }

        // Revalidate after building the output so no result is given after a slot changed.
        if (!inventory.CanStillCommit(materialPlan) ||
            (replaceAuthoredSubstrate && !AuthoredSubstrateStillValid(authoredSubstrateSlot)))
        {
            bindings.TryRemoveUnconsumed(binding.BindingId, binding.SourceKind);
            return new InscriptionTransactionResult(InscriptionTransactionStatus.MaterialStateChanged);
        }

        // Reserving comes after revalidation, so a reservation failure means the inventory changed
        // in between.
        if (!inventory.TryReserve(materialPlan, out RunicMaterialReservation? reservation) || reservation == null)
        {
            bindings.TryRemoveUnconsumed(binding.BindingId, binding.SourceKind);
            return new InscriptionTransactionResult(InscriptionTransactionStatus.MaterialStateChanged);
        }

        // Ink wear is applied only after materials are reserved. Its failure releases that
        // reservation before removing the binding.
        if (inkWearReservation != null && !inkWearReservation.TryApply())
        {
            reservation.RollBack();
            bindings.TryRemoveUnconsumed(binding.BindingId, binding.SourceKind);
            return new InscriptionTransactionResult(
                InscriptionTransactionStatus.MaterialStateChanged,
                Detail: "The Advanced Runic Ink & Quill changed before inscription committed.");
        }

        // The clone is the copy the catch block puts back if mutation throws.
        ItemStack? authoredBeforeMutation = authoredSubstrateSlot?.Itemstack?.Clone();
        try
        {
            if (replaceAuthoredSubstrate && authoredSubstrateSlot != null)
            {
                // The slot emptied after revalidation, so everything held so far is released.
                if (authoredBeforeMutation == null)
                {
                    reservation.RollBack();
                    inkWearReservation?.RollBack();
                    bindings.TryRemoveUnconsumed(binding.BindingId, binding.SourceKind);
                    return new InscriptionTransactionResult(InscriptionTransactionStatus.MaterialStateChanged);
                }

                // Any remaining parchment goes back to the player without the
                // writable instance metadata.
                ItemStack? leftover = null;
                // For a stack of 3, the whole slot becomes the single output. A 2-item leftover
                // with its writable metadata cleared goes back to the player.
                if (authoredBeforeMutation.StackSize > 1)
                {
                    leftover = authoredBeforeMutation.Clone();
                    leftover.StackSize--;
                    RunicWrittenMediaRules.ClearWritableInstanceMetadata(leftover);
                }

                authoredSubstrateSlot.Itemstack = output;
                authoredSubstrateSlot.MarkDirty();
                // If the inventory cannot take the leftover, it is dropped half a block above the
                // player.
                if (leftover != null && !player.InventoryManager.TryGiveItemstack(leftover, extraInv: true))
                {
                    api.World.SpawnItemEntity(leftover, player.Entity.Pos.XYZ.AddCopy(0, 0.5, 0));
                }
            }
            else if (!player.InventoryManager.TryGiveItemstack(output, extraInv: true))
            {
                // Normal mode hands over the output the same way, dropping it if the inventory is
                // full.
                api.World.SpawnItemEntity(output, player.Entity.Pos.XYZ.AddCopy(0, 0.5, 0));
            }

            // The commits run only after the output is placed, so a throw while placing reaches
            // the rollback below.
            reservation.Commit();
            inkWearReservation?.Commit();
        }
        catch
        {
            reservation.RollBack();
            inkWearReservation?.RollBack();
            // The authored slot is restored from the clone only when replacement mode had
            // something to clone.
            if (replaceAuthoredSubstrate && authoredSubstrateSlot != null && authoredBeforeMutation != null)
            {
                authoredSubstrateSlot.Itemstack = authoredBeforeMutation;
                authoredSubstrateSlot.MarkDirty();
            }
            bindings.TryRemoveUnconsumed(binding.BindingId, binding.SourceKind);
            throw;
        }

        api.World.PlaySoundAt(
            new AssetLocation("sounds/effect/writing"),
            player.Entity,
            null,
            randomizePitch: true,
            range: 32,
            volume: 1f);

        // The authored parchment is not in the planned map, so it adds one unit here. For example,
        // planned values 1 and 2 plus the authored parchment log 4.
        int consumedUnits = plannedConsumption.Values.Sum() + (replaceAuthoredSubstrate ? 1 : 0);
        api.Logger.Notification(
            "RunicMagic inscribed player parchment binding {0} for {1} ({2}); consumed {3} material unit(s).",
            binding.BindingId,
            player.PlayerName,
            player.PlayerUID,
            consumedUnits);
        return new InscriptionTransactionResult(InscriptionTransactionStatus.Success, binding.BindingId);
    }

    /// <summary>
    /// Copies the source book's title and signer, rewrites the text with the world's spell markers,
    /// records the page index, and marks the transcribing player separately from the original
    /// signer.
    /// </summary>
    private void DecorateTranscribedOutput(
        ItemStack output,
        IServerPlayer player,
        ItemStack sourceBookStack,
        string inscriptionText,
        int selectedSpellIndex)
    {
        // Carry the source book's title and signature onto the parchment.
        string title = sourceBookStack.Attributes.GetString("title", string.Empty);
        // Whitespace-only titles are skipped, while the signer fields below are skipped only when
        // null or empty.
        if (!string.IsNullOrWhiteSpace(title))
        {
            output.Attributes.SetString("title", title);
        }

        // Wrap the spell text in the world's start and finish tokens when both are known.
        if (lexicon.TryGetToken("other:spell_start", out string startLabel) &&
            lexicon.TryGetToken("other:spell_finish", out string finishLabel))
        {
            // If either token is unknown, the text attribute keeps whatever the factory set.
            output.Attributes.SetString(
                "text",
                startLabel + "\n" + inscriptionText + "\n" + finishLabel);
        }

        // The selected spell index is stored directly as the page number.
        output.Attributes.SetInt("pageNumber", selectedSpellIndex);

        string signedBy = sourceBookStack.Attributes.GetString("signedby", string.Empty);
        string signedByUid = sourceBookStack.Attributes.GetString("signedbyuid", string.Empty);
        if (!string.IsNullOrEmpty(signedBy))
        {
            output.Attributes.SetString("signedby", signedBy);
        }
        if (!string.IsNullOrEmpty(signedByUid))
        {
            output.Attributes.SetString("signedbyuid", signedByUid);
        }

        output.Attributes.SetString("transcribedby", player.PlayerName);
        output.Attributes.SetString("transcribedbyuid", player.PlayerUID);
    }

    /// <summary>
    /// Each requirement is met by one slot only; quantities are never split. A need of 4 fails when
    /// two separate slots hold 2 each.
    /// </summary>
    private bool TryPlanRequirement(
        IServerPlayer player,
        IReadOnlyList<ItemSlot> inventorySlots,
        InscriptionRequirementSpec requirement,
        Dictionary<ItemSlot, int> plannedConsumption,
        out string? detail)
    {
        detail = null;
        // Requirements that are not consumed get quantity 0, so a slot only has to match them and
        // nothing is planned.
        int quantityNeeded = requirement.ConsumeOnInscription
            ? checked(Math.Max(1, requirement.LiteralOccurrences) * Math.Max(1, requirement.QuantityPerOccurrence))
            : 0;

        // Ink must come from the writing tool held in the off hand.
        if (requirement.Kind == "inscriptionInk" && string.Equals(requirement.Role, "ink", StringComparison.Ordinal))
        {
            // Only the off-hand slot is checked for ink; the inventory snapshot is not searched.
            ItemSlot offhandSlot = player.Entity.LeftHandItemSlot;
            if (SlotSatisfies(offhandSlot, requirement, quantityNeeded, plannedConsumption, false))
            {
                AddConsumption(offhandSlot, quantityNeeded, plannedConsumption);
                return true;
            }

            detail = requirement.Id + ": a matching writing tool must be held in the off hand.";
            return false;
        }

        // Substrate must be blank, so already written or bound parchment in the inventory is
        // passed over.
        bool requireBlankSubstrate = IsSubstrateRequirement(requirement);
        foreach (ItemSlot slot in inventorySlots)
        {
            if (!SlotSatisfies(slot, requirement, quantityNeeded, plannedConsumption, requireBlankSubstrate))
            {
                continue;
            }

            AddConsumption(slot, quantityNeeded, plannedConsumption);
            return true;
        }

        // Any slot may match the material, but its unplanned remainder must cover the whole
        // quantity.
        detail = requirement.Id + ": no matching server-validated material is available.";
        return false;
    }

    /// <summary>
    /// Rejects an empty stack first, then written or bound stacks when blank is required, then
    /// stacks with no matching material. Finally it checks that the quantity still unclaimed is
    /// large enough.
    /// </summary>
    private bool SlotSatisfies(
        ItemSlot? slot,
        InscriptionRequirementSpec requirement,
        int requiredQuantity,
        IReadOnlyDictionary<ItemSlot, int> plannedConsumption,
        bool requireBlankSubstrate)
    {
        ItemStack? stack = slot?.Itemstack;
        if (stack == null || stack.StackSize <= 0)
        {
            return false;
        }

        // Blank means the stack has no text, binding id or schema version attribute.
        if (requireBlankSubstrate &&
        (stack.Attributes.HasAttribute("text") ||
         stack.Attributes.HasAttribute("runicmagic:writtenSpellBindingId") ||
         stack.Attributes.HasAttribute("runicmagic:writtenSpellSchemaVersion")))
        {
            return false;
        }

        // The stack may resolve to several materials; one match is enough.
        if (!requirements.ResolveItemStack(stack)
                .Any(material => requirements.MaterialSatisfies(material, requirement)))
        {
            return false;
        }

        if (requiredQuantity <= 0)
        {
            return true;
        }

        // The slot cannot be null here, because a null slot gives a null stack and returns early.
        plannedConsumption.TryGetValue(slot!, out int alreadyPlanned);
        return stack.StackSize - alreadyPlanned >= requiredQuantity;
    }

    /// <summary>
    /// A substrate is a requirement with the substrate role and no semantic id.
    /// </summary>
    private static bool IsSubstrateRequirement(InscriptionRequirementSpec requirement)
        => requirement.SemanticId == null && string.Equals(requirement.Role, "substrate", StringComparison.Ordinal);

    /// <summary>
    /// Like the blank check, but text is allowed and no text attribute is tested. It only requires
    /// native, unbound parchment.
    /// </summary>
    private static bool AuthoredSubstrateStillValid(ItemSlot? slot)
    {
        ItemStack? stack = slot?.Itemstack;
        return stack != null && stack.StackSize > 0 &&
            RunicWrittenMediaRules.IsNativeParchment(stack) &&
            !stack.Attributes.HasAttribute("runicmagic:writtenSpellBindingId") &&
            !stack.Attributes.HasAttribute("runicmagic:writtenSpellSchemaVersion");
    }

    private static void AddConsumption(ItemSlot slot, int quantity, Dictionary<ItemSlot, int> plannedConsumption)
    {
        // Zero quantities are skipped, so non-consumed matches never appear in the map, its sum or
        // the substrate choice.
        if (quantity <= 0)
        {
            return;
        }

        plannedConsumption.TryGetValue(slot, out int current);
        // Repeated claims on one slot accumulate, and the checked sum throws on overflow.
        plannedConsumption[slot] = checked(current + quantity);
    }
}
