/*
 * Holds the pixel rectangles for footprint sprites in a high-resolution and a low-resolution
 * table, along with the image size for each mod key, and builds them lazily on the first lookup.
 * GetDict calls InitDict, which seeds the built-in entries and then runs the callbacks queued by
 * AddPostInitMethod, so those callbacks are where the Register methods belong. GetInitTextureIndex
 * picks a random variant when a footprint is created, and GetCoords later resolves that variant to
 * a rectangle. NormalizeUV turns a rectangle into 0-1 UVs using sizes from GetImageDimension.
 * Dispose resets everything, so the next lookup rebuilds from scratch.
 */
using Footprints.src.utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Vintagestory.API.Common;
namespace Footprints.src.managers.rendering;

public class UVCoordStorage
{
    /// <summary>
    /// Shared by every GetInitTextureIndex call to pick a variant.
    /// </summary>
    private static Random random = new Random();
    /// <summary>
    /// Callbacks run at the end of each InitDict. AddPostInitMethod grows this by copying into a
    /// new array, and Dispose empties it.
    /// </summary>
    private static Action[] postInitMethods = [];
    /// <summary>
    /// Per-texture lists of pixel rectangles laid out as X, Y offset, then Z width and W height,
    /// which is how NormalizeUV reads them. Each list entry is one variant. The field is null until
    /// the first GetDict call and again after Dispose.
    /// </summary>
    private static Dictionary<EPrintTexture, List<Vector4>>? uvCoordsDictionary_high;
    private static Dictionary<EPrintTexture, List<Vector4>>? uvCoordsDictionary_low;
    /// <summary>
    /// Image size in pixels per mod key, with 'default' used for built-in textures. InitDict
    /// replaces both maps, so sizes registered before the first lookup are lost.
    /// </summary>
    private static Dictionary<string, Vector2> imageSizePerModId_low = new Dictionary<string, Vector2>();
    private static Dictionary<string, Vector2> imageSizePerModId_high = new Dictionary<string, Vector2>();


    /// <summary>
    /// Rebuilds every table from scratch, discarding anything registered earlier, then runs the
    /// post-init callbacks so they can add or override entries.
    /// </summary>
    private static void InitDict()
    {
        uvCoordsDictionary_high = new Dictionary<EPrintTexture, List<Vector4>>();
        uvCoordsDictionary_low = new Dictionary<EPrintTexture, List<Vector4>>();
        imageSizePerModId_low = new Dictionary<string, Vector2>();
        imageSizePerModId_high = new Dictionary<string, Vector2>();
        // The built-in rectangles below index into images of these sizes: 16x33 pixels at low
        // resolution and 41x54 at high.
        imageSizePerModId_low.TryAdd("default", new Vector2(16f, 33f));
        imageSizePerModId_high.TryAdd("default", new Vector2(41f, 54f));
        // Bear has two variants, so GetInitTextureIndex returns 0 or 1 for it at high resolution.
        uvCoordsDictionary_high[EPrintTexture.bear] = new List<Vector4>
        {
            new Vector4(0, 0, 15, 15),
            new Vector4(15, 0, 14, 16)
        };
        uvCoordsDictionary_high[EPrintTexture.chicken] = new List<Vector4> { new Vector4(19, 41, 9, 10) };
        uvCoordsDictionary_high[EPrintTexture.deer] = new List<Vector4>
        {
            new Vector4(0, 26, 5, 7)
        };
        uvCoordsDictionary_high[EPrintTexture.fox] = new List<Vector4> { new Vector4(10, 15, 7, 6) };
        uvCoordsDictionary_high[EPrintTexture.elk] = new List<Vector4> { new Vector4(19, 31, 7, 10) };
        uvCoordsDictionary_high[EPrintTexture.gazelle] = new List<Vector4> { new Vector4(0, 34, 5, 6) };
        uvCoordsDictionary_high[EPrintTexture.goat] = new List<Vector4> { new Vector4(5, 33, 5, 7) };
        // Hare has variants (18,16,5,5) and (24,16,5,12), so the random pick at creation can give
        // hare footprints of different heights.
        uvCoordsDictionary_high[EPrintTexture.hare] = new List<Vector4> { new Vector4(18, 16, 5, 5), new Vector4(24, 16, 5, 12) };
        uvCoordsDictionary_high[EPrintTexture.hyena] = new List<Vector4> { new Vector4(10, 40, 9, 9) };
        uvCoordsDictionary_high[EPrintTexture.moose] = new List<Vector4> { new Vector4(0, 41, 9, 13) };
        uvCoordsDictionary_high[EPrintTexture.pig] = new List<Vector4> { new Vector4(5, 26, 5, 6) };
        uvCoordsDictionary_high[EPrintTexture.raccoon] = new List<Vector4>
        {
            new Vector4(10, 21, 7, 7),
            new Vector4(17, 21, 7, 10)
        };
        uvCoordsDictionary_high[EPrintTexture.sheep] = new List<Vector4> { new Vector4(10, 49, 5, 5) };
        uvCoordsDictionary_high[EPrintTexture.wolf] = new List<Vector4> { new Vector4(0, 15, 10, 10) };
        uvCoordsDictionary_high[EPrintTexture.bowtorn] = new List<Vector4> { new Vector4(29, 0, 12, 12) };
        uvCoordsDictionary_high[EPrintTexture.drifter] = new List<Vector4> { new Vector4(29, 12, 12, 12) };
        uvCoordsDictionary_high[EPrintTexture.locust] = new List<Vector4> { new Vector4(29, 24, 12, 12) };
        uvCoordsDictionary_high[EPrintTexture.shiver] = new List<Vector4> { new Vector4(30, 35, 11, 11) };
        uvCoordsDictionary_high[EPrintTexture.player] = new List<Vector4> { new Vector4(10, 31, 8, 8) };
        // Fallback maps to a zero-size rectangle.
        uvCoordsDictionary_high[EPrintTexture.fallback] = new List<Vector4> { new Vector4(0, 0, 0, 0) };
        // The low table keeps one rectangle per texture, and several animals share one: deer, elk,
        // gazelle, goat, moose, pig and sheep all use (1,15,5,6).
        uvCoordsDictionary_low[EPrintTexture.bear] = new List<Vector4> { new Vector4(8, 0, 9, 8) };
        uvCoordsDictionary_low[EPrintTexture.chicken] = new List<Vector4> { new Vector4(0, 8, 7, 7) };
        uvCoordsDictionary_low[EPrintTexture.deer] = new List<Vector4> { new Vector4(1, 15, 5, 6) };
        uvCoordsDictionary_low[EPrintTexture.fox] = new List<Vector4> { new Vector4(9, 8, 7, 6) };
        uvCoordsDictionary_low[EPrintTexture.elk] = new List<Vector4> { new Vector4(1, 15, 5, 6) };
        uvCoordsDictionary_low[EPrintTexture.gazelle] = new List<Vector4> { new Vector4(1, 15, 5, 6) };
        uvCoordsDictionary_low[EPrintTexture.goat] = new List<Vector4> { new Vector4(1, 15, 5, 6) };
        uvCoordsDictionary_low[EPrintTexture.hare] = new List<Vector4> { new Vector4(10, 14, 5, 5) };
        uvCoordsDictionary_low[EPrintTexture.hyena] = new List<Vector4> { new Vector4(9, 8, 7, 6) };
        uvCoordsDictionary_low[EPrintTexture.moose] = new List<Vector4> { new Vector4(1, 15, 5, 6) };
        uvCoordsDictionary_low[EPrintTexture.pig] = new List<Vector4> { new Vector4(1, 15, 5, 6) };
        uvCoordsDictionary_low[EPrintTexture.raccoon] = new List<Vector4> { new Vector4(10, 14, 5, 5) };
        uvCoordsDictionary_low[EPrintTexture.sheep] = new List<Vector4> { new Vector4(1, 15, 5, 6) };
        uvCoordsDictionary_low[EPrintTexture.wolf] = new List<Vector4> { new Vector4(9, 8, 7, 6) };
        uvCoordsDictionary_low[EPrintTexture.bowtorn] = new List<Vector4> { new Vector4(0, 21, 7, 8) };
        uvCoordsDictionary_low[EPrintTexture.drifter] = new List<Vector4> { new Vector4(7, 19, 7, 7) };
        uvCoordsDictionary_low[EPrintTexture.locust] = new List<Vector4> { new Vector4(11, 26, 4, 7) };
        uvCoordsDictionary_low[EPrintTexture.shiver] = new List<Vector4> { new Vector4(7, 26, 4, 7) };
        uvCoordsDictionary_low[EPrintTexture.player] = new List<Vector4> { new Vector4(0, 0, 8, 8) };
        uvCoordsDictionary_low[EPrintTexture.fallback] = new List<Vector4> { new Vector4(0, 0, 0, 0) };
        // Runs after the built-ins so callbacks can override or extend them.
        postInit();
    }

    private static void postInit()
    {
        foreach (Action method in postInitMethods)
        {
            method();
        }
    }

    /// <summary>
    /// A callback only takes effect on the next InitDict, so one added after the tables are built
    /// waits for a rebuild. Dispose drops every callback, so they must be added again after it.
    /// </summary>
    public static void AddPostInitMethod(Action method)
    {
        List<Action> methods = postInitMethods.ToList();
        methods.Add(method);
        postInitMethods = methods.ToArray();
    }

    /// <summary>
    /// Register a new texture UV in the dictionary for high res
    /// </summary>
    /// <param name="texture"></param>
    /// <param name="coords"></param>
    internal static void RegisterPrintTexture_High(EPrintTexture texture, List<Vector4> coords)
    {
        // Needs the table to exist, which it does inside a post-init callback. A later InitDict
        // replaces whatever was set here.
        uvCoordsDictionary_high[texture] = coords;
    }

    /// <summary>
    /// Register a new texture UV in the dictionary for low res
    /// </summary>
    /// <param name="texture"></param>
    /// <param name="coords"></param>
    internal static void RegisterPrintTexture_Low(EPrintTexture texture, List<Vector4> coords)
    {
        uvCoordsDictionary_low[texture] = coords;
    }

    /// <summary>
    /// Register a new mod image size in the dictionary for high res
    /// </summary>
    /// <param name="modId"></param>
    /// <param name="dimension"></param>
    internal static void RegisterImageSize_High(string modId, Vector2 dimension)
    {
        // Unlike the UV tables these maps always exist, but InitDict replaces them, so a size set
        // before the first lookup is discarded.
        imageSizePerModId_high[modId] = dimension;
    }

    /// <summary>
    /// Register a new mod image size in the dictionary for low res
    /// </summary>
    /// <param name="modId"></param>
    /// <param name="dimension"></param>
    internal static void RegisterImageSize_Low(string modId, Vector2 dimension)
    {
        imageSizePerModId_low[modId] = dimension;
    }

    /// <summary>
    /// Return the print textures coordinates dictionary for the requested resolution
    /// </summary>
    /// <param name="isLowRes"></param>
    /// <returns></returns>
    private static Dictionary<EPrintTexture, List<Vector4>> GetDict(bool isLowRes)
    {
        // Both tables are built together, so either one being null triggers a full rebuild,
        // including the size maps and the callbacks.
        if (uvCoordsDictionary_high == null || uvCoordsDictionary_low == null)
            InitDict();
        // If the res. is low, return the low res dict
        if (isLowRes) return uvCoordsDictionary_low;
        // Return the high res dict
        return uvCoordsDictionary_high;
    }

    public static int GetInitTextureIndex(EPrintTexture texture, bool isLowRes)
    {
        Dictionary<EPrintTexture, List<Vector4>> dict = GetDict(isLowRes);
        // A missing texture or an empty list yields -1. GetCoords treats that as out of range
        // unless low resolution is configured.
        if (dict.TryGetValue(texture, out List<Vector4>? coords) && coords.Count > 0)
        {
            // The upper bound is exclusive, so the result lies between 0 and Count-1.
            return random.Next(0, coords.Count);
        }
        return -1;
    }

    /// <summary>
    /// Returns the pixel rectangle for the footprint's texture variant. It returns null when the
    /// texture has no entries or when the chosen index does not fit the list.
    /// </summary>
    public static Vector4? GetCoords(components.Footprints.Footprint fp, bool isLowRes)
    {
        Dictionary<EPrintTexture, List<Vector4>> dict = GetDict(isLowRes);
        if (dict.TryGetValue(fp.Texture, out List<Vector4>? coords) && coords.Count > 0)
        {
            // Si usas low res → siempre el primer UV
            int indexToUse = Core.ConfigClient.LowResolution ? 0 : fp.TextureIndex;
            if (indexToUse >= 0 && indexToUse <= coords.Count - 1)
            {
                return coords[indexToUse];
            }
            else
            {
                // Out of range → no coords
                return null;
            }
        }
        return null;
    }


    /// <summary>
    /// Converts a pixel rectangle into corner UVs (u0,v0,u1,v1) in the 0-1 range. For example, wolf
    /// (0,15,10,10) on the 41x54 high image gives (0, 0.278, 0.244, 0.463). A zero atlas width or
    /// height divides to infinity or NaN.
    /// </summary>
    public static Vector4 NormalizeUV(Vector4 uvPixels, float atlasWidth, float atlasHeight)
    {
        float u0 = uvPixels.X / atlasWidth;
        float v0 = uvPixels.Y / atlasHeight;
        float u1 = (uvPixels.X + uvPixels.Z) / atlasWidth;
        float v1 = (uvPixels.Y + uvPixels.W) / atlasHeight;
        return new Vector4(u0, v0, u1, v1);
    }

    /// <summary>
    /// Maps textures to a category number: the first group gives 1, the second gives 3, and every
    /// texture not listed, fallback included, gives 2. For example, wolf gives 2 and bear gives 3.
    /// </summary>
    public static int GetSizeTypeFromTexture(EPrintTexture printTexture)
    {
        return printTexture switch
        {
            EPrintTexture.chicken
                or EPrintTexture.fox
                or EPrintTexture.hare
                or EPrintTexture.raccoon
                or EPrintTexture.cat // Cat
                or EPrintTexture.bird // Bird
                or EPrintTexture.duck // Duck
                or EPrintTexture.hedgehog // Revivedbeasts - hedgehog
                or EPrintTexture.squirrel // Revivedbeasts - squirrel
                or EPrintTexture.dasyuridae
                or EPrintTexture.thylacoleonidae
                or EPrintTexture.vombatidae
                or EPrintTexture.spheniscidae
                or EPrintTexture.manidae
                or EPrintTexture.acanthisittidae
                or EPrintTexture.aegothelidae
                or EPrintTexture.anatidae
                or EPrintTexture.apterygidae
                or EPrintTexture.aptornithidae
                or EPrintTexture.dinornithidae
                or EPrintTexture.emeidae
                or EPrintTexture.megalapterygidae
                or EPrintTexture.rallidae
                or EPrintTexture.strigopidae => 1,

            EPrintTexture.bear
                or EPrintTexture.locust
                or EPrintTexture.shiver
                or EPrintTexture.playeravali
                or EPrintTexture.dragon
                or EPrintTexture.elephantidae
                or EPrintTexture.rhinocerotidae
                or EPrintTexture.ferocidon
                or EPrintTexture.ent
                or EPrintTexture.skeleton
                or EPrintTexture.treant => 3,
            _ => 2,
        };
    }

    /// <summary>
    /// Gives null when the key was never registered, and callers pass that on as a null dimension.
    /// </summary>
    private static Vector2? TryGetSize(Dictionary<string, Vector2> dict, string key)
        => dict.TryGetValue(key, out var v) ? v : null;

    /// <summary>
    /// Return the image dimension for a print texture according to the resolution
    /// </summary>
    /// <param name="isLowRes"></param>
    /// <param name="texture"></param>
    /// <returns></returns>
    internal static Vector2? GetImageDimension(bool isLowRes, EPrintTexture texture)
    {
        // Reads the size maps directly without calling GetDict, so before the tables are first
        // built even 'default' is missing and every texture returns null.
        Dictionary<string, Vector2> dict = isLowRes ? imageSizePerModId_low : imageSizePerModId_high;
        switch (texture)
        {
            // The textures whose rectangles InitDict defines all use the default image size.
            case EPrintTexture.bear:
            case EPrintTexture.chicken:
            case EPrintTexture.deer:
            case EPrintTexture.fox:
            case EPrintTexture.elk:
            case EPrintTexture.gazelle:
            case EPrintTexture.goat:
            case EPrintTexture.hare:
            case EPrintTexture.hyena:
            case EPrintTexture.moose:
            case EPrintTexture.pig:
            case EPrintTexture.raccoon:
            case EPrintTexture.sheep:
            case EPrintTexture.wolf:
            case EPrintTexture.bowtorn:
            case EPrintTexture.drifter:
            case EPrintTexture.locust:
            case EPrintTexture.shiver:
            case EPrintTexture.player:
            case EPrintTexture.fallback:
                return TryGetSize(dict, "default");

            // Each key from here on must have been registered through RegisterImageSize_High or
            // RegisterImageSize_Low for the requested resolution; otherwise the result is null.
            case EPrintTexture.playerCustom:
                return TryGetSize(dict, "custom");
            case EPrintTexture.horse:
                return TryGetSize(dict, "equus");
            case EPrintTexture.cat:
                return TryGetSize(dict, "cats");

            case EPrintTexture.playerfox:
                return TryGetSize(dict, "simpleanthrofoxplayer");
            case EPrintTexture.playerkobold:
                return TryGetSize(dict, "koboldrdx");
            case EPrintTexture.playerlupine:
                return TryGetSize(dict, "lupines");
            case EPrintTexture.playeravali:
                return TryGetSize(dict, "vintagebirbs");
            case EPrintTexture.playerfeatherbornhuman:
            case EPrintTexture.playerraptori:
                return TryGetSize(dict, "featherborn");
            case EPrintTexture.playerskaven:
                return TryGetSize(dict, "vintageskavenrat");
            case EPrintTexture.playerdragon:
                return TryGetSize(dict, "kcsdragons");
            case EPrintTexture.playerexpie:
                return TryGetSize(dict, "expie");
            case EPrintTexture.auroch:
                return TryGetSize(dict, "medievalexpansionpatch");

            case EPrintTexture.hedgehog:
            case EPrintTexture.squirrel:
                // High resolution reads the mod's own image size, while low resolution falls back
                // to the default size. Bovinae follows the same split.
                return !isLowRes ? TryGetSize(dict, "thecritterpack") : TryGetSize(dict, "default");

            case EPrintTexture.bird:
            case EPrintTexture.duck:
                return TryGetSize(dict, "thecritterpack");
            case EPrintTexture.yak:
            return TryGetSize(dict, "default");
            case EPrintTexture.dragon:
                return TryGetSize(dict, "draconis");
            case EPrintTexture.dasyuridae:
                return TryGetSize(dict, "thylacinidae");
            case EPrintTexture.meiolaniidae:
                return TryGetSize(dict, "meiolaniidae");
            case EPrintTexture.bovinae:
                return !isLowRes ? TryGetSize(dict, "bovinae") : TryGetSize(dict, "default");
            case EPrintTexture.diprotodontidae:
                return TryGetSize(dict, "default");
            case EPrintTexture.thylacoleonidae:
            case EPrintTexture.vombatidae:
                return TryGetSize(dict, "vombatidae");
            case EPrintTexture.elephantidae:
                return TryGetSize(dict, "elephantidae");
            case EPrintTexture.spheniscidae:
                // At low resolution this uses the thecritterpack size instead of falling back to
                // default.
                return !isLowRes ? TryGetSize(dict, "spheniscidae") : TryGetSize(dict, "thecritterpack");
            case EPrintTexture.manidae:
                return TryGetSize(dict, "manidae");
            case EPrintTexture.acanthisittidae:
            case EPrintTexture.rallidae:
            case EPrintTexture.strigopidae:
                return TryGetSize(dict, "thecritterpack");
            case EPrintTexture.aegothelidae:
            case EPrintTexture.anatidae:
            case EPrintTexture.apterygidae:
            case EPrintTexture.aptornithidae:
            case EPrintTexture.dinornithidae:
                return TryGetSize(dict, "dinornithidae");
            case EPrintTexture.emeidae:
                return TryGetSize(dict, "default");
            case EPrintTexture.megalapterygidae:
                return TryGetSize(dict, "thecritterpack");
            case EPrintTexture.rhinocerotidae:
                return TryGetSize(dict, "rhinocerotidae");
            case EPrintTexture.casuariidae:
                return TryGetSize(dict, "casuariidae");
            case EPrintTexture.machairodontinae:
                return TryGetSize(dict, "machairodontinae");

            case EPrintTexture.ferocidon:
                return TryGetSize(dict, "archosaur");

            case EPrintTexture.ent:
            case EPrintTexture.goblin:
            case EPrintTexture.ork:
            case EPrintTexture.skeleton:
            case EPrintTexture.treant:
                return TryGetSize(dict, "fantasycreatures");
            // Any texture not named above gets null rather than the default size.
            default:
                return null;
        }
    }

    /// <summary>
    /// To dispose the dictionnaries
    /// </summary>
    public static void Dispose()
    {
        // Returns to the pre-init state, so the next GetDict rebuilds the tables. The registered
        // callbacks are gone too, so the post-init hooks must be added again before that lookup.
        postInitMethods = new Action[] { };
        uvCoordsDictionary_high = null;
        uvCoordsDictionary_low = null;
        imageSizePerModId_low = new Dictionary<string, Vector2>();
        imageSizePerModId_high = new Dictionary<string, Vector2>();
    }
}
