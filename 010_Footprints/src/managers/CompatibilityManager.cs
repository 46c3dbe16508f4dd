/*
 * Decides at startup which footprint decal sets become available, based on a client config flag
 * and on which mod IDs the Vintage Story mod loader reports as enabled. For each set that applies,
 * init queues two callbacks instead of registering anything directly. One goes to UVCoordStorage
 * and records pixel rectangles per EPrintTexture value for a high and a low variant, plus an image
 * size under a string key. The other goes to TexturesManager and maps that same key to high and
 * low PNG asset paths. Nothing is stored while init runs; the entries appear only when those
 * queued callbacks are invoked. The conditions are independent ifs, so one call can queue many
 * sets, and one mod ID can appear in several conditions.
 */
using Footprints.src.managers.rendering;
using Footprints.src.utils;
using System.Numerics;
using Vintagestory.API.Common;

namespace Footprints.src.managers
{
    /// <summary>
    /// Has no fields or state. Its one static method only decides which registration callbacks to
    /// hand to UVCoordStorage and TexturesManager.
    /// </summary>
    internal class CompatibilityManager
    {
        /// <summary>
        /// Uses api only for ModLoader.IsModEnabled lookups, and evaluates each lookup once, at the
        /// moment of the call. Every condition that holds adds a new pair of callbacks, so each
        /// call queues its callbacks again. Each block keeps the same string key in its
        /// RegisterImageSize and RegisterTexturePath calls, which is how a decal's size and its
        /// file stay tied together. When adding a block, keep those two keys identical and put the
        /// rectangles for every EPrintTexture value that shares the image into one UVCoordStorage
        /// callback.
        /// </summary>
        internal static void init(ICoreAPI api)
        {
            // The flag is read now, during init, but the width and height below are read inside
            // the lambdas. C# evaluates those static property accesses only when the callback is
            // invoked, so later config values are used, not the ones present at init. For example,
            // if width is 16 and height is 24 when the callback runs, the rectangle becomes (0, 0,
            // 16, 24) and the image size (16, 24).
            if (Core.ConfigClient.CustomPlayerPrints)
            {
                // Queued, not run. The lambda body executes only when UVCoordStorage invokes its
                // post-init callbacks.
                UVCoordStorage.AddPostInitMethod(() =>
                {
                    // One rectangle starting at the origin whose last two components equal the
                    // image size registered below, so it spans the whole custom image.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.playerCustom,
                    [
                        new Vector4(0, 0, Core.ConfigClient.CustomPlayerTextureWidth, Core.ConfigClient.CustomPlayerTextureHeight)
                    ]);

                    // The low variant gets the same rectangle as the high one because both
                    // variants load the same file, registered below.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.playerCustom,
                    [
                        new Vector4(0, 0, Core.ConfigClient.CustomPlayerTextureWidth, Core.ConfigClient.CustomPlayerTextureHeight)
                    ]);

                    // Registered under the key "custom", which must match the key passed to
                    // TexturesManager further down.
                    UVCoordStorage.RegisterImageSize_High("custom", new Vector2(Core.ConfigClient.CustomPlayerTextureWidth, Core.ConfigClient.CustomPlayerTextureHeight));
                    UVCoordStorage.RegisterImageSize_Low("custom", new Vector2(Core.ConfigClient.CustomPlayerTextureWidth, Core.ConfigClient.CustomPlayerTextureHeight));
                });

                // Both variants point at one asset path, so the custom texture is never downscaled
                // into a separate low file the way the other sets are.
                TexturesManager.AddPostInitMethod(() =>
                {
                    TexturesManager.RegisterTexturePath_High("custom", "textures/decals/custom.png");
                    TexturesManager.RegisterTexturePath_Low("custom", "textures/decals/custom.png");
                });
            }

            // The five IDs are ORed, so one set is queued no matter how many of them are enabled;
            // the || operator stops at the first enabled ID. "feverstonewilds" appears here and in
            // two later conditions, so that ID alone queues three separate sets.
            if (api.ModLoader.IsModEnabled("equus") || api.ModLoader.IsModEnabled("equusdestrier") || api.ModLoader.IsModEnabled("feverstonehorses") || api.ModLoader.IsModEnabled("feverstonewilds") || api.ModLoader.IsModEnabled("pegasus"))
            {
                // All five IDs share this one registration under the key "equus", whichever of
                // them triggered it.
                UVCoordStorage.AddPostInitMethod(() =>
                {
                    // A 12 by 12 rectangle at the origin. Its size equals the (12, 12) image size
                    // registered for "equus", so the print uses the whole high image.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.horse,
                    [
                        new Vector4(0, 0, 12, 12)
                    ]);

                    // The low variant is 8 by 8, matching the (8, 8) low image size below; the two
                    // variants have independent dimensions.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.horse,
                    [
                        new Vector4(0, 0, 8, 8)
                    ]);

                    // The key is "equus" even when only one of the other four IDs is enabled.
                    UVCoordStorage.RegisterImageSize_High("equus", new Vector2(12, 12));
                    UVCoordStorage.RegisterImageSize_Low("equus", new Vector2(8, 8));
                });

                TexturesManager.AddPostInitMethod(() =>
                {
                    // Unlike the custom set, high and low load different files, with dimensions
                    // matching the sizes above.
                    TexturesManager.RegisterTexturePath_High("equus", "textures/decals/equus-feverstonehorses/high.png");
                    TexturesManager.RegisterTexturePath_Low("equus", "textures/decals/equus-feverstonehorses/low.png");
                });
            }

            // Any of four IDs queues the cat set. It has the same 12 and 8 dimensions as the
            // "equus" set but its own key and files.
            if (api.ModLoader.IsModEnabled("cats") || api.ModLoader.IsModEnabled("viverridae") || api.ModLoader.IsModEnabled("felinae") || api.ModLoader.IsModEnabled("pantherinae"))
            {
                // One full-image rectangle per variant, like the horse set.
                UVCoordStorage.AddPostInitMethod(() =>
                {
                    // Rectangle (0, 0, 12, 12) ends exactly at the (12, 12) image size registered
                    // under "cats".
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.cat,
                    [
                        new Vector4(0, 0, 12, 12)
                    ]);

                    // The low rectangle (0, 0, 8, 8) matches the (8, 8) low image size.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.cat,
                    [
                        new Vector4(0, 0, 8, 8)
                    ]);

                    // The key "cats" equals the first of the four IDs and is used regardless of
                    // which one was enabled.
                    UVCoordStorage.RegisterImageSize_High("cats", new Vector2(12, 12));
                    UVCoordStorage.RegisterImageSize_Low("cats", new Vector2(8, 8));
                });

                // Key "cats" here matches the size key above, tying the (12, 12) and (8, 8) sizes
                // to these two files.
                TexturesManager.AddPostInitMethod(() =>
                {
                    TexturesManager.RegisterTexturePath_High("cats", "textures/decals/cats/high.png");
                    TexturesManager.RegisterTexturePath_Low("cats", "textures/decals/cats/low.png");
                });
            }

            // Gated on a single mod ID, which also serves as the key for size and path.
            if (api.ModLoader.IsModEnabled("simpleanthrofoxplayer"))
            {
                // The playerfox print reuses the 12 and 8 square dimensions of the animal sets.
                UVCoordStorage.AddPostInitMethod(() =>
                {
                    // A full 12 by 12 rectangle at the origin of the high image.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.playerfox,
                    [
                        new Vector4(0, 0, 12, 12)
                    ]);

                    // The low variant uses the full 8 by 8 image.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.playerfox,
                    [
                        new Vector4(0, 0, 8, 8)
                    ]);

                    // The key here equals the mod ID, the same string used in both path
                    // registrations below.
                    UVCoordStorage.RegisterImageSize_High("simpleanthrofoxplayer", new Vector2(12, 12));
                    UVCoordStorage.RegisterImageSize_Low("simpleanthrofoxplayer", new Vector2(8, 8));
                });

                // High and low files live in a folder named after the same key.
                TexturesManager.AddPostInitMethod(() =>
                {
                    TexturesManager.RegisterTexturePath_High("simpleanthrofoxplayer", "textures/decals/simpleanthrofoxplayer/high.png");
                    TexturesManager.RegisterTexturePath_Low("simpleanthrofoxplayer", "textures/decals/simpleanthrofoxplayer/low.png");
                });
            }

            // Queues the playerkobold set, whose sizes differ from the 12 and 8 pattern used
            // above.
            if (api.ModLoader.IsModEnabled("koboldrdx"))
            {
                // High and low sizes shrink from 11 to 5, a larger step than most sets here.
                UVCoordStorage.AddPostInitMethod(() =>
                {
                    // The 11 by 11 rectangle covers the whole (11, 11) high image.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.playerkobold,
                    [
                        new Vector4(0, 0, 11, 11)
                    ]);

                    // The 5 by 5 rectangle covers the whole (5, 5) low image.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.playerkobold,
                    [
                        new Vector4(0, 0, 5, 5)
                    ]);

                    // Keyed by the mod ID "koboldrdx", the same key used for the paths below.
                    UVCoordStorage.RegisterImageSize_High("koboldrdx", new Vector2(11, 11));
                    UVCoordStorage.RegisterImageSize_Low("koboldrdx", new Vector2(5, 5));
                });

                // The texture paths use the same "koboldrdx" key as the image sizes above.
                TexturesManager.AddPostInitMethod(() =>
                {
                    TexturesManager.RegisterTexturePath_High("koboldrdx", "textures/decals/koboldrdx/high.png");
                    TexturesManager.RegisterTexturePath_Low("koboldrdx", "textures/decals/koboldrdx/low.png");
                });
            }

            // Queues the playerlupine set with 10 and 7 pixel squares.
            if (api.ModLoader.IsModEnabled("lupines"))
            {
                // One rectangle per variant, each spanning its image.
                UVCoordStorage.AddPostInitMethod(() =>
                {
                    // The rectangle (0, 0, 10, 10) matches the (10, 10) high size below.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.playerlupine,
                    [
                        new Vector4(0, 0, 10, 10)
                    ]);

                    // The rectangle (0, 0, 7, 7) matches the (7, 7) low size below.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.playerlupine,
                    [
                        new Vector4(0, 0, 7, 7)
                    ]);

                    // Key "lupines" equals the mod ID.
                    UVCoordStorage.RegisterImageSize_High("lupines", new Vector2(10, 10));
                    UVCoordStorage.RegisterImageSize_Low("lupines", new Vector2(7, 7));
                });

                // Same "lupines" key as the size registrations, so the 10 and 7 pixel sizes
                // describe these files.
                TexturesManager.AddPostInitMethod(() =>
                {
                    TexturesManager.RegisterTexturePath_High("lupines", "textures/decals/lupines/high.png");
                    TexturesManager.RegisterTexturePath_Low("lupines", "textures/decals/lupines/low.png");
                });
            }

            // Queues the playeravali set; its low image is not square.
            if (api.ModLoader.IsModEnabled("vintagebirbs"))
            {
                // High and low use different aspect ratios, so each variant's size is registered
                // on its own.
                UVCoordStorage.AddPostInitMethod(() =>
                {
                    // The 9 by 9 rectangle covers the (9, 9) high image.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.playeravali,
                    [
                        new Vector4(0, 0, 9, 9)
                    ]);

                    // The low rectangle is 7 wide and 6 tall, the same as the (7, 6) low image
                    // size.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.playeravali,
                    [
                        new Vector4(0, 0, 7, 6)
                    ]);

                    // The key "vintagebirbs" is shared with the path registration below.
                    UVCoordStorage.RegisterImageSize_High("vintagebirbs", new Vector2(9, 9));
                    // The Vector2 lists width then height: (7, 6) here, as in the low rectangle
                    // above.
                    UVCoordStorage.RegisterImageSize_Low("vintagebirbs", new Vector2(7, 6));
                });

                // Both files sit under a folder named after the key.
                TexturesManager.AddPostInitMethod(() =>
                {
                    TexturesManager.RegisterTexturePath_High("vintagebirbs", "textures/decals/vintagebirbs/high.png");
                    TexturesManager.RegisterTexturePath_Low("vintagebirbs", "textures/decals/vintagebirbs/low.png");
                });
            }

            // Two EPrintTexture values share one image per variant, each taking its own rectangle
            // within it.
            if (api.ModLoader.IsModEnabled("featherborn"))
            {
                // Both prints are registered in the same callback because they refer to the same
                // "featherborn" image.
                UVCoordStorage.AddPostInitMethod(() =>
                {
                    // The human print takes the left part of the high image: x from 0, 6 wide and
                    // 9 tall.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.playerfeatherbornhuman,
                    [
                        new Vector4(0, 0, 6, 9)
                    ]);

                    // The raptori rectangle starts at x = 6, the width of the human rectangle, so
                    // the two sit side by side. Together they span 6 + 6 = 12 in width, and the
                    // taller of them is 9, which is the (12, 9) size registered below.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.playerraptori,
                    [
                        new Vector4(6, 0, 6, 6)
                    ]);

                    // The low human rectangle is 4 wide and 5 tall at the origin.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.playerfeatherbornhuman,
                    [
                        new Vector4(0, 0, 4, 5)
                    ]);

                    // Starts at x = 4, the low human width, so 4 + 4 = 8 across and the tallest
                    // rectangle is 5, giving the (8, 5) low size below.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.playerraptori,
                    [
                        new Vector4(4, 0, 4, 3)
                    ]);

                    // The size covers both high rectangles together, not either print alone.
                    UVCoordStorage.RegisterImageSize_High("featherborn", new Vector2(12, 9));
                    UVCoordStorage.RegisterImageSize_Low("featherborn", new Vector2(8, 5));
                });

                // One file per variant holds both prints.
                TexturesManager.AddPostInitMethod(() =>
                {
                    TexturesManager.RegisterTexturePath_High("featherborn", "textures/decals/featherborn/high.png");
                    TexturesManager.RegisterTexturePath_Low("featherborn", "textures/decals/featherborn/low.png");
                });
            }

            // Queues the playerskaven set, whose high print is taller than it is wide.
            if (api.ModLoader.IsModEnabled("vintageskavenrat"))
            {
                // The high image is 8 by 10 and the low one 7 by 7, so the aspect ratio changes
                // between variants.
                UVCoordStorage.AddPostInitMethod(() =>
                {
                    // The rectangle (0, 0, 8, 10) fills the (8, 10) high image.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.playerskaven,
                    [
                        new Vector4(0, 0, 8, 10)
                    ]);

                    // The low rectangle fills the (7, 7) low image.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.playerskaven,
                    [
                        new Vector4(0, 0, 7, 7)
                    ]);

                    // Key "vintageskavenrat" equals the mod ID, and the paths below use it too.
                    UVCoordStorage.RegisterImageSize_High("vintageskavenrat", new Vector2(8, 10));
                    UVCoordStorage.RegisterImageSize_Low("vintageskavenrat", new Vector2(7, 7));
                });

                // The paths are tied to the sizes above through the shared "vintageskavenrat" key.
                TexturesManager.AddPostInitMethod(() =>
                {
                    TexturesManager.RegisterTexturePath_High("vintageskavenrat", "textures/decals/vintageskavenrat/high.png");
                    TexturesManager.RegisterTexturePath_Low("vintageskavenrat", "textures/decals/vintageskavenrat/low.png");
                });
            }

            // Queues the playerdragon print, which is separate from the EPrintTexture.dragon set
            // registered further down.
            if (api.ModLoader.IsModEnabled("kcsdragons"))
            {
                // High 9 by 11, low 7 by 7.
                UVCoordStorage.AddPostInitMethod(() =>
                {
                    // The rectangle (0, 0, 9, 11) spans the whole (9, 11) high image.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.playerdragon,
                    [
                        new Vector4(0, 0, 9, 11)
                    ]);

                    // Full 7 by 7 low image.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.playerdragon,
                    [
                        new Vector4(0, 0, 7, 7)
                    ]);

                    // Keyed by the mod ID "kcsdragons", matching the path key below.
                    UVCoordStorage.RegisterImageSize_High("kcsdragons", new Vector2(9, 11));
                    UVCoordStorage.RegisterImageSize_Low("kcsdragons", new Vector2(7, 7));
                });

                // Both paths use the same key as the sizes above.
                TexturesManager.AddPostInitMethod(() =>
                {
                    TexturesManager.RegisterTexturePath_High("kcsdragons", "textures/decals/kcsdragons/high.png");
                    TexturesManager.RegisterTexturePath_Low("kcsdragons", "textures/decals/kcsdragons/low.png");
                });
            }

            // The key used below is "expie", not the mod ID checked here, so the condition and the
            // key have to be edited independently.
            if (api.ModLoader.IsModEnabled("expieplayermodel"))
            {
                // High 11 by 11 and low 5 by 5, the same dimensions as the kobold set.
                UVCoordStorage.AddPostInitMethod(() =>
                {
                    // The rectangle fills the (11, 11) high image.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.playerexpie,
                    [
                        new Vector4(0, 0, 11, 11)
                    ]);

                    // The rectangle fills the (5, 5) low image.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.playerexpie,
                    [
                        new Vector4(0, 0, 5, 5)
                    ]);

                    // Key "expie" must equal the key in the path registrations below.
                    UVCoordStorage.RegisterImageSize_High("expie", new Vector2(11, 11));
                    UVCoordStorage.RegisterImageSize_Low("expie", new Vector2(5, 5));
                });

                // The "expie" key here matches the size key and the folder name in the paths.
                TexturesManager.AddPostInitMethod(() =>
                {
                    TexturesManager.RegisterTexturePath_High("expie", "textures/decals/expie/high.png");
                    TexturesManager.RegisterTexturePath_Low("expie", "textures/decals/expie/low.png");
                });
            }

            // Queues the auroch print, keyed by the mod ID itself.
            if (api.ModLoader.IsModEnabled("medievalexpansionpatch"))
            {
                // High 11 by 11 and low 8 by 8.
                UVCoordStorage.AddPostInitMethod(() =>
                {
                    // The rectangle (0, 0, 11, 11) covers the (11, 11) high image.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.auroch,
                    [
                        new Vector4(0, 0, 11, 11)
                    ]);

                    // The rectangle (0, 0, 8, 8) covers the (8, 8) low image.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.auroch,
                    [
                        new Vector4(0, 0, 8, 8)
                    ]);

                    // The key equals the mod ID, the same key passed to TexturesManager.
                    UVCoordStorage.RegisterImageSize_High("medievalexpansionpatch", new Vector2(11, 11));
                    UVCoordStorage.RegisterImageSize_Low("medievalexpansionpatch", new Vector2(8, 8));
                });


                // Both paths use the same key as the sizes above.
                TexturesManager.AddPostInitMethod(() =>
                {
                    TexturesManager.RegisterTexturePath_High("medievalexpansionpatch", "textures/decals/medievalexpansionpatch/high.png");
                    TexturesManager.RegisterTexturePath_Low("medievalexpansionpatch", "textures/decals/medievalexpansionpatch/low.png");
                });
            }

            // Six IDs share one atlas, registered under the key "thecritterpack". "spheniscidae",
            // "dinornithidae", "casuariidae" and "feverstonewilds" each also have conditions of
            // their own, so enabling one of them queues this set and the other one, under
            // different keys.
            if (api.ModLoader.IsModEnabled("thecritterpack") || api.ModLoader.IsModEnabled("thecritterpackcontinued") || api.ModLoader.IsModEnabled("spheniscidae") || api.ModLoader.IsModEnabled("dinornithidae") || api.ModLoader.IsModEnabled("casuariidae") || api.ModLoader.IsModEnabled("feverstonewilds"))
            {
                // Five EPrintTexture values are placed on one high and one low image. A value can
                // have a different number of rectangles in each variant.
                UVCoordStorage.AddPostInitMethod(() =>
                {
                    // The bird print sits away from the origin, at x 8 and y 17, 7 wide and 8
                    // tall.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.bird,
                    [
                        new Vector4(8, 17, 7, 8)
                    ]);

                    // The low bird rectangle starts at x 5, directly after the 5 pixel wide low
                    // duck rectangle at x 0.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.bird,
                    [
                        new Vector4(5, 0, 5, 6)
                    ]);

                    // The duck rectangle starts at y 18 with height 9, ending at y 27, the height
                    // registered for this atlas.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.duck,
                    [
                        new Vector4(0, 18, 8, 9)
                    ]);

                    // The low duck rectangle is at the origin, 5 by 6.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.duck,
                    [
                        new Vector4(0, 0, 5, 6)
                    ]);

                    // Two rectangles for the hedgehog. The second starts at x 8, the width of the
                    // first, so they sit side by side and reach 8 + 8 = 16, the registered atlas
                    // width.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.hedgehog,
                    [
                        new Vector4(0, 0, 8, 10),
                        new Vector4(8, 0, 8, 7)
                    ]);

                    // The low variant has a single rectangle, (10, 14, 5, 5), even though the high
                    // variant has two.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.hedgehog,
                    [
                        new Vector4(10, 14, 5, 5)
                    ]);

                    // Two squirrel rectangles. The first spans x 8 to 15 and y 7 to 17; the second
                    // spans x 0 to 7 and y 10 to 18.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.squirrel,
                    [
                        new Vector4(8, 7, 7, 10),
                        new Vector4(0, 10, 7, 8)
                    ]);

                    // The same low rectangle as the hedgehog, so both prints draw the same region
                    // of the low image.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.squirrel,
                    [
                        new Vector4(10, 14, 5, 5)
                    ]);

                    // The yak high rectangle starts at y 26, 5 wide and 7 tall.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.yak,
                    [
                        new Vector4(0, 26, 5, 7)
                    ]);

                    // The low yak rectangle is (1, 15, 5, 6), the same values the bovinae set uses
                    // for its low rectangle.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.yak,
                    [
                        new Vector4(1, 15, 5, 6)
                    ]);

                    // The key "thecritterpack" is used whichever of the six IDs triggered the
                    // block.
                    UVCoordStorage.RegisterImageSize_High("thecritterpack", new Vector2(16, 27));
                    UVCoordStorage.RegisterImageSize_Low("thecritterpack", new Vector2(10, 7));
                });

                // The atlas files are under the "thecritterpack" folder, matching the key.
                TexturesManager.AddPostInitMethod(() =>
                {
                    TexturesManager.RegisterTexturePath_High("thecritterpack", "textures/decals/thecritterpack/high.png");
                    TexturesManager.RegisterTexturePath_Low("thecritterpack", "textures/decals/thecritterpack/low.png");
                });
            }

            // "fantasycreatures" and "fantasycreaturesupdate" also gate a later block, so either
            // ID queues this set and that one.
            if (api.ModLoader.IsModEnabled("draconis") || api.ModLoader.IsModEnabled("fantasycreatures") || api.ModLoader.IsModEnabled("fantasycreaturesupdate"))
            {
                // One dragon rectangle per variant.
                UVCoordStorage.AddPostInitMethod(() =>
                {
                    // The rectangle (0, 0, 11, 11) spans the (11, 11) high image.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.dragon,
                    [
                        new Vector4(0, 0, 11, 11)
                    ]);

                    // The rectangle (0, 0, 7, 7) spans the (7, 7) low image.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.dragon,
                    [
                        new Vector4(0, 0, 7, 7)
                    ]);

                    // The key "draconis" is used even when only a fantasycreatures ID enabled the
                    // block.
                    UVCoordStorage.RegisterImageSize_High("draconis", new Vector2(11, 11));
                    UVCoordStorage.RegisterImageSize_Low("draconis", new Vector2(7, 7));
                });

                // The files are under the "draconis" folder, matching the key.
                TexturesManager.AddPostInitMethod(() =>
                {
                    TexturesManager.RegisterTexturePath_High("draconis", "textures/decals/draconis/high.png");
                    TexturesManager.RegisterTexturePath_Low("draconis", "textures/decals/draconis/low.png");
                });
            }

            // Queues the dasyuridae print, whose high image stacks two rectangles vertically.
            if (api.ModLoader.IsModEnabled("thylacinidae"))
            {
                // High uses two rectangles and low uses one.
                UVCoordStorage.AddPostInitMethod(() =>
                {
                    // The second rectangle starts at y 8, the height of the first, so 8 + 6 = 14
                    // tall. The wider one is 8 across, which gives the (8, 14) size below.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.dasyuridae,
                    [
                        new Vector4(0, 0, 8, 8),
                        new Vector4(0, 8, 6, 6)
                    ]);

                    // Low is a single 5 by 5 rectangle at the origin.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.dasyuridae,
                    [
                        new Vector4(0, 0, 5, 5)
                    ]);

                    // The size covers both stacked high rectangles.
                    UVCoordStorage.RegisterImageSize_High("thylacinidae", new Vector2(8, 14));
                    UVCoordStorage.RegisterImageSize_Low("thylacinidae", new Vector2(5, 5));
                });

                // Paths are under a shared faunaofthestoneage folder, as they are for the sets
                // that follow.
                TexturesManager.AddPostInitMethod(() =>
                {
                    TexturesManager.RegisterTexturePath_High("thylacinidae", "textures/decals/faunaofthestoneage/thylacinidae/high.png");
                    TexturesManager.RegisterTexturePath_Low("thylacinidae", "textures/decals/faunaofthestoneage/thylacinidae/low.png");
                });
            }

            // Queues the meiolaniidae print with 8 and 6 pixel squares.
            if (api.ModLoader.IsModEnabled("meiolaniidae"))
            {
                // One rectangle per variant.
                UVCoordStorage.AddPostInitMethod(() =>
                {
                    // The rectangle (0, 0, 8, 8) covers the (8, 8) high size.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.meiolaniidae,
                    [
                        new Vector4(0, 0, 8, 8)
                    ]);

                    // The rectangle (0, 0, 6, 6) covers the (6, 6) low size.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.meiolaniidae,
                    [
                        new Vector4(0, 0, 6, 6)
                    ]);

                    // Keyed by the mod ID, matching the paths below.
                    UVCoordStorage.RegisterImageSize_High("meiolaniidae", new Vector2(8, 8));
                    UVCoordStorage.RegisterImageSize_Low("meiolaniidae", new Vector2(6, 6));
                });

                // Both files sit in a folder named after the key, under faunaofthestoneage.
                TexturesManager.AddPostInitMethod(() =>
                {
                    TexturesManager.RegisterTexturePath_High("meiolaniidae", "textures/decals/faunaofthestoneage/meiolaniidae/high.png");
                    TexturesManager.RegisterTexturePath_Low("meiolaniidae", "textures/decals/faunaofthestoneage/meiolaniidae/low.png");
                });
            }

            // Queues the bovinae print under the key "bovinae".
            if (api.ModLoader.IsModEnabled("bovinae"))
            {
                // Rectangles are registered for both variants.
                UVCoordStorage.AddPostInitMethod(() =>
                {
                    // The rectangle (0, 0, 9, 9) matches the (9, 9) high size below.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.bovinae,
                    [
                        new Vector4(0, 0, 9, 9)
                    ]);

                    // The low rectangle (1, 15, 5, 6) has the same values as the low yak rectangle
                    // in the critter atlas.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.bovinae,
                    [
                        new Vector4(1, 15, 5, 6)
                    ]);

                    // Key "bovinae", shared with the path registration below.
                    UVCoordStorage.RegisterImageSize_High("bovinae", new Vector2(9, 9));
                });

                // The high path uses the "bovinae" key from the size registration.
                TexturesManager.AddPostInitMethod(() =>
                {
                    TexturesManager.RegisterTexturePath_High("bovinae", "textures/decals/faunaofthestoneage/bovinae/high.png");
                });
            }

            // Three EPrintTexture values share the "vombatidae" atlas.
            if (api.ModLoader.IsModEnabled("vombatidae"))
            {
                // The high variant gives two of the prints two rectangles each, and the low
                // variant gives each print one.
                UVCoordStorage.AddPostInitMethod(() =>
                {
                    // The diprotodontidae high rectangle starts at y 15, 10 by 10.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.diprotodontidae,
                    [
                        new Vector4(0, 15, 10, 10)
                    ]);

                    // Low rectangle at x 9 and y 8, 7 wide and 6 tall.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.diprotodontidae,
                    [
                        new Vector4(9, 8, 7, 6)
                    ]);

                    // Side by side: the second rectangle starts at x 7, the width of the first,
                    // and ends at x 14, the registered atlas width.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.thylacoleonidae,
                    [
                        new Vector4(0, 0, 7, 6),
                        new Vector4(7, 0, 7, 8)
                    ]);

                    // Low uses a single 5 by 5 rectangle at the origin.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.thylacoleonidae,
                    [
                        new Vector4(0, 0, 5, 5)
                    ]);

                    // The first rectangle ends at y 7 + 8 = 15. The second ends at x 8 + 6 = 14
                    // and y 9 + 6 = 15, which together give the (14, 15) size below.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.vombatidae,
                    [
                        new Vector4(0, 7, 8, 8),
                        new Vector4(8, 9, 6, 6)
                    ]);

                    // The same low rectangle as thylacoleonidae, so both prints draw the same low
                    // region.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.vombatidae,
                    [
                        new Vector4(0, 0, 5, 5)
                    ]);

                    // Key "vombatidae" for both sizes.
                    UVCoordStorage.RegisterImageSize_High("vombatidae", new Vector2(14, 15));
                    UVCoordStorage.RegisterImageSize_Low("vombatidae", new Vector2(5, 5));
                });

                // Files under faunaofthestoneage, in a folder named after the key.
                TexturesManager.AddPostInitMethod(() =>
                {
                    TexturesManager.RegisterTexturePath_High("vombatidae", "textures/decals/faunaofthestoneage/vombatidae/high.png");
                    TexturesManager.RegisterTexturePath_Low("vombatidae", "textures/decals/faunaofthestoneage/vombatidae/low.png");
                });
            }

            // Queued by either of two IDs under the key "elephantidae"; "feverstonewilds" appears
            // in this condition as well.
            if (api.ModLoader.IsModEnabled("elephantidae") || api.ModLoader.IsModEnabled("feverstonewilds"))
            {
                // One rectangle per variant.
                UVCoordStorage.AddPostInitMethod(() =>
                {
                    // The rectangle (0, 0, 9, 9) spans the (9, 9) high size.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.elephantidae,
                    [
                        new Vector4(0, 0, 9, 9)
                    ]);

                    // The rectangle (0, 0, 6, 6) spans the (6, 6) low size.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.elephantidae,
                    [
                        new Vector4(0, 0, 6, 6)
                    ]);

                    // Key "elephantidae" is used even when only "feverstonewilds" triggered the
                    // block.
                    UVCoordStorage.RegisterImageSize_High("elephantidae", new Vector2(9, 9));
                    UVCoordStorage.RegisterImageSize_Low("elephantidae", new Vector2(6, 6));
                });

                // Path keys match the size key above.
                TexturesManager.AddPostInitMethod(() =>
                {
                    TexturesManager.RegisterTexturePath_High("elephantidae", "textures/decals/faunaofthestoneage/elephantidae/high.png");
                    TexturesManager.RegisterTexturePath_Low("elephantidae", "textures/decals/faunaofthestoneage/elephantidae/low.png");
                });
            }

            // This ID also satisfies the critter condition, so the spheniscidae print comes from
            // its own image here while the critter atlas is queued as well.
            if (api.ModLoader.IsModEnabled("spheniscidae"))
            {
                // One rectangle per variant.
                UVCoordStorage.AddPostInitMethod(() =>
                {
                    // The rectangle (0, 0, 7, 8) matches the (7, 8) high size below.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.spheniscidae,
                    [
                        new Vector4(0, 0, 7, 8)
                    ]);

                    // The low rectangle is 5 wide and 6 tall.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.spheniscidae,
                    [
                        new Vector4(0, 0, 5, 6)
                    ]);

                    // Keyed by the mod ID.
                    UVCoordStorage.RegisterImageSize_High("spheniscidae", new Vector2(7, 8));
                });

                // The high path uses the "spheniscidae" key from the size registration.
                TexturesManager.AddPostInitMethod(() =>
                {
                    TexturesManager.RegisterTexturePath_High("spheniscidae", "textures/decals/faunaofthestoneage/spheniscidae/high.png");
                });
            }

            // Queues the manidae print, whose high image stacks an offset rectangle above a wider
            // one.
            if (api.ModLoader.IsModEnabled("manidae"))
            {
                // High uses two rectangles and low uses one.
                UVCoordStorage.AddPostInitMethod(() =>
                {
                    // The first rectangle starts at x 2 with height 5. The second starts at y 5
                    // and is 8 tall, ending at 13, and 8 wide, which gives the (8, 13) size below.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.manidae,
                    [
                        new Vector4(2, 0, 5, 5),
                        new Vector4(0, 5, 8, 8)
                    ]);

                    // Low is a single 5 by 5 rectangle at the origin.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.manidae,
                    [
                        new Vector4(0, 0, 5, 5)
                    ]);

                    // The size spans both stacked high rectangles.
                    UVCoordStorage.RegisterImageSize_High("manidae", new Vector2(8, 13));
                    UVCoordStorage.RegisterImageSize_Low("manidae", new Vector2(5, 5));
                });

                // Files under faunaofthestoneage, in a folder named after the key.
                TexturesManager.AddPostInitMethod(() =>
                {
                    TexturesManager.RegisterTexturePath_High("manidae", "textures/decals/faunaofthestoneage/manidae/high.png");
                    TexturesManager.RegisterTexturePath_Low("manidae", "textures/decals/faunaofthestoneage/manidae/low.png");
                });
            }

            // Many EPrintTexture values share the "dinornithidae" atlas, several of them using
            // identical rectangles. This ID also satisfies the critter condition.
            if (api.ModLoader.IsModEnabled("dinornithidae"))
            {
                // All prints for this atlas are registered in one callback.
                UVCoordStorage.AddPostInitMethod(() =>
                {
                    // The same rectangle values as the critter bird print, (8, 17, 7, 8).
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.acanthisittidae,
                    [
                        new Vector4(8, 17, 7, 8)
                    ]);

                    // Low values matching the critter bird low rectangle.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.acanthisittidae,
                    [
                        new Vector4(5, 0, 5, 6)
                    ]);

                    // A 9 by 9 rectangle at the origin.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.aegothelidae,
                    [
                        new Vector4(0, 0, 9, 9)
                    ]);

                    // Low 7 by 7 at the origin.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.aegothelidae,
                    [
                        new Vector4(0, 0, 7, 7)
                    ]);

                    // Starts at y 8 and is 9 tall, ending at 17, the registered atlas height; 9
                    // wide matches the atlas width.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.anatidae,
                    [
                        new Vector4(0, 8, 9, 9)
                    ]);

                    // Low starts at y 7 and is 6 tall, ending at 13, the registered low height.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.anatidae,
                    [
                        new Vector4(0, 7, 6, 6)
                    ]);

                    // Identical to the anatidae rectangle, so both prints sample the same region.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.apterygidae,
                    [
                        new Vector4(0, 8, 9, 9)
                    ]);

                    // The same low rectangle as anatidae.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.apterygidae,
                    [
                        new Vector4(0, 7, 6, 6)
                    ]);

                    // The same rectangle again, shared with the two prints above.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.aptornithidae,
                    [
                        new Vector4(0, 8, 9, 9)
                    ]);

                    // The shared low rectangle.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.aptornithidae,
                    [
                        new Vector4(0, 7, 6, 6)
                    ]);

                    // The same (0, 8, 9, 9) region as the three prints above.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.dinornithidae,
                    [
                        new Vector4(0, 8, 9, 9)
                    ]);

                    // The same (0, 7, 6, 6) low region.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.dinornithidae,
                    [
                        new Vector4(0, 7, 6, 6)
                    ]);

                    // Starts at x 19 and y 41, 9 by 10.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.emeidae,
                    [
                        new Vector4(19, 41, 9, 10)
                    ]);

                    // Low at y 8, 7 by 7.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.emeidae,
                    [
                        new Vector4(0, 8, 7, 7)
                    ]);

                    // The same values as the critter duck high rectangle.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.megalapterygidae,
                    [
                        new Vector4(0, 18, 8, 9)
                    ]);

                    // The same values as the critter duck low rectangle.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.megalapterygidae,
                    [
                        new Vector4(0, 0, 5, 6)
                    ]);

                    // The same values as the acanthisittidae registration earlier in this
                    // callback.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.acanthisittidae,
                    [
                        new Vector4(8, 17, 7, 8)
                    ]);

                    // The same low values as before.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.acanthisittidae,
                    [
                        new Vector4(5, 0, 5, 6)
                    ]);

                    // Shares the bird rectangle values.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.rallidae,
                    [
                        new Vector4(8, 17, 7, 8)
                    ]);

                    // Shares the bird low values.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.rallidae,
                    [
                        new Vector4(5, 0, 5, 6)
                    ]);

                    // Shares the bird rectangle values.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.strigopidae,
                    [
                        new Vector4(8, 17, 7, 8)
                    ]);

                    // Shares the bird low values.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.strigopidae,
                    [
                        new Vector4(5, 0, 5, 6)
                    ]);

                    // The (9, 17) size matches the 9 wide rectangles at y 8 to 17, and (7, 13)
                    // matches the low rectangles ending at y 13.
                    UVCoordStorage.RegisterImageSize_High("dinornithidae", new Vector2(9, 17));
                    UVCoordStorage.RegisterImageSize_Low("dinornithidae", new Vector2(7, 13));
                });

                // Files under faunaofthestoneage, in the folder named after the key.
                TexturesManager.AddPostInitMethod(() =>
                {
                    TexturesManager.RegisterTexturePath_High("dinornithidae", "textures/decals/faunaofthestoneage/dinornithidae/high.png");
                    TexturesManager.RegisterTexturePath_Low("dinornithidae", "textures/decals/faunaofthestoneage/dinornithidae/low.png");
                });
            }

            // Queues the rhinocerotidae print with 10 and 6 pixel squares.
            if (api.ModLoader.IsModEnabled("rhinocerotidae"))
            {
                // One rectangle per variant.
                UVCoordStorage.AddPostInitMethod(() =>
                {
                    // The rectangle (0, 0, 10, 10) fills the (10, 10) high size.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.rhinocerotidae,
                    [
                        new Vector4(0, 0, 10, 10)
                    ]);

                    // The rectangle (0, 0, 6, 6) fills the (6, 6) low size.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.rhinocerotidae,
                    [
                        new Vector4(0, 0, 6, 6)
                    ]);

                    // Keyed by the mod ID.
                    UVCoordStorage.RegisterImageSize_High("rhinocerotidae", new Vector2(10, 10));
                    UVCoordStorage.RegisterImageSize_Low("rhinocerotidae", new Vector2(6, 6));
                });

                // Paths share the size key.
                TexturesManager.AddPostInitMethod(() =>
                {
                    TexturesManager.RegisterTexturePath_High("rhinocerotidae", "textures/decals/faunaofthestoneage/rhinocerotidae/high.png");
                    TexturesManager.RegisterTexturePath_Low("rhinocerotidae", "textures/decals/faunaofthestoneage/rhinocerotidae/low.png");
                });
            }

            // This ID also satisfies the critter condition, so both sets are queued.
            if (api.ModLoader.IsModEnabled("casuariidae"))
            {
                // One rectangle per variant.
                UVCoordStorage.AddPostInitMethod(() =>
                {
                    // The rectangle (0, 0, 9, 9) spans the (9, 9) high size.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.casuariidae,
                    [
                        new Vector4(0, 0, 9, 9)
                    ]);

                    // The rectangle (0, 0, 6, 6) spans the (6, 6) low size.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.casuariidae,
                    [
                        new Vector4(0, 0, 6, 6)
                    ]);

                    // Keyed by the mod ID.
                    UVCoordStorage.RegisterImageSize_High("casuariidae", new Vector2(9, 9));
                    UVCoordStorage.RegisterImageSize_Low("casuariidae", new Vector2(6, 6));
                });

                // Paths share the key "casuariidae".
                TexturesManager.AddPostInitMethod(() =>
                {
                    TexturesManager.RegisterTexturePath_High("casuariidae", "textures/decals/faunaofthestoneage/casuariidae/high.png");
                    TexturesManager.RegisterTexturePath_Low("casuariidae", "textures/decals/faunaofthestoneage/casuariidae/low.png");
                });
            }

            // Queues the machairodontinae print, which is wider than it is tall.
            if (api.ModLoader.IsModEnabled("machairodontinae"))
            {
                // High 12 by 9 and low 8 by 6, the same 4:3 ratio.
                UVCoordStorage.AddPostInitMethod(() =>
                {
                    // The rectangle fills the (12, 9) high image.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.machairodontinae,
                    [
                        new Vector4(0, 0, 12, 9)
                    ]);

                    // The rectangle fills the (8, 6) low image.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.machairodontinae,
                    [
                        new Vector4(0, 0, 8, 6)
                    ]);

                    // Keyed by the mod ID.
                    UVCoordStorage.RegisterImageSize_High("machairodontinae", new Vector2(12, 9));
                    UVCoordStorage.RegisterImageSize_Low("machairodontinae", new Vector2(8, 6));
                });

                // Paths share the key "machairodontinae".
                TexturesManager.AddPostInitMethod(() =>
                {
                    TexturesManager.RegisterTexturePath_High("machairodontinae", "textures/decals/faunaofthestoneage/machairodontinae/high.png");
                    TexturesManager.RegisterTexturePath_Low("machairodontinae", "textures/decals/faunaofthestoneage/machairodontinae/low.png");
                });
            }

            // The key used below is "archosaur", not this mod ID, so renaming one does not change
            // the other.
            if (api.ModLoader.IsModEnabled("archosaurfixd"))
            {
                // One ferocidon rectangle per variant.
                UVCoordStorage.AddPostInitMethod(() =>
                {
                    // The rectangle (0, 0, 9, 11) fills the (9, 11) high image.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.ferocidon,
                    [
                        new Vector4(0, 0, 9, 11)
                    ]);

                    // The rectangle (0, 0, 6, 6) fills the (6, 6) low image.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.ferocidon,
                    [
                        new Vector4(0, 0, 6, 6)
                    ]);

                    // Key "archosaur" must match the path key below.
                    UVCoordStorage.RegisterImageSize_High("archosaur", new Vector2(9, 11));
                    UVCoordStorage.RegisterImageSize_Low("archosaur", new Vector2(6, 6));
                });

                // The folder name and key are "archosaur", matching the size key above.
                TexturesManager.AddPostInitMethod(() =>
                {
                    TexturesManager.RegisterTexturePath_High("archosaur", "textures/decals/archosaur/high.png");
                    TexturesManager.RegisterTexturePath_Low("archosaur", "textures/decals/archosaur/low.png");
                });
            }

            // Either ID queues this atlas under the key "fantasycreatures". Both IDs also gate the
            // "draconis" block above, so that set is queued too.
            if (api.ModLoader.IsModEnabled("fantasycreaturesupdate") || api.ModLoader.IsModEnabled("fantasycreatures"))
            {
                // Five EPrintTexture values share one high and one low image.
                UVCoordStorage.AddPostInitMethod(() =>
                {
                    // Starts at y 23 and is 10 tall, ending at 33, the registered atlas height.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.ent,
                    [
                        new Vector4(0, 23, 10, 10)
                    ]);

                    // Low ent rectangle at (5, 5), 5 wide and 6 tall.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.ent,
                    [
                        new Vector4(5, 5, 5, 6)
                    ]);

                    // Goblin at the origin, 6 by 8.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.goblin,
                    [
                        new Vector4(0, 0, 6, 8)
                    ]);

                    // Low goblin at the origin, 5 by 7.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.goblin,
                    [
                        new Vector4(0, 0, 5, 7)
                    ]);

                    // Starts at x 6, the goblin width, so it sits beside it.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.ork,
                    [
                        new Vector4(6, 0, 5, 7)
                    ]);

                    // Starts at x 9 and is 3 wide, ending at 12, the registered low width.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.ork,
                    [
                        new Vector4(9, 0, 3, 4)
                    ]);

                    // Starts at x 11, directly after the ork rectangle that ends at 6 + 5 = 11,
                    // and is 9 wide, ending at 20, the registered high width.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.skeleton,
                    [
                        new Vector4(11, 0, 9, 10)
                    ]);

                    // Low skeleton at x 5, 4 by 4.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.skeleton,
                    [
                        new Vector4(5, 0, 4, 4)
                    ]);

                    // Starts at y 8, 13 wide and 15 tall.
                    UVCoordStorage.RegisterPrintTexture_High(EPrintTexture.treant,
                    [
                        new Vector4(0, 8, 13, 15)
                    ]);

                    // Low treant starts at y 7 and is 6 tall, ending at 13, the registered low
                    // height.
                    UVCoordStorage.RegisterPrintTexture_Low(EPrintTexture.treant,
                    [
                        new Vector4(0, 7, 5, 6)
                    ]);

                    // The (20, 33) and (12, 13) sizes match the farthest rectangle edges traced
                    // above: skeleton and ent for high, ork and treant for low.
                    UVCoordStorage.RegisterImageSize_High("fantasycreatures", new Vector2(20, 33));
                    UVCoordStorage.RegisterImageSize_Low("fantasycreatures", new Vector2(12, 13));
                });

                // Paths share the key "fantasycreatures", whichever of the two IDs triggered the
                // block.
                TexturesManager.AddPostInitMethod(() =>
                {
                    TexturesManager.RegisterTexturePath_High("fantasycreatures", "textures/decals/fantasycreatures/high.png");
                    TexturesManager.RegisterTexturePath_Low("fantasycreatures", "textures/decals/fantasycreatures/low.png");
                });
            }
        }
    }
}
