/*
 * Lets a server player turn flour into dough by holding right mouse with flour in the active
 * hotbar slot, paying 100 units of water or, if no water is taken, blood for each item. A 200 ms
 * tick listener watches the players; when a hold starts it sets a per-player flag, plays a sound
 * and schedules a callback after config.HoldDuration. If the button is still down when that
 * callback fires, it calls TransformFlourToDough. That method finds the dough item by rewriting
 * the flour code and tries liquid sources in a fixed order: hotbar water, container water, hotbar
 * blood, then container blood. It then swaps one flour for one dough with sound and particles. At
 * startup the config is read from a JSON file or written to one, and it can remove crafting-grid
 * recipes that yield dough.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using System.Text.Json;

public class ManualDough : ModSystem
{
    /// <summary>
    /// Null until StartServerSide runs; several methods dereference it without a check, so they
    /// must only be reached after startup.
    /// </summary>
    private ICoreServerAPI? sapi;
    /// <summary>
    /// World time in milliseconds of the last successful conversion; one value is shared by all
    /// players, so a conversion by one player starts the cooldown for everyone.
    /// </summary>
    private float lastConversionTime = 0;
    /// <summary>
    /// Starts as defaults so an absent or unreadable config file still leaves usable values;
    /// LoadConfig replaces it.
    /// </summary>
    private ManualDoughConfig config = new ManualDoughConfig();
    private string ConfigFilePath = string.Empty;
    /// <summary>
    /// Keyed by player UID and true while a hold callback is pending, so the 200 ms tick does not
    /// schedule a second callback for the same hold.
    /// </summary>
    private readonly Dictionary<string, bool> isConvertingMap = new Dictionary<string, bool>();

    /// <summary>
    /// Static templates built once in StartServerSide; MinPos is overwritten before each spawn, so
    /// every spawn reuses one mutable object.
    /// </summary>
    private static SimpleParticleProperties? doughParticles;
    private static SimpleParticleProperties? bloodDoughParticles;

    public override void StartServerSide(ICoreServerAPI api)
    {
        this.sapi = api;
        // GetOrCreateDataPath creates the ModConfig folder in the game's data directory if it is
        // missing.
        ConfigFilePath = Path.Combine(api.GetOrCreateDataPath("ModConfig"), "ManualDoughConfig.json");
        // Must run before the recipe check below, which reads DisableDoughRecipes from the loaded
        // config.
        LoadConfig();
        if (config.DisableDoughRecipes)
        {
            RemoveDoughRecipes();
        }
        // The interval is in milliseconds, so OnGameTick runs about five times a second.
        sapi.Event.RegisterGameTickListener(OnGameTick, 200);
        // Velocity spans -0.75 to 0.75 on x and z and 0 to 0.5 upward, so particles burst outward
        // and up; the trailing numbers set life length, gravity and min and max size.
        doughParticles = new SimpleParticleProperties(
            10, 15,
            ColorUtil.ToRgba(150, 150, 200, 220),
            new Vec3d(), new Vec3d(),
            new Vec3f(-0.75f, 0, -0.75f),
            new Vec3f(0.75f, 0.5f, 0.75f),
            0.1f, 0.1f, 0.5f, 1, EnumParticleModel.Cube
        );
        // Adds a random offset of up to 0.5 on x and z and 0.2 on y to MinPos, spreading the burst
        // around the spawn point.
        doughParticles.AddPos = new Vec3d(0.5, 0.2f, 0.5);
        // A negative linear evolve shrinks each particle over its life.
        doughParticles.SizeEvolve = new EvolvingNatFloat(EnumTransformFunction.LINEAR, -0.5f);
        // Adds up to 10 extra particles at random on top of the base quantity.
        doughParticles.AddQuantity = 10;
        doughParticles.ShouldDieInLiquid = true;
        doughParticles.ShouldSwimOnLiquid = true;
        // Overrides the gravity passed to the constructor, and the next line does the same for
        // life length.
        doughParticles.GravityEffect = 1.5f;
        doughParticles.LifeLength = 2;
        //red
        bloodDoughParticles = new SimpleParticleProperties(
            10, 15,
            ColorUtil.ToRgba(150, 255, 0, 0),
            new Vec3d(), new Vec3d(),
            new Vec3f(-0.75f, 0, -0.75f),
            new Vec3f(0.75f, 0.5f, 0.75f),
            0.1f, 0.1f, 0.5f, 1, EnumParticleModel.Cube
        );
        // Settings from here down mirror the dough particles exactly, so the two bursts differ
        // only in color.
        bloodDoughParticles.AddPos = new Vec3d(0.5, 0.2f, 0.5);
        bloodDoughParticles.SizeEvolve = new EvolvingNatFloat(EnumTransformFunction.LINEAR, -0.5f);
        bloodDoughParticles.AddQuantity = 10;
        bloodDoughParticles.ShouldDieInLiquid = true;
        bloodDoughParticles.ShouldSwimOnLiquid = true;
        bloodDoughParticles.GravityEffect = 1.5f;
        bloodDoughParticles.LifeLength = 2;
    }

    /// <summary>
    /// A parse error only logs a warning and keeps whatever config already held, which at startup
    /// is the defaults.
    /// </summary>
    private void LoadConfig()
    {
        if (!string.IsNullOrEmpty(ConfigFilePath) && File.Exists(ConfigFilePath))
        {
            try
            {
                var jsonContent = File.ReadAllText(ConfigFilePath);
                // Deserialize returns null for a file that holds only null, so the fallback keeps
                // config non-null.
                config = JsonSerializer.Deserialize<ManualDoughConfig>(jsonContent) ?? new ManualDoughConfig();
            }
            catch (Exception ex)
            {
                sapi?.World.Logger?.Warning($"Could not load config file, using default values. Error: {ex.Message}");
            }
        }
        else
        {
            // When there is no file, the current defaults are written out so the user has a file
            // to edit.
            SaveConfig();
        }
    }

    private void SaveConfig()
    {
        if (string.IsNullOrEmpty(ConfigFilePath))
        {
            return;
        }
        try
        {
            var json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
        // Any I/O or serializer error here falls to the catch below and is only logged.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath) ?? string.Empty);
            File.WriteAllText(ConfigFilePath, json);
        }
        catch (Exception ex)
        {
            sapi?.World.Logger.Error($"Could not save config file: {ex.Message}");
        }
    }

    /// <summary>
    /// Removes every grid recipe whose resolved output code path contains "dough", which also
    /// matches other items that have that word in their path.
    /// </summary>
    private void RemoveDoughRecipes()
    {
        var recipesToRemove = new List<GridRecipe>();
        // Matches are collected first because removing from the list inside this foreach would
        // throw.
        foreach (var recipe in sapi.World.GridRecipes)
        {
            // A recipe whose output was never resolved yields null here and is kept.
            if (recipe.Output.ResolvedItemStack?.Collectible?.Code?.Path?.Contains("dough") == true)
            {
                recipesToRemove.Add(recipe);
                sapi.World.Logger.Event("Dough recipe '{0}' marked for removal due to configuration.", recipe.Output.ResolvedItemStack.Collectible.Code.Path);
            }
        }
        foreach (var recipe in recipesToRemove)
        {
            sapi.World.GridRecipes.Remove(recipe);
        }
    }

    /// <summary>
    /// Only starts holds; the conversion itself runs in the scheduled callback.
    /// </summary>
    private void OnGameTick(float dt)
    {
        if (sapi == null)
        {
            return;
        }
        foreach (var player in sapi.World.AllPlayers)
        {
            if (player is IServerPlayer byPlayer)
            {
                var activeSlot = byPlayer.InventoryManager?.ActiveHotbarSlot;
                // Matching is by substring, so any item whose path contains "flour" qualifies;
                // whether a matching dough exists is checked later.
                if (activeSlot?.Itemstack?.Collectible?.Code?.Path?.Contains("flour") == true)
                {
                    string? playerUID = byPlayer.PlayerUID;
                    if (string.IsNullOrEmpty(playerUID))
                    {
                        continue;
                    }
                    // The first time a player is seen, the flag is seeded as false so the indexer
                    // read below cannot throw.
                    if (!isConvertingMap.TryGetValue(playerUID, out bool converting))
                    {
                        isConvertingMap[playerUID] = false;
                    }
                    if (byPlayer.Entity?.Controls?.RightMouseDown == true)
                    {
                        // While a callback is pending the flag stays true, so later ticks of the
                        // same hold do nothing.
                        if (!isConvertingMap[playerUID])
                        {
                            // Start Sound
                            sapi.World.PlaySoundAt(new AssetLocation("sounds/effect/squish1.ogg"), byPlayer.Entity.Pos.X, byPlayer.Entity.Pos.Y, byPlayer.Entity.Pos.Z, null, true, 32);
                            isConvertingMap[playerUID] = true;
                            // Competing Hold duration
                            sapi.World.RegisterCallback((elapsed) =>
                            {
                                // Runs once, config.HoldDuration milliseconds later; activeSlot is
                                // the slot captured when the hold began and is not looked up
                                // again.
                                if (byPlayer.Entity == null) return; // Add null check for safety
                                if (byPlayer.Entity?.Controls?.RightMouseDown == true)
                                {
                                    // Check if the player is looking at a water block or a block containing a water source
                                    bool isLookingAtWaterSource = IsLookingAtWater(byPlayer);
                                    // Check if the player is looking at a barrel
                                    bool isLookingAtBarrel = IsLookingAtBarrelWithWater(byPlayer);
                                    // Both checks are made against the block selection at callback
                                    // time, not at the start of the hold.
                                    TransformFlourToDough(byPlayer, activeSlot, isLookingAtWaterSource, isLookingAtBarrel);
                                }
                                // Reset the conversion flag after the action is complete
                                isConvertingMap[playerUID] = false;
                            }, config.HoldDuration);
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// The second lookup steps one block out from the selected face, so water lying in front of the
    /// clicked face also counts.
    /// </summary>
    private bool IsLookingAtWater(IServerPlayer player)
    {
        var world = sapi.World;
        var blockSel = player.CurrentBlockSelection;
        if (blockSel == null) return false;
        // Check the block the player is looking at
        var lookingAtBlock = world.BlockAccessor.GetBlock(blockSel.Position);
        if (lookingAtBlock?.Code?.Path?.Contains("water") == true)
        {
            return true;
        }
        // Check the adjacent block in the direction the player is facing
        var adjacentBlock = world.BlockAccessor.GetBlock(blockSel.Position.AddCopy(blockSel.Face));
        if (adjacentBlock?.Code?.Path?.Contains("water") == true)
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// Any block entity implementing IBlockEntityContainer qualifies, and any amount of
    /// waterportion counts; the 100-unit check happens on consumption.
    /// </summary>
    private bool IsLookingAtBarrelWithWater(IServerPlayer player)
    {
        var blockSel = player.CurrentBlockSelection;
        if (blockSel == null) return false;
        // Check if the player is looking at a barrel
        var barrelBlockEntity = sapi.World.BlockAccessor.GetBlockEntity(blockSel.Position);
        if (barrelBlockEntity is IBlockEntityContainer container)
        {
            foreach (var slot in container.Inventory)
            {
                if (slot.Itemstack?.Collectible?.Code?.Path?.Contains("waterportion") == true)
                {
                    return true;
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Order is cooldown, dough lookup, then liquid, so nothing is consumed when this flour has no
    /// matching dough item.
    /// </summary>
    private void TransformFlourToDough(IServerPlayer player, ItemSlot flourSlot, bool isLookingAtWaterSource, bool isLookingAtBarrel)
    {
        if (flourSlot?.Itemstack == null || sapi == null) return;
        // With CooldownDuration 500 and a last conversion at 10000, a call at 10400 gives 400 <
        // 500 and returns early.
        if (sapi.World.ElapsedMilliseconds - lastConversionTime < config.CooldownDuration) return;
        string? flourPath = flourSlot.Itemstack.Collectible?.Code?.Path;
        if (string.IsNullOrEmpty(flourPath)) return;
        // Mapping of flour variants to dough variants
        string doughPath = flourPath.Replace("flour", "dough");
        var doughCode = new AssetLocation(flourSlot.Itemstack.Collectible.Code.Domain, doughPath);
        var doughItem = sapi.World.GetItem(doughCode);
        if (doughItem == null) return;
        // Try to consume water from hotbar or source
        bool waterConsumed = TryConsumeWaterFromHotbar(player);
        // TryConsumeWaterFromSource only acts on containers, so isLookingAtWaterSource alone never
        // supplies water here.
        if (!waterConsumed && (isLookingAtWaterSource || isLookingAtBarrel))
        {
            waterConsumed = TryConsumeWaterFromSource(player, isLookingAtBarrel);
        }
        // Blood will yield blood-dough: butchering:blooddough-<veariant>
        string variant = flourPath;
        // Strips the flour word to get the bare variant: flour-rye becomes rye and is looked up as
        // butchering:blooddough-rye.
        if (variant.Contains(":")) variant = variant.Split(':')[1];
        variant = variant.Replace("flour-", "");
        variant = variant.Replace("-flour", "");
        variant = variant.Replace("flour", "");
        variant = variant.Trim('-');
        string bloodDoughCodePath = $"butchering:blooddough-{variant}";
        // A null result disables every blood path below, so without that item blood is never
        // consumed.
        var bloodDoughItem = sapi.World.GetItem(new AssetLocation(bloodDoughCodePath));
        bool bloodConsumed = false;
        // Blood is tried only when no water was taken, so water wins whenever both are available.
        if (!waterConsumed && bloodDoughItem != null)
        {
            bloodConsumed = TryConsumeBloodFromHotbar(player);
        }
        bool isLookingAtBarrelWithBlood = IsLookingAtBarrelWithBlood(player);
        if (!waterConsumed && !bloodConsumed && isLookingAtBarrelWithBlood && bloodDoughItem != null)
        {
            bloodConsumed = TryConsumeBloodFromSource(player, isLookingAtBarrelWithBlood);
        }
        // Without liquid there is no conversion; the flour stays and the cooldown is not
        // restarted.
        if (!waterConsumed && !bloodConsumed)
        {
            return;
        }
        // Only convert if water or blood was actually consumed
        if (waterConsumed)
        {
            // Liquid is already used up at this point; if flour cannot be taken, the liquid is
            // not returned and the cooldown is not restarted. Dough that does not fit is dropped.
            if (flourSlot.TakeOut(1) != null)
            {
                var giveStack = new ItemStack(doughItem, 1);
                if (player.InventoryManager?.TryGiveItemstack(giveStack, false) != true)
                {
                    // If the dough cannot go into the inventory, it is dropped at the player's
                    // position instead.
                    sapi.World.SpawnItemEntity(giveStack, player.Entity.Pos.XYZ);
                }
                sapi.World.PlaySoundAt(new AssetLocation("sounds/effect/squish2.ogg"), player.Entity.Pos.X, player.Entity.Pos.Y, player.Entity.Pos.Z, null, true, 32);
                SpawnDoughParticles(new Vec3d(player.Entity.Pos.X, player.Entity.Pos.Y, player.Entity.Pos.Z));
                flourSlot.MarkDirty();
                // The cooldown restarts only after a flour was actually taken.
                lastConversionTime = sapi.World.ElapsedMilliseconds;
            }
        }
        else if (bloodConsumed)
        {
            // Blood is only consumed when the blood dough item exists.
            if (bloodDoughItem == null) return;
            if (flourSlot.TakeOut(1) != null)
            {
                var giveStack = new ItemStack(bloodDoughItem, 1);
                if (player.InventoryManager?.TryGiveItemstack(giveStack, false) != true)
                {
                    sapi.World.SpawnItemEntity(giveStack, player.Entity.Pos.XYZ);
                }
                sapi.World.PlaySoundAt(new AssetLocation("sounds/effect/squish2.ogg"), player.Entity.Pos.X, player.Entity.Pos.Y, player.Entity.Pos.Z, null, true, 32);
                SpawnBloodDoughParticles(new Vec3d(player.Entity.Pos.X, player.Entity.Pos.Y, player.Entity.Pos.Z));
                flourSlot.MarkDirty();
                lastConversionTime = sapi.World.ElapsedMilliseconds;
            }
        }
    }
    /// <summary>
    /// Scans hotbar slots in order for an item with a contents tree holding exactly one
    /// waterportion stack of at least 100 units, and removes 100 from the first one found.
    /// </summary>
    private bool TryConsumeWaterFromHotbar(IServerPlayer player)
    {
        var hotbarInventory = player?.InventoryManager?.GetHotbarInventory();
        if (hotbarInventory == null) return false;
        for (int i = 0; i < hotbarInventory.Count; i++)
        {
            var slot = hotbarInventory[i];
            var codePath = slot?.Itemstack?.Collectible?.Code?.Path;
            // Stacks whose path contains -meal are never drained, even if they carry contents.
            if (!string.IsNullOrEmpty(codePath) && codePath.Contains("-meal"))
            {
                continue;
            }
            // Check if the item contains water (use waterportion-100 for consumption)
            if (slot?.Itemstack?.Attributes?.HasAttribute("contents") == true)
            {
                // "contents" is a Attribute, not necessarily a TreeAttribute
                var contentsAttr = slot.Itemstack.Attributes["contents"] as ITreeAttribute;
                // Only a concrete TreeAttribute is enumerated; anything else leaves this slot
                // untouched.
                if (contentsAttr is TreeAttribute contents)
                {
                    string? key = null;
                    ItemStack? stack = null;
                    int count = 0;
                    // Counts non-null stacks and stops at the second one; the check below then
                    // skips the slot, so mixed contents are never touched.
                    foreach (var kvp in contents)
                    {
                        if (kvp.Value is ItemstackAttribute itemAttr)
                        {
                            if (itemAttr.value == null) continue; // Skip null stacks
                            count++;
                            if (count > 1)
                            {
                                // More than one non-null ItemStack found, skip this slot
                                break;
                            }
                            key = kvp.Key;
                            stack = itemAttr.value;
                        }
                    }
                    // If more than one ItemStack or none found, skip this slot
                    if (count != 1 || key == null || stack == null)
                    {
                        continue;
                    }
                    // The full code includes the domain, such as game:waterportion, so the
                    // EndsWith test accepts water from any domain.
                    var code = stack.Collectible?.Code?.ToString() ?? "unknown";
                    // Accept both butchering:waterportion and repoman:waterportion
                    if (code == "waterportion" || code.EndsWith(":waterportion"))
                    {
                        // Partial portions are not used: 250 drops to 150, 100 drops to 0 and its
                        // key is removed, and 99 is skipped so the scan moves on.
                        if (stack.StackSize >= 100)
                        {
                            stack.StackSize -= 100;
                            if (stack.StackSize == 0)
                            {
                                contents.RemoveAttribute(key);
                            }
                            // Marks the slot changed so the new amount reaches the client.
                            slot.MarkDirty();
                            return true;
                        }
                    }
                }
            }
        }
        return false;
    }
    private bool TryConsumeWaterFromSource(IServerPlayer player, bool isLookingAtBarrel)
    {
        if (isLookingAtBarrel)
        {
            return TryConsumeWaterFromContainer(player);
        }
        return false;
    }
    /// <summary>
    /// Takes 100 units from the first slot whose path contains waterportion and holds at least 100;
    /// a smaller stack is passed over in favor of later slots.
    /// </summary>
    private bool TryConsumeWaterFromContainer(IServerPlayer player)
    {
        var blockSel = player.CurrentBlockSelection;
        if (blockSel != null)
        {
            var be = sapi.World.BlockAccessor.GetBlockEntity(blockSel.Position);
            if (be is IBlockEntityContainer container)
            {
                for (int i = 0; i < container.Inventory.Count; i++)
                {
                    var slot = container.Inventory[i];
                    if (slot?.Itemstack?.Collectible?.Code?.Path?.Contains("waterportion") == true)
                    {
                        var stack = slot.Itemstack;
                        if (stack.StackSize >= 100)
                        {
                            stack.StackSize -= 100;
                            if (stack.StackSize == 0)
                            {
                                // An emptied slot is cleared instead of being left as a zero-size
                                // stack.
                                slot.Itemstack = null;
                            }
                            // The true argument also asks the client to redraw the block.
                            be.MarkDirty(true);
                            return true;
                        }
                    }
                }
            }
        }
        return false;
    }
    private void SpawnDoughParticles(Vec3d pos)
    {
        // Places the burst one block above the player's position, and AddPos spreads it from
        // there.
        doughParticles?.MinPos.Set(pos.X, pos.Y + 1, pos.Z);
        sapi?.World.SpawnParticles(doughParticles);
    }
    /// <summary>
    /// Same scan as TryConsumeWaterFromHotbar, but for a single bloodportion stack.
    /// </summary>
    private bool TryConsumeBloodFromHotbar(IServerPlayer player)
    {
        var hotbarInventory = player?.InventoryManager?.GetHotbarInventory();
        if (hotbarInventory == null) return false;
        for (int i = 0; i < hotbarInventory.Count; i++)
        {
            var slot = hotbarInventory[i];
            var codePath = slot?.Itemstack?.Collectible?.Code?.Path;
            if (!string.IsNullOrEmpty(codePath) && codePath.Contains("-meal"))
            {
                continue;
            }
            // Check if the item contains blood (use bloodportion-100 for consumption)
            if (slot?.Itemstack?.Attributes?.HasAttribute("contents") == true)
            {
                var contentsAttr = slot.Itemstack.Attributes["contents"] as ITreeAttribute;
                if (contentsAttr is TreeAttribute contents)
                {
                    string? key = null;
                    ItemStack? stack = null;
                    int count = 0;
                    foreach (var kvp in contents)
                    {
                        if (kvp.Value is ItemstackAttribute itemAttr)
                        {
                            if (itemAttr.value == null) continue;
                            count++;
                            if (count > 1) break;
                            key = kvp.Key;
                            stack = itemAttr.value;
                        }
                    }
                    if (count != 1 || key == null || stack == null)
                    {
                        continue;
                    }
                    var code = stack.Collectible?.Code?.ToString() ?? "unknown";
                    // Accept both butchering:bloodportion and repoman:bloodportion
                    if (code == "butchering:bloodportion" || code.EndsWith(":bloodportion"))
                    {
                        if (stack.StackSize >= 100)
                        {
                            stack.StackSize -= 100;
                            if (stack.StackSize == 0)
                            {
                                contents.RemoveAttribute(key);
                            }
                            slot.MarkDirty();
                            return true;
                        }
                    }
                }
            }
        }
        return false;
    }
    private bool TryConsumeBloodFromSource(IServerPlayer player, bool isLookingAtBarrel)
    {
        if (isLookingAtBarrel)
        {
            return TryConsumeBloodFromContainer(player);
        }
        return false;
    }
    /// <summary>
    /// Same as TryConsumeWaterFromContainer, but for bloodportion.
    /// </summary>
    private bool TryConsumeBloodFromContainer(IServerPlayer player)
    {
        var blockSel = player.CurrentBlockSelection;
        if (blockSel != null)
        {
            var be = sapi.World.BlockAccessor.GetBlockEntity(blockSel.Position);
            if (be is IBlockEntityContainer container)
            {
                for (int i = 0; i < container.Inventory.Count; i++)
                {
                    var slot = container.Inventory[i];
                    if (slot?.Itemstack?.Collectible?.Code?.Path?.Contains("bloodportion") == true)
                    {
                        var stack = slot.Itemstack;
                        if (stack.StackSize >= 100)
                        {
                            stack.StackSize -= 100;
                            if (stack.StackSize == 0)
                            {
                                slot.Itemstack = null;
                            }
                            be.MarkDirty(true);
                            return true;
                        }
                    }
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Same check as IsLookingAtBarrelWithWater, but for bloodportion; any container block entity
    /// counts.
    /// </summary>
    private bool IsLookingAtBarrelWithBlood(IServerPlayer player)
    {
        var blockSel = player.CurrentBlockSelection;
        if (blockSel == null) return false;
        // Check if the player is looking at a barrel
        var barrelBlockEntity = sapi.World.BlockAccessor.GetBlockEntity(blockSel.Position);
        if (barrelBlockEntity is IBlockEntityContainer container)
        {
            foreach (var slot in container.Inventory)
            {
                if (slot.Itemstack?.Collectible?.Code?.Path?.Contains("bloodportion") == true)
                {
                    return true;
                }
            }
        }
        return false;
    }
    private void SpawnBloodDoughParticles(Vec3d pos)
    {
        // Covers a call made before StartServerSide has built the template.
        if (bloodDoughParticles == null) return;
        bloodDoughParticles.MinPos.Set(pos.X, pos.Y + 1, pos.Z);
        sapi?.World.SpawnParticles(bloodDoughParticles);
    }
}
