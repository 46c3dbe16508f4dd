/*
 * Moves the block info HUD down to make room for the compass by rewriting the game's
 * ComposeBlockInfoHud with a Harmony transpiler. Patcher computes the offset into a static field
 * and applies the patch. The transpiler, which Harmony calls statically, reads that field and
 * bakes it into the method as a constant. Because the constant is fixed at patch time, each offset
 * change needs an unpatch and repatch. If another Harmony owner already patches that method,
 * patching is turned off for the rest of the process.
 */
using System.Linq;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;

namespace MinimalCompass;

internal class Patcher : System.IDisposable
{
    public static readonly double          yOffsetBase       = 71.0d;
    /// <summary>
    /// Static so the static transpiler can read it; only its value at the moment of patching takes
    /// effect.
    /// </summary>
    public static          double          yOffset           = yOffsetBase;
    private ICoreClientAPI?                capi;
    private readonly Harmony               harmony;
    private readonly string                id;
    static                 bool            canPatch          = true;

    public Patcher(ICoreClientAPI capi, string id, double yOffset_, ref bool _canPatch, bool bypassHudCheck, bool ignoreHudWarnings)
    {
        this.capi                 = capi;
        this.id                   = id;
        // The constructor adds the full base with no icon scale; UpdateTextAndBlockInfo repatches
        // with the scaled value right after construction.
        yOffset                   = yOffset_ + yOffsetBase;
        
        harmony       = new Harmony(id);
        
        var found     = Harmony.GetAllPatchedMethods()
            .Where(m => m.Name == "ComposeBlockInfoHud");

        if (found.Any() && PatchedBySomeoneElse(found.First()))
        {
            canPatch =  false;
            _canPatch = false;
            
            if (!ignoreHudWarnings)
            {
                if (!bypassHudCheck)
                    capi.ShowChatMessage("[minimal compass] another mod is controlling the block info hud, compass will only be shown when hud is hidden (you can override this with 'bypassHudCheck' or in settings if you have ConfigLib)");
                else
                    capi.ShowChatMessage("[minimal compass] another mod is controlling the block info hud, there may ve visual clashes");

                capi.ShowChatMessage("[minimal compass] you can disable these warnings by setting 'ignoreHudWarnings' or in the settings menu if you have ConfigLib");
            }
            
            return;
        }

        // Removing this id's patches before PatchAll keeps the transpiler from being applied twice
        // to the method.
        if (Harmony.HasAnyPatches(id))
        {
            harmony.UnpatchAll(id);
        }
        
        if (!Harmony.HasAnyPatches(id))
        {
            harmony.PatchAll();
        }
    }

    public void RepatchOffset(double yOffset_, float iconScale = 1.0f)
    {
        if (!canPatch)
        {
            return;
        }
        
        // Icon scale shrinks or grows the base part: a margin of 20 at scale 1.0 gives 20 + 71 ×
        // 0.75 = 73.25, and at scale 1.5 it gives 20 + 79.875 = 99.875.
        yOffset                   = yOffset_ + (yOffsetBase * (iconScale * 0.75));
        
        if (Harmony.HasAnyPatches(id))
        {
            harmony.UnpatchAll(id);
        }
        
        if (!Harmony.HasAnyPatches(id))
        {
            harmony.PatchAll();
        }
    }

    private bool PatchedBySomeoneElse(System.Reflection.MethodBase method)
    {
        // Get all the patches applied to this method
        Patches patches           = Harmony.GetPatchInfo(method);
        return patches.Owners.Where(o => o != id).Any();
    }

    public void Dispose()
    {
        harmony.UnpatchAll(id);
    }
}

[HarmonyPatch(typeof(HudElementBlockAndEntityInfo), "ComposeBlockInfoHud")]
class HudInfoTopMargin
{
    /// <summary>
    /// Priority.Last orders this transpiler after other transpilers on the method. Every load of a
    /// static field named DialogToScreenPadding becomes a load of the current yOffset constant.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    public static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
    {
        var codes = new System.Collections.Generic.List<HarmonyLib.CodeInstruction>(instructions);

        for (int i = 0; i < codes.Count; i++)
        {
            if (codes[i].opcode == System.Reflection.Emit.OpCodes.Ldsfld)
            {
                var field = codes[i].operand as System.Reflection.FieldInfo;
                if (field != null && field.Name == "DialogToScreenPadding")
                {
                    codes[i] = new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldc_R8, Patcher.yOffset);
                }
            }
        }
        return codes;
    }
}
