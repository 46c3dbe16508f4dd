/*
 * Runs the server side of three held artifacts: ancient tomes, runic fragments and sealed Rune
 * Lesson parchments. A tome or fragment is first tied to a registry binding, which is minted with
 * a random definition and stamped onto the stack on first use, or re-derived from the character's
 * discovery history. Unknown semantics are then costed through a learning plan whose materials are
 * reserved before anything is granted. The reservation is committed only when the discovery is
 * newly applied, and rolled back on failure, duplicates or exceptions. Rune Lessons add a
 * single-use binding that is sealed once, then claimed, taught and committed under one operation
 * id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RunicMagic.Artifacts.Model;
using RunicMagic.Artifacts.Items;
using RunicMagic.Casting.Model;
using RunicMagic.Casting.Services;
using RunicMagic.Core.Configuration;
using RunicMagic.Discovery.Model;
using RunicMagic.Discovery.Services;
using RunicMagic.Inscription.Model;
using RunicMagic.Inscription.Services;
using RunicMagic.Language.Model;
using RunicMagic.Language.SpellSyntax;
using RunicMagic.Magic.Model;
using RunicMagic.Magic.Semantics;
using RunicMagic.Network;
using RunicMagic.Network.Messages;
using RunicMagic.WrittenSpells.Services;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace RunicMagic.Artifacts.Services;

/// <summary>
/// Handles specialty artifacts entirely on the server. The client neither chooses the inscription
/// nor grants discoveries; it only forwards the player's intent to use an authoritative artifact.
/// </summary>
public sealed class ArtifactInteractionService
{
    /// <summary>
    /// Inclusive bounds for every stamped or derived discovery tier; a stack whose tier falls
    /// outside 1 to 4 is refused before any registry lookup.
    /// </summary>
    private const int MinimumDiscoveryTier = 1;
    private const int MaximumDiscoveryTier = 4;
    /// <summary>
    /// Context label passed to the knowledge journal with each tome discovery.
    /// </summary>
    private const string TomeContext = "held-ancient-tome";

    private readonly ICoreServerAPI api;
    private readonly MagicAssetCatalog catalog;
    private readonly DiscoveryContentSelector selector;
    private readonly CharacterKnowledgeService knowledge;
    private readonly WorldLexicon lexicon;
    private readonly SpellCodec spellCodec;
    private readonly SemanticRegistry semantics;
    private readonly CastService casting;
    private readonly ArtifactBindingRegistry bindings;
    private readonly InscriptionRequirementRegistry requirements;
    /// <summary>
    /// Built in the constructor from the same requirement registry, so the material plans and the
    /// reservations share one rule set.
    /// </summary>
    private readonly RunicRequirementInventoryService requirementInventory;

    public ArtifactInteractionService(
        ICoreServerAPI api,
        MagicAssetCatalog catalog,
        DiscoveryContentSelector selector,
        CharacterKnowledgeService knowledge,
        WorldLexicon lexicon,
        SpellCodec spellCodec,
        SemanticRegistry semantics,
        CastService casting,
        ArtifactBindingRegistry bindings,
        InscriptionRequirementRegistry requirements)
    {
        this.api = api;
        this.catalog = catalog;
        this.selector = selector;
        this.knowledge = knowledge;
        this.lexicon = lexicon;
        this.spellCodec = spellCodec;
        this.semantics = semantics;
        this.casting = casting;
        this.bindings = bindings;
        // The requirement registry alone is null-checked, because the inventory service on the
        // next line is built from it.
        this.requirements = requirements ?? throw new ArgumentNullException(nameof(requirements));
        requirementInventory = new RunicRequirementInventoryService(this.requirements);
    }

    /// <summary>
    /// Order matters: validate the held stack, resolve or mint its binding, cost only the unknown
    /// semantics, reserve materials, cast, and only then record the discovery. Materials stay
    /// reserved across the cast so presence credits can come from the reservation.
    /// </summary>
    public void UseTome(IServerPlayer player, ItemSlot slot, long? targetEntityId)
    {
        if (!IsAuthoritativeHeldItem<ItemAncientTome>(slot, "ancient-tome"))
        {
            Notify(player, "artifact-status-invalid");
            return;
        }
        // Checked before any binding or reservation, so a rejected attempt leaves the stack and
        // inventory untouched.
        if (!CastHandRequirements.HasEmptyOffhand(player))
        {
            Notify(player, "cast-status-offhand-must-be-empty");
            return;
        }

        // On a first use this may mint a binding and stamp the held stack, so the tome's identity
        // is fixed before it is read.
        if (!TryResolveTome(player, slot, out var tome, out var instanceId) || tome is null)
        {
            Notify(player, "artifact-status-invalid");
            return;
        }

        // The spell is rebuilt from the tome definition and serialized to world tokens, which are
        // then mapped back to semantic ids to find what the reader does not yet know.
        var spell = DiscoveryContentSelector.CreateSpell(tome);
        var inscribedText = spellCodec.Serialize(spell);
        // This throws if a token has no semantic, but no reservation exists yet, so nothing needs
        // rolling back.
        var newSemanticIds = ResolveUnknownSemanticIds(player.PlayerUID, inscribedText);
        // When every rune is already known, the plan is built from an empty id list.
        var learningPlan = requirements.BuildKnowledgeAcquirePlan(newSemanticIds);
        // Planning only checks the inventory; the failure text is passed to the player so they can
        // see which requirement was missing.
        if (!requirementInventory.TryPlanConsumption(
                player,
                learningPlan.Requirements,
                out var learningConsumption,
                out var learningFailure)
            || learningConsumption is null)
        {
            Notify(player, "artifact-status-learning-material-missing", learningFailure ?? "unknown learning requirement");
            return;
        }
        // Reserving is a separate step because the inventory can change between planning and
        // reserving; a failure here gets its own "changed" message.
        if (!requirementInventory.TryReserve(learningConsumption, out var learningReservation)
            || learningReservation is null)
        {
            Notify(player, "artifact-status-learning-material-changed");
            return;
        }

        try
        {
            Notify(player, "artifact-tome-inscription", inscribedText);
            // Each cast gets a fresh 32-hex-digit operation id. A target id of zero or less is
            // sent as null, so only positive entity ids are treated as targets.
            var castAttempt = casting.TryCastVerifiedTome(
                Guid.NewGuid().ToString("N"),
                player.PlayerUID,
                tome,
                targetEntityId is > 0 ? targetEntityId : null,
                learningReservation.CapturePresenceCredits());
            // The cast result reaches the client whether or not the cast succeeded.
            MagicNetworkSystem.TrySendCastResult(player, CastResultPacket.From(castAttempt));

            if (!castAttempt.Success)
            {
                // A failed cast releases the reserved materials and records no discovery.
                learningReservation.RollBack();
                return;
            }

            // The spell and unknown semantics become one durable character journal entry.
            var discovery = knowledge.RecordTome(
                player.PlayerUID,
                "artifact:tome:" + instanceId,
                tome.Id,
                spell,
                tome.DiscoveryTier,
                TomeContext,
                api.World.Calendar.TotalHours);
            // The cast has already taken effect at this point, so an invalid grant only refunds
            // the materials and logs the rejection.
            if (discovery.Status == DiscoveryGrantStatus.Invalid)
            {
                learningReservation.RollBack();
                api.Logger.Error(
                    "RunicMagic rejected held tome '{0}' after a successful cast: {1}",
                    tome.Id,
                    discovery.Detail ?? "unknown discovery error");
                Notify(player, "artifact-status-invalid");
                return;
            }
            // A duplicate means the character had already logged this tome instance, so re-reading
            // it does not spend learning materials; only a newly applied grant commits them.
            if (discovery.Status == DiscoveryGrantStatus.Duplicate)
            {
                learningReservation.RollBack();
            }
            else
            {
                learningReservation.Commit();
            }
            NotifyDiscovery(player, discovery);
        }
        catch
        {
            // Any exception from casting, recording or notifying returns the reserved materials
            // before rethrowing.
            learningReservation.RollBack();
            throw;
        }
    }

    /// <summary>
    /// Mirrors the tome flow without a cast: resolve the binding, cost the single semantic if it is
    /// new, reserve, record, settle the reservation, then reveal the world token.
    /// </summary>
    public void UseFragment(IServerPlayer player, ItemSlot slot)
    {
        // A stack of more than one, a wrong item type or an unresolvable binding all give the same
        // invalid message.
        if (!IsAuthoritativeHeldItem<ItemRunicFragment>(slot, "runic-fragment")
            || !TryResolveFragment(player, slot, out var fragment, out var instanceId) || fragment is null)
        {
            Notify(player, "artifact-status-invalid");
            return;
        }

        // Only a semantic the character has not yet encountered carries a learning cost.
        var newSemanticIds = knowledge.HasEncountered(player.PlayerUID, fragment.SemanticId)
            ? Array.Empty<string>()
            : new[] { fragment.SemanticId };
        // A known semantic yields a plan from an empty list, so rereading a fragment for a rune
        // you already know costs nothing extra.
        var learningPlan = requirements.BuildKnowledgeAcquirePlan(newSemanticIds);
        if (!requirementInventory.TryPlanConsumption(
                player,
                learningPlan.Requirements,
                out var learningConsumption,
                out var learningFailure)
            || learningConsumption is null)
        {
            Notify(player, "artifact-status-learning-material-missing", learningFailure ?? "unknown learning requirement");
            return;
        }
        if (!requirementInventory.TryReserve(learningConsumption, out var learningReservation)
            || learningReservation is null)
        {
            Notify(player, "artifact-status-learning-material-changed");
            return;
        }

        // Declared outside the try block so the result can still be reported after the reservation
        // is settled.
        DiscoveryGrantResult discovery;
        try
        {
            discovery = knowledge.RecordFragment(
                player.PlayerUID,
                "artifact:fragment:" + instanceId,
                fragment.Id,
                fragment.SemanticId,
                fragment.DiscoveryTier,
                api.World.Calendar.TotalHours);
            if (discovery.Status == DiscoveryGrantStatus.Invalid)
            {
                learningReservation.RollBack();
                api.Logger.Error(
                    "RunicMagic rejected held fragment '{0}': {1}",
                    fragment.Id,
                    discovery.Detail ?? "unknown discovery error");
                Notify(player, "artifact-status-invalid");
                return;
            }
            if (discovery.Status == DiscoveryGrantStatus.Duplicate)
            {
                learningReservation.RollBack();
            }
            else
            {
                learningReservation.Commit();
            }
        }
        catch
        {
            learningReservation.RollBack();
            throw;
        }

        NotifyDiscovery(player, discovery);

        // The client never resolves semantics while reading an authoritative artifact. The server
        // sends just the deterministic world token generated for this Vintage Story process.
        if (!lexicon.TryGetToken(fragment.SemanticId, out var token))
        {
            // The discovery is already recorded and the reservation settled at this point, so a
            // missing token only stops the reveal, not the grant.
            api.Logger.Error("RunicMagic fragment '{0}' lost its world token.", fragment.Id);
            Notify(player, "artifact-status-invalid");
            return;
        }

        // The raw world token is passed as the message argument; the semantic id itself is never
        // sent to the client.
        Notify(player, "artifact-fragment-token", token);
    }

    /// <summary>
    /// Screens a book title as a possible Rune Lesson. It returns false when the lexicon has no
    /// container token, so without that token no title qualifies.
    /// </summary>
    public bool IsRuneLessonCandidateTitle(string title)
    {
        // The reveal token is server-owned and intentionally stable for the lifetime of this Vintage
        // Story process. Clients submit only a complete Paper-control sentence, never a definition id.
        if (!lexicon.TryGetToken("other:rune_lesson_container", out var controlToken))
        {
            return false;
        }
        // A null separator splits on whitespace, so a null title becomes empty and yields no
        // token. For example, "  T  notes" yields "T", which must match the container token
        // exactly, case included.
        string firstToken = (title ?? string.Empty)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault() ?? string.Empty;
        return string.Equals(firstToken, controlToken, StringComparison.Ordinal);
    }

    /// <summary>
    /// Finalizes exactly one strict three-token control-rune-lesson sentence. The teacher must already
    /// know the control and the taught semantic; the player's client never supplies a definition id.
    /// </summary>
    public RuneLessonInscriptionResult TryFinalizeRuneLessonParchment(
        IServerPlayer player,
        ItemSlot slot,
        string title,
        string text)
    {
        // Both arguments are dereferenced below, so null input throws instead of returning a
        // failure result.
        ArgumentNullException.ThrowIfNull(player);
        ArgumentNullException.ThrowIfNull(slot);
        // Only an unsigned, unbound native Parchment carrying the exact title token may be sealed.
        if (!IsRuneLessonCandidateTitle(title)
            || slot.Itemstack is not { } nativeParchment
            || !RunicWrittenMediaRules.IsNativeParchment(nativeParchment)
            || nativeParchment.Attributes.GetString("signedby") is not null
            || HasAnyBindingAttribute(slot))
        {
            // A stack already carrying any runicmagic binding key is refused, so a sealed or
            // artifact stack cannot be sealed a second time.
            return new(false, "rune-lesson-sign-invalid");
        }

        string playerUid = player.PlayerUID;
        // The teacher must have encountered both the container id and the lesson control id before
        // any text is parsed.
        if (new[] { "other:rune_lesson_container", "other:rune_lesson" }
            .Any(id => !knowledge.HasEncountered(playerUid, id)))
        {
            // This is a server-authoritative capability message, not a generic "invalid" failure.
            return new(false, "rune-lesson-sign-unknown-control-rune");
        }
        // The lesson control token brackets the taught rune; if the lexicon cannot supply it, no
        // sentence can match.
        if (!lexicon.TryGetToken("other:rune_lesson", out var controlToken))
        {
            return new(false, "rune-lesson-sign-invalid");
        }

        // Whitespace split with empty entries dropped, so extra spaces between tokens do not count
        // as tokens.
        var tokens = (text ?? string.Empty)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Accepts exactly "C X C", where C is the control token and X maps to a semantic with a
        // registry entry. "C X" (two tokens) or "C X Y" (a different closing token) fall through
        // to the mismatch result.
        if (tokens.Length != 3
            || !string.Equals(tokens[0], controlToken, StringComparison.Ordinal)
            || !string.Equals(tokens[2], controlToken, StringComparison.Ordinal)
            || !lexicon.TryGetSemantic(tokens[1], out var taughtId)
            || !semantics.TryGet(taughtId, out var entry))
        {
            return new(false, "rune-lesson-sign-marker-mismatch");
        }
        // A rune the teacher has not encountered cannot be taught, even when the sentence is well
        // formed.
        if (!knowledge.HasEncountered(playerUid, taughtId))
        {
            return new(false, "rune-lesson-sign-teacher-missing");
        }

        // The fixed sentence is a strict, alternating internal Spell source. The ledger already
        // proved that the teacher knows both enabled control runes and the selected semantic.
        var sourceDefinitionIds = new[]
        {
            "other:rune_lesson_container", "other:rune_lesson",
            taughtId, "other:rune_lesson"
        };
        // The four ids (container, control, taught, control) are planned under the player-written
        // parchment profile, and that plan decides both the ink checks and the materials.
        if (!requirements.TryBuildSemanticInscriptionPlan(
                CastSourceProfileKind.PlayerWrittenParchment,
                sourceDefinitionIds,
                out var plan,
                out var planFailure)
            || plan is null)
        {
            return new(false, "rune-lesson-sign-invalid", planFailure);
        }
        // The left hand is read as the writing tool; an empty hand passes a null stack, and the
        // plan decides whether that is allowed.
        if (!requirements.ValidateRetainedWritingTool(plan, player.Entity.LeftHandItemSlot?.Itemstack).Allowed)
        {
            return new(false, "rune-lesson-sign-missing-ink");
        }
        // The ink reservation may come back null, which the later steps treat as "no advanced ink
        // needed".
        int advancedInkUses = AdvancedRunicInkWearService.CountRequiredUses(plan);
        if (!AdvancedRunicInkWearService.TryReserve(api, player, advancedInkUses, out var advancedInkReservation))
        {
            return new(false, "rune-lesson-sign-missing-ink");
        }
        // The Parchment substrate is a native item, not a RunicMagic instance, so only the
        // non-substrate consumed materials are spent.
        var materialRequirements = plan.Requirements
            .Where(item => item.Kind == "inscriptionConsume" && !string.Equals(item.Role, "substrate", StringComparison.Ordinal))
            .ToArray();
        // Only the filtered consumables are planned. If planning fails, the advanced ink
        // reservation is left unapplied.
        if (!requirementInventory.TryPlanConsumption(player, materialRequirements, out var consumption, out var consumptionFailure)
            || consumption is null)
        {
            return new(false, "rune-lesson-sign-missing-material", consumptionFailure);
        }

        // A copy of the untouched stack is taken before anything changes, so the sealed item and
        // the remainder are built from it, while the original object is kept for restoring the
        // slot in the catch block.
        var blankParchment = nativeParchment.Clone();
        // Materials are reserved only after every check above has passed.
        if (!requirementInventory.TryReserve(consumption, out var reservation)
            || reservation is null)
        {
            return new(false, "rune-lesson-sign-material-state-changed");
        }
        // Used as both the binding key and the stamped instance id, so the item and the registry
        // record match.
        string instanceId = Guid.NewGuid().ToString("N");
        // The binding records the sealer as creator and is single use; the tier comes from the
        // semantic registry entry, not from the item.
        if (!bindings.TryAdd(instanceId, ArtifactBindingKind.RuneLesson, taughtId, entry.DiscoveryTier,
            playerUid, singleUse: true, out var binding) || binding is null)
        {
            reservation.RollBack();
            return new(false, "rune-lesson-sign-invalid");
        }
        // Ink wear is applied only after the binding exists; if it fails, both the material
        // reservation and the new binding are undone.
        if (advancedInkReservation is not null && !advancedInkReservation.TryApply())
        {
            reservation.RollBack();
            bindings.TryRemove(instanceId, ArtifactBindingKind.RuneLesson);
            return new(false, "rune-lesson-sign-material-state-changed");
        }
        try
        {
            // The sealed copy is cut to one item, wiped of writable metadata, and stamped with
            // schema 1, instance id and tier. No definition id is stamped, because
            // TryResolveRuneLesson rejects stacks that carry one.
            var sealedParchment = blankParchment.Clone();
            sealedParchment.StackSize = 1;
            // Clear every generic writable channel before stamping the binding attributes.
            RunicWrittenMediaRules.ClearWritableInstanceMetadata(sealedParchment);
            sealedParchment.Attributes.SetInt("runicmagic:schemaVersion", 1);
            sealedParchment.Attributes.SetString("runicmagic:instanceId", instanceId);
            sealedParchment.Attributes.SetInt("runicmagic:discoveryTier", entry.DiscoveryTier);

            ItemStack? remainder = null;
            // Splitting a stack, for example five blank parchments, leaves one sealed parchment in
            // the slot and a cleared remainder of four.
            if (blankParchment.StackSize > 1)
            {
                remainder = blankParchment.Clone();
                remainder.StackSize = blankParchment.StackSize - 1;
                RunicWrittenMediaRules.ClearWritableInstanceMetadata(remainder);
            }

            // The slot is swapped before any commit, so an exception while placing the item still
            // reaches the catch block with nothing spent.
            slot.Itemstack = sealedParchment;
            slot.MarkDirty();
            // A remainder that does not fit in the inventory is dropped half a block above the
            // player's position.
            if (remainder is not null
                && !player.InventoryManager.TryGiveItemstack(remainder, true))
            {
                // An explicit count-minus-one remainder still requires an inventory-full fallback.
                api.World.SpawnItemEntity(remainder, player.Entity.Pos.XYZ.AddCopy(0, 0.5, 0));
            }
            // Materials are committed first, then the ink wear, and only once the item is in
            // place.
            reservation.Commit();
            advancedInkReservation?.Commit();
        }
        catch
        {
            // Restores the original stack object and undoes both reservations; the binding removal
            // is wrapped separately so its failure is logged while the original exception is still
            // rethrown.
            reservation.RollBack();
            advancedInkReservation?.RollBack();
            slot.Itemstack = nativeParchment;
            slot.MarkDirty();
            try
            {
                // If the physical item bridge fails after persisting its verified binding, retract the
                // unused authority explicitly so a valid recipe can be retried.
                bindings.TryRemove(instanceId, ArtifactBindingKind.RuneLesson);
            }
            catch (Exception rollbackException)
            {
                api.Logger.Error(
                    "RunicMagic could not roll back Rune Lesson binding {0}: {1}",
                    instanceId,
                    rollbackException.Message);
            }
            throw;
        }
        api.Logger.Notification(
            "RunicMagic sealed Rune Lesson parchment {0} for {1} teaching semantic {2}.",
            instanceId,
            playerUid,
            taughtId);
        // Sealing the Parchment does not grant anything to the sealer.
        return new(true, "rune-lesson-sign-success", tokens[1]);
    }

    /// <summary>
    /// A sealed parchment must also be signed to be used, since sealing refuses a signed stack and
    /// this path demands one. Reading a known rune shows the token and keeps the parchment. Reading
    /// an unknown rune claims the single use, records the teaching, commits the claim and then
    /// removes the item.
    /// </summary>
    public void UseRuneLesson(IServerPlayer player, ItemSlot slot)
    {
        // Requires a single native parchment with a signature; the binding attributes are checked
        // next.
        if (!IsAuthoritativeRuneLessonParchment(slot))
        {
            Notify(player, "rune-lesson-status-invalid");
            return;
        }
        // No automatic creator-instance assignment is attempted here. Only the authoritative
        // capability sealer may bind runicmagic:instanceId/schemaVersion/discoveryTier.
        if (!HasAnyBindingAttribute(slot))
        {
            // An unstamped signed parchment is an ordinary book, never a lesson.
            Notify(player, "rune-lesson-status-invalid");
            return;
        }
        // Resolution fails for a consumed binding, a binding with a pending claim, or a tier that
        // differs between stack, binding and registry.
        if (!TryResolveRuneLesson(slot, out var binding, out var token) || binding is null)
        {
            Notify(player, "rune-lesson-status-invalid");
            return;
        }

        var unknownIds = knowledge.HasEncountered(player.PlayerUID, binding.DefinitionId)
            ? Array.Empty<string>()
            : new[] { binding.DefinitionId };
        // No binding is claimed and no materials are reserved on this branch, so the same
        // parchment can still teach someone else.
        if (unknownIds.Length == 0)
        {
            // Already knowing a valid lesson cannot permanently spend the Parchment merely by reading it.
            Notify(player, "rune-lesson-status-already-known");
            Notify(player, "rune-lesson-token", token);
            return;
        }

        // The plan covers only the single taught semantic.
        var learningPlan = requirements.BuildKnowledgeAcquirePlan(unknownIds);
        if (!requirementInventory.TryPlanConsumption(
                player,
                learningPlan.Requirements,
                out var learningConsumption,
                out var learningFailure)
            || learningConsumption is null)
        {
            Notify(player, "artifact-status-learning-material-missing", learningFailure ?? "unknown learning requirement");
            return;
        }
        if (!requirementInventory.TryReserve(learningConsumption, out var learningReservation)
            || learningReservation is null)
        {
            Notify(player, "artifact-status-learning-material-changed");
            return;
        }

        // One operation id links the claim, the commit and any release, so only this attempt can
        // settle its own claim.
        string operationId = Guid.NewGuid().ToString("N");
        bool claimed;
        try
        {
            // Claim the single-use authority before revealing the token.
            claimed = bindings.TryClaimSingleUse(
                binding.InstanceId,
                ArtifactBindingKind.RuneLesson,
                operationId,
                player.PlayerUID,
                api.World.Calendar.TotalHours);
        }
        catch
        {
            // If claiming throws, only the materials need returning, because no claim was
            // recorded.
            learningReservation.RollBack();
            throw;
        }
        // A refused claim, such as one another use still holds, returns the materials with the
        // generic invalid message.
        if (!claimed)
        {
            learningReservation.RollBack();
            Notify(player, "rune-lesson-status-invalid");
            return;
        }

        DiscoveryGrantResult discovery;
        try
        {
            // The teaching is credited to the binding's creator as teacher and logged under a
            // history key built from the instance id.
            discovery = knowledge.RecordVerifiedTeaching(
                binding.CreatorCharacterId,
                player.PlayerUID,
                "artifact:rune-lesson:" + binding.InstanceId,
                "rune-lesson:" + binding.InstanceId,
                new[] { binding.DefinitionId },
                binding.DiscoveryTier,
                api.World.Calendar.TotalHours);
        }
        catch
        {
            learningReservation.RollBack();
            ReleaseRuneLessonClaimIfNeeded(binding, operationId, player.PlayerUID);
            throw;
        }
        // An invalid grant undoes both the reservation and the claim, so the lesson stays usable.
        if (discovery.Status == DiscoveryGrantStatus.Invalid)
        {
            learningReservation.RollBack();
            ReleaseRuneLessonClaimIfNeeded(binding, operationId, player.PlayerUID);
            api.Logger.Error(
                "RunicMagic rejected verified teaching binding '{0}': {1}",
                binding.InstanceId,
                discovery.Detail ?? "unknown teaching error");
            Notify(player, "rune-lesson-status-invalid");
            return;
        }
        if (discovery.Status == DiscoveryGrantStatus.Duplicate)
        {
            // A durable duplicate only proves this character knew the semantic before this teacher's
            // uncommitted claim, so the claim is released rather than spent.
            learningReservation.RollBack();
            ReleaseRuneLessonClaimIfNeeded(binding, operationId, player.PlayerUID);
            NotifyDiscovery(player, discovery);
            Notify(player, "rune-lesson-token", token);
            return;
        }

        // If persistence fails after the verified grant was applied, do NOT roll back the teaching.
        bool authoritativelyConsumed;
        try
        {
            // The teaching is already applied here, so any failure below still commits the
            // learner's materials instead of refunding them.
            authoritativelyConsumed = bindings.TryCommitSingleUse(
                binding.InstanceId,
                ArtifactBindingKind.RuneLesson,
                operationId,
                player.PlayerUID,
                api.World.Calendar.TotalHours);
        }
        catch (Exception persistenceException)
        {
            // The pending claim stays on the binding, and TryResolveRuneLesson rejects any binding
            // with a pending operation, so this parchment can no longer teach.
            learningReservation.Commit();
            api.Logger.Error(
                "RunicMagic Rune Lesson {0} taught successfully but persisting its consumed state failed; the durable claim remains fail-closed: {1}",
                binding.InstanceId,
                persistenceException.Message);
            NotifyDiscovery(player, discovery);
            Notify(player, "rune-lesson-token", token);
            return;
        }
        // When the commit is refused, the binding is removed where possible so the item no longer
        // resolves; the teaching and the material spend stand either way.
        if (!authoritativelyConsumed)
        {
            bool revoked = false;
            try
            {
                revoked = bindings.TryRemove(binding.InstanceId, ArtifactBindingKind.RuneLesson);
            }
            catch (Exception removeException)
            {
                api.Logger.Error(
                    "RunicMagic could not persist emergency revocation of Rune Lesson {0}: {1}",
                    binding.InstanceId,
                    removeException.Message);
            }
            learningReservation.Commit();
            api.Logger.Error(
                revoked
                    ? "RunicMagic Rune Lesson {0} taught successfully but its expected claim could not be committed; server authority was revoked fail-closed."
                    : "RunicMagic Rune Lesson {0} taught successfully but its expected claim could not be committed or explicitly revoked; inspect /runicadmin validate immediately.",
                binding.InstanceId);
            NotifyDiscovery(player, discovery);
            Notify(player, "rune-lesson-token", token);
            return;
        }

        // Normal path: the claim is committed, so the materials are spent and the token is
        // revealed.
        learningReservation.Commit();
        NotifyDiscovery(player, discovery);
        Notify(player, "rune-lesson-token", token);

        // Consuming this exact count-one instance prevents duplicate use of the same artifact.
        var consumed = slot.TakeOut(1);
        slot.MarkDirty();
        if (consumed is null || consumed.StackSize != 1)
        {
            api.Logger.Error(
                "RunicMagic Rune Lesson {0} taught successfully and its binding was consumed, but the physical parchment could not be removed. The orphan item will fail closed.",
                binding.InstanceId);
            return;
        }
        Notify(player, "rune-lesson-status-consumed");
    }

    /// <summary>
    /// Gives a pending claim back to the registry. Failures are only logged, never thrown, so
    /// callers inside catch blocks still rethrow their original exception.
    /// </summary>
    private void ReleaseRuneLessonClaimIfNeeded(
        ArtifactBindingRecord binding,
        string operationId,
        string characterId)
    {
        try
        {
            if (!bindings.TryReleaseSingleUseClaim(
                binding.InstanceId,
                ArtifactBindingKind.RuneLesson,
                operationId,
                characterId))
            {
                api.Logger.Error(
                    "RunicMagic could not release Rune Lesson claim {0}; the lesson remains fail-closed.",
                    binding.InstanceId);
            }
        }
        catch (Exception releaseException)
        {
            api.Logger.Error(
                "RunicMagic could not persist release of Rune Lesson claim {0}; the lesson remains fail-closed: {1}",
                binding.InstanceId,
                releaseException.Message);
        }
    }

    /// <summary>
    /// Turns a stamped parchment into its live lesson binding and the taught rune's world token,
    /// requiring agreement between the stack, the registry and the lexicon.
    /// </summary>
    private bool TryResolveRuneLesson(
        ItemSlot slot,
        out ArtifactBindingRecord? binding,
        out string token)
    {
        binding = null;
        token = string.Empty;
        if (slot.Itemstack is not { } item)
        {
            return false;
        }
        // A Rune Lesson requires both a definition owned by the semantic registry and an exact,
        // unconsumed binding issued by the sealing path.
        if (item.Attributes.HasAttribute("runicmagic:definitionId"))
        {
            // A stack carrying a definition id is never read as a lesson.
            return false;
        }
        string instanceId = item.Attributes.GetString("runicmagic:instanceId", string.Empty);
        int claimedTier = item.Attributes.GetInt("runicmagic:discoveryTier", 0);
        // The stamped tier must equal both the binding's tier and the semantic registry's tier.
        // For example, a stack stamped 2 with a binding of 2 but a registry entry of 3 is
        // rejected. A lesson with no creator, a consumed time or a pending claim is rejected too.
        if (item.Attributes.GetInt("runicmagic:schemaVersion", 0) != 1
            || claimedTier is < MinimumDiscoveryTier or > MaximumDiscoveryTier
            || !ArtifactBindingRegistry.IsCanonicalInstanceId(instanceId)
            || !bindings.TryGet(instanceId, out binding)
            || binding is null
            || binding.Kind != ArtifactBindingKind.RuneLesson
            || !binding.SingleUse
            || binding.DiscoveryTier != claimedTier
            || string.IsNullOrWhiteSpace(binding.CreatorCharacterId)
            || binding.ConsumedAtTotalHours.HasValue
            || binding.PendingUseOperationId is not null
            || !semantics.TryGet(binding.DefinitionId, out var entry)
            || entry.DiscoveryTier != claimedTier
            || !lexicon.TryGetToken(binding.DefinitionId, out token))
        {
            // Both outputs are reset, because a partial lookup may already have filled them before
            // a later check failed.
            binding = null;
            token = string.Empty;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Resolves or mints the tome binding, then finds the tome in the catalog. A tome that is
    /// disabled, missing, or on a different tier from its binding makes the held item unusable.
    /// </summary>
    private bool TryResolveTome(
        IServerPlayer player,
        ItemSlot slot,
        out TomeDefinition? tome,
        out string instanceId)
    {
        tome = null;
        instanceId = string.Empty;
        // The selector maps a tier and random source to a tome id, or null when nothing can be
        // selected for that tier.
        if (!TryBindIfNeeded(player, slot, ArtifactBindingKind.AncientTome,
            (tier, random) => selector.TrySelectTomeForArtifact(tier, random, out var item) ? item?.Id : null,
            out var binding) || binding is null)
        {
            return false;
        }
        instanceId = binding.InstanceId;
        tome = catalog.Tomes.FirstOrDefault(item => item.Enabled
            && string.Equals(item.Id, binding.DefinitionId, StringComparison.Ordinal));
        return tome is not null && tome.DiscoveryTier == binding.DiscoveryTier;
    }

    /// <summary>
    /// Same steps as TryResolveTome, but over the fragment catalog.
    /// </summary>
    private bool TryResolveFragment(
        IServerPlayer player,
        ItemSlot slot,
        out FragmentDefinition? fragment,
        out string instanceId)
    {
        fragment = null;
        instanceId = string.Empty;
        if (!TryBindIfNeeded(player, slot, ArtifactBindingKind.RunicFragment,
            (tier, random) => selector.TrySelectFragmentForArtifact(tier, random, out var item) ? item?.Id : null,
            out var binding) || binding is null)
        {
            return false;
        }
        instanceId = binding.InstanceId;
        fragment = catalog.Fragments.FirstOrDefault(item => item.Enabled
            && string.Equals(item.Id, binding.DefinitionId, StringComparison.Ordinal));
        return fragment is not null && fragment.DiscoveryTier == binding.DiscoveryTier;
    }

    /// <summary>
    /// Stamped stacks are checked and matched against the registry, falling back to history
    /// recovery. Unstamped stacks get a random definition for their tier, a new binding and fresh
    /// attributes, so each physical item keeps one definition.
    /// </summary>
    private bool TryBindIfNeeded(
        IServerPlayer player,
        ItemSlot slot,
        ArtifactBindingKind kind,
        DefinitionSelector select,
        out ArtifactBindingRecord? binding)
    {
        binding = null;
        if (slot.Itemstack is not { } item)
        {
            return false;
        }
        // A master-data definition must remain impossible to mistake for an unclaimed artifact.
        if (item.Attributes.HasAttribute("runicmagic:definitionId"))
        {
            return false;
        }

        string existingInstanceId = item.Attributes.GetString("runicmagic:instanceId", string.Empty);
        int existingSchema = item.Attributes.GetInt("runicmagic:schemaVersion", 0);
        // Either key marks the stack as stamped. For example, a stack with an instance id but
        // schema 0 is stamped yet invalid, and is refused instead of being rebound.
        if (existingInstanceId.Length > 0 || existingSchema != 0)
        {
            int claimedTier = item.Attributes.GetInt("runicmagic:discoveryTier", 0);
            if (existingSchema != 1 || claimedTier is < MinimumDiscoveryTier or > MaximumDiscoveryTier
                || !ArtifactBindingRegistry.IsCanonicalInstanceId(existingInstanceId))
            {
                return false;
            }
            // A binding of another kind or tier under this id is not accepted, and control falls
            // through to history recovery.
            if (bindings.TryGet(existingInstanceId, out binding)
                && binding is not null
                && binding.Kind == kind
                && binding.DiscoveryTier == claimedTier)
            {
                return true;
            }

            return TryRecoverArtifactBindingFromKnowledge(player, existingInstanceId, kind, claimedTier, out binding);
        }

        // Tier comes from the stack, or else from the item type's attributes.
        int tier = GetDiscoveryTier(slot);
        if (tier is < MinimumDiscoveryTier or > MaximumDiscoveryTier)
        {
            return false;
        }
        // The world's shared random source picks the definition; a null or blank id means the tier
        // has nothing to offer.
        string definitionId = select(tier, api.World.Rand) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(definitionId))
        {
            return false;
        }

        // Mint the random definition and stamp the held stack together.
        string instanceId = Guid.NewGuid().ToString("N");
        // If the registry refuses the id, the stack stays unstamped and a later use tries again
        // with a new id.
        if (!bindings.TryAdd(instanceId, kind, definitionId, tier, out binding))
        {
            return false;
        }
        // Stamping happens only after the registry has accepted the binding.
        item.Attributes.SetInt("runicmagic:schemaVersion", 1);
        item.Attributes.SetString("runicmagic:instanceId", instanceId);
        item.Attributes.SetInt("runicmagic:discoveryTier", tier);
        slot.MarkDirty();
        return true;
    }

    /// <summary>
    /// Recovers the exact ledger item if a process is interrupted after the stack metadata save but
    /// before the independent bindings save. The history key carries the instance id and its source
    /// id names the definition; no fallback path exists.
    /// </summary>
    private bool TryRecoverArtifactBindingFromKnowledge(
        IServerPlayer player,
        string instanceId,
        ArtifactBindingKind kind,
        int discoveryTier,
        out ArtifactBindingRecord? binding)
    {
        binding = null;
        string historyKey;
        DiscoverySourceKind expectedSource;
        // The history-key prefixes match those UseTome and UseFragment record, so only an item
        // that has already been read can be recovered.
        switch (kind)
        {
            case ArtifactBindingKind.AncientTome:
                historyKey = "artifact:tome:" + instanceId;
                expectedSource = DiscoverySourceKind.AncientTome;
                break;
            case ArtifactBindingKind.RunicFragment:
                historyKey = "artifact:fragment:" + instanceId;
                expectedSource = DiscoverySourceKind.RunicFragment;
                break;
            // Rune Lessons are authoritative from first use and are never made from missing item metadata.
            default:
                return false;
        }

        // The history entry must match the source kind and tier, and name a definition, before it
        // can recreate a binding.
        if (!knowledge.Store.Characters.TryGetValue(player.PlayerUID, out var character)
            || !character.DiscoveryHistory.TryGetValue(historyKey, out var history)
            || history.SourceKind != expectedSource
            || history.DiscoveryTier != discoveryTier
            || string.IsNullOrWhiteSpace(history.SourceId))
        {
            return false;
        }

        // The recovered binding keeps the original instance id, so the stamped stack resolves
        // normally on later uses.
        bool added = bindings.TryAdd(instanceId, kind, history.SourceId, discoveryTier, out binding);
        if (added)
        {
            api.Logger.Notification(
                "RunicMagic recovered {0} artifact binding {1} from persisted character discovery history.",
                kind,
                instanceId);
        }
        return added;
    }

    /// <summary>
    /// Prefers a positive stamped tier. Otherwise it reads "discoveryTier" from the item type's
    /// attributes, defaulting to 1; for example, an unstamped stack whose type sets no tier
    /// resolves to tier 1.
    /// </summary>
    private static int GetDiscoveryTier(ItemSlot slot)
    {
        var item = slot.Itemstack;
        if (item is null)
        {
            return 0;
        }

        int tier = item.Attributes.GetInt("runicmagic:discoveryTier", 0);
        return tier > 0 ? tier : item.Collectible.Attributes?["discoveryTier"].AsInt(1) ?? 1;
    }

    /// <summary>
    /// True if any of the four runicmagic binding keys exists, whatever its value; an empty slot
    /// gives false.
    /// </summary>
    private static bool HasAnyBindingAttribute(ItemSlot slot)
    {
        ItemStack? item = slot.Itemstack;
        return item is not null
            && (item.Attributes.HasAttribute("runicmagic:schemaVersion")
                || item.Attributes.HasAttribute("runicmagic:instanceId")
                || item.Attributes.HasAttribute("runicmagic:discoveryTier")
                || item.Attributes.HasAttribute("runicmagic:definitionId"));
    }

    /// <summary>
    /// Requires exactly one item of the expected class whose code is in the runicmagic domain with
    /// the exact path; a null code fails both comparisons.
    /// </summary>
    private static bool IsAuthoritativeHeldItem<TItem>(ItemSlot slot, string expectedPath)
        where TItem : Item
    {
        var stack = slot.Itemstack;
        return stack is not null
            && stack.StackSize == 1
            && stack.Collectible is TItem
            && string.Equals(stack.Collectible.Code?.Domain, "runicmagic", StringComparison.Ordinal)
            && string.Equals(stack.Collectible.Code?.Path, expectedPath, StringComparison.Ordinal);
    }

    /// <summary>
    /// Only a signed single parchment qualifies; the binding checks happen separately.
    /// </summary>
    private static bool IsAuthoritativeRuneLessonParchment(ItemSlot slot)
    {
        ItemStack? stack = slot.Itemstack;
        return stack is { StackSize: 1 }
            && RunicWrittenMediaRules.IsNativeParchment(stack)
            && stack.Attributes.GetString("signedby") is not null;
    }

    /// <summary>
    /// Every token must map back to a semantic, or the whole inscription is rejected. A rune
    /// repeated in the text is costed once because ids are deduplicated before known ones are
    /// filtered out.
    /// </summary>
    private string[] ResolveUnknownSemanticIds(string characterId, string inscriptionText)
    {
        return inscriptionText
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            // The selector wrote these tokens from the active catalog; a miss indicates corrupt
            // trusted preparation and must not fall back to a default or partially parsed definition.
            .Select(token => lexicon.TryGetSemantic(token, out var semanticId)
                ? semanticId
                : throw new InvalidOperationException($"Trusted artifact inscription lost world token '{token}'."))
            .Distinct(StringComparer.Ordinal)
            .Where(semanticId => !knowledge.HasEncountered(characterId, semanticId))
            .ToArray();
    }

    private static void NotifyDiscovery(IServerPlayer player, DiscoveryGrantResult discovery)
    {
        // Any status other than Applied is reported as a duplicate.
        Notify(player, discovery.Status == DiscoveryGrantStatus.Applied
            ? "discovery-status-new"
            : "discovery-status-duplicate");
    }

    /// <summary>
    /// The code is prefixed with the runicmagic domain, localized to the player's language, and
    /// sent as a notification in the general chat group.
    /// </summary>
    private static void Notify(IServerPlayer player, string langCode, params object[] args)
    {
        player.SendMessage(
            GlobalConstants.GeneralChatGroup,
            Lang.GetL(player.LanguageCode, "runicmagic:" + langCode, args),
            EnumChatType.Notification);
    }

    /// <summary>
    /// Given a tier and random source, returns a definition id, or null when none can be selected.
    /// </summary>
    private delegate string? DefinitionSelector(int tier, Random random);
}
