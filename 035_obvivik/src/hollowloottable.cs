/*
 * Builds random loot for tree hollows from three hard-coded pools of item and block codes. GetLoot
 * makes three draws. Each draw picks a pool by a 70/25/5 percent roll, an entry uniformly within
 * that pool, and a count between the entry's Min and Max inclusive. A code is looked up as an item
 * first and as a block second, and a code that resolves to neither gives no stack for that draw.
 * Codes starting with game:gem- get a rolled potential attribute, and each instance owns an
 * unseeded Random, so results differ between instances and runs.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace obvivik.src
{
    //Class containing the data and logic for the loot in a Tree Hollow
    public class hollowloottable
    {
        //Defining containers for classs
        public List<WeightedItem> Common = new();
        /// <summary>
        /// A pool's chance comes only from the roll in GetLoot, not from its size or list order;
        /// every pool must hold at least one entry, since indexing an empty list throws.
        /// </summary>
        public List<WeightedItem> Rare = new();
        public List<WeightedItem> Epic = new();

        /// <summary>
        /// Unseeded, so loot does not follow the world seed.
        /// </summary>
        private Random rand = new Random();

        /// <summary>
        /// One pool entry, holding the asset code and the inclusive bounds of its stack size.
        /// </summary>
        public class WeightedItem
        {
            public string Code;
            public int Min;
            public int Max;

            public string Potential;
        }

        /// <summary>
        /// Fills 25 common, 18 rare and 17 epic entries; within a pool each is equally likely, so
        /// one common entry comes up on 70/25 = 2.8 percent of draws and one epic entry on 5/17,
        /// about 0.29 percent.
        /// </summary>
        public hollowloottable()
        {
            //Don't Forget to add your custom items here.

            //Common Pool
            Common.Add(new WeightedItem { Code = "game:treeseed-oak", Min = 1, Max = 2 });
            Common.Add(new WeightedItem { Code = "game:treeseed-pine", Min = 1, Max = 2 });
            Common.Add(new WeightedItem { Code = "game:treeseed-walnut", Min = 1, Max = 2 });
            Common.Add(new WeightedItem { Code = "game:treeseed-maple", Min = 1, Max = 2 });
            Common.Add(new WeightedItem { Code = "game:treeseed-larch", Min = 1, Max = 2 });
            Common.Add(new WeightedItem { Code = "game:treeseed-birch", Min = 1, Max = 2 });
            Common.Add(new WeightedItem { Code = "game:seeds-spelt", Min = 1, Max = 2 });
            Common.Add(new WeightedItem { Code = "game:seeds-turnip", Min = 1, Max = 2 });
            Common.Add(new WeightedItem { Code = "game:seeds-rye", Min = 1, Max = 2 });
            Common.Add(new WeightedItem { Code = "game:seeds-carrot", Min = 1, Max = 2 });
            Common.Add(new WeightedItem { Code = "game:seeds-flax", Min = 1, Max = 2 });
            Common.Add(new WeightedItem { Code = "game:seeds-parsnip", Min = 1, Max = 2 });
            Common.Add(new WeightedItem { Code = "game:seeds-cabbage", Min = 1, Max = 2 });
            Common.Add(new WeightedItem { Code = "game:seeds-onion", Min = 1, Max = 2 });
            Common.Add(new WeightedItem { Code = "game:seeds-amaranth", Min = 1, Max = 2 });
            Common.Add(new WeightedItem { Code = "game:seeds-fennel", Min = 1, Max = 2 });
            Common.Add(new WeightedItem { Code = "game:feather", Min = 1, Max = 4 });
            Common.Add(new WeightedItem { Code = "game:flaxfibers", Min = 1, Max = 4 });
            Common.Add(new WeightedItem { Code = "game:resin", Min = 1, Max = 4 });
            Common.Add(new WeightedItem { Code = "game:bone", Min = 1, Max = 4 });
            Common.Add(new WeightedItem { Code = "game:ore-quartz", Min = 1, Max = 4 });
            // Clay entries start at 3, so they always give 3 to 5.
            Common.Add(new WeightedItem { Code = "game:clay-blue", Min = 3, Max = 5 });
            Common.Add(new WeightedItem { Code = "game:clay-red", Min = 3, Max = 5 });
            Common.Add(new WeightedItem { Code = "game:creature-earthworm-dead", Min = 1, Max = 2 });
            Common.Add(new WeightedItem { Code = "game:fat", Min = 1, Max = 4 });

            //Rare Pool
            Rare.Add(new WeightedItem { Code = "game:treeseed-ebony", Min = 1, Max = 2 });
            Rare.Add(new WeightedItem { Code = "game:treeseed-acacia", Min = 1, Max = 2 });
            Rare.Add(new WeightedItem { Code = "game:treeseed-purpleheart", Min = 1, Max = 2 });
            Rare.Add(new WeightedItem { Code = "game:treeseed-redwood", Min = 1, Max = 2 });
            Rare.Add(new WeightedItem { Code = "game:treeseed-kapok", Min = 1, Max = 2 });
            Rare.Add(new WeightedItem { Code = "game:treeseed-greenspirecypress", Min = 1, Max = 2 });
            Rare.Add(new WeightedItem { Code = "game:treeseed-baldcypress", Min = 1, Max = 2 });
            Rare.Add(new WeightedItem { Code = "game:seeds-rice", Min = 1, Max = 2 });
            Rare.Add(new WeightedItem { Code = "game:seeds-pumpkin", Min = 1, Max = 2 });
            Rare.Add(new WeightedItem { Code = "game:seeds-pineapple", Min = 1, Max = 2 });
            Rare.Add(new WeightedItem { Code = "game:seeds-cassava", Min = 1, Max = 2 });
            Rare.Add(new WeightedItem { Code = "game:seeds-peanut", Min = 1, Max = 2 });
            Rare.Add(new WeightedItem { Code = "game:seeds-sunflower", Min = 1, Max = 2 });
            Rare.Add(new WeightedItem { Code = "game:seeds-licorice", Min = 1, Max = 2 });
            Rare.Add(new WeightedItem { Code = "game:honeycomb", Min = 2, Max = 4 });
            Rare.Add(new WeightedItem { Code = "game:arrowhead-*", Min = 3, Max = 4 });
            Rare.Add(new WeightedItem { Code = "game:clearquarts", Min = 2, Max = 3 });
            Rare.Add(new WeightedItem { Code = "game:clay-fire", Min = 3, Max = 5 });

            //Epic Pool
            Epic.Add(new WeightedItem { Code = "game:gear-rusty", Min = 1, Max = 3 });
            // Min and Max of 1 fix the count at exactly one.
            Epic.Add(new WeightedItem { Code = "game:gear-temporal", Min = 1, Max = 1 });
            Epic.Add(new WeightedItem { Code = "game:smokeyquartz", Min = 1, Max = 2 });
            Epic.Add(new WeightedItem { Code = "game:amethyst", Min = 1, Max = 2 });
            Epic.Add(new WeightedItem { Code = "game:rosequartz", Min = 1, Max = 2 });
            Epic.Add(new WeightedItem { Code = "game:lapislazuli", Min = 1, Max = 2 });
            Epic.Add(new WeightedItem { Code = "game:treeseed-crimsonkingmaple", Min = 1, Max = 1 });
            Epic.Add(new WeightedItem { Code = "game:gem-diamond-rough", Min = 1, Max = 1, Potential = "low"});
            Epic.Add(new WeightedItem { Code = "game:gem-emerald-rough", Min = 1, Max = 1, Potential = "low" });
            Epic.Add(new WeightedItem { Code = "game:gem-olivine_peridot-rough", Min = 1, Max = 1, Potential = "low" });
            Epic.Add(new WeightedItem { Code = "game:fruitingbushcutting-blackberry-free", Min = 1, Max = 1 });
            Epic.Add(new WeightedItem { Code = "game:fruitingbushcutting-beautyberry-free", Min = 1, Max = 1 });
            Epic.Add(new WeightedItem { Code = "game:fruitingbushcutting-blueberry-free", Min = 1, Max = 1 });
            Epic.Add(new WeightedItem { Code = "game:fruitingbushcutting-cloudberry-free", Min = 1, Max = 1 });
            Epic.Add(new WeightedItem { Code = "game:fruitingbushcutting-cranberry-free", Min = 1, Max = 1 });
            Epic.Add(new WeightedItem { Code = "game:fruitingbushcutting-raspberry-free", Min = 1, Max = 1 });
            Epic.Add(new WeightedItem { Code = "game:fruitingbushcutting-strawberry-free", Min = 1, Max = 1 });
        }

        /// <summary>
        /// Uniform roll from 0 to 99: 0-69 gives low (70 percent), 70-94 medium (25 percent), 95-99
        /// high (5 percent).
        /// </summary>
        private string RollGemPotential()
        {
            int roll = rand.Next(100);

            if (roll < 70) 
            {
                return "low";
            }
            if (roll < 95)
            {
                return "medium"; 
            }
            return "high";

        }

        //Returns an ItemStack list based on a weighted pull set
        public List<ItemStack> GetLoot(ICoreAPI api)
        {

            var loot = new List<ItemStack>();

            // The three draws are independent, so the same entry can come up more than once as
            // separate stacks.
            for (int i = 0; i < 3; i++) //Picking 3 items from the weighted pools here
            {
                // The same 0-99 bands as gem potential: 0-69 picks Common, 70-94 Rare, 95-99 Epic.
                int roll = rand.Next(100);
                WeightedItem choice;

                // After the pool, an index is drawn uniformly within it; the count uses Max + 1
                // because Next's upper bound is exclusive, so Min 1, Max 4 gives 1, 2, 3 or 4.
                if (roll < 70) choice = Common[rand.Next(Common.Count)];
                else if (roll < 95) choice = Rare[rand.Next(Rare.Count)];
                else choice = Epic[rand.Next(Epic.Count)];

                //Defines Item Stack per Loot Roll
                int amount = rand.Next(choice.Min, choice.Max + 1);
                var assetloc = new AssetLocation(choice.Code);

                // Items are looked up first; only when that fails is the same code tried as a
                // block.
                var item = api.World.GetItem(assetloc);

                Block blockReference = null;

                //Check if Loot is a Block first before adding to fail case.
                if (item == null)
                {
                    blockReference = api.World.GetBlock(assetloc);
                }

                if (item != null)
                {
                    var Stack = new ItemStack(item, amount);

                    // Only item stacks whose code starts with game:gem- get the potential
                    // attribute.
                    if (choice.Code.StartsWith("game:gem-"))
                    {
                        string Potential = RollGemPotential();
                        Stack.Attributes.SetString("potential",Potential);
                    }
                    
                    
                    loot.Add(Stack);
                }
                else if (blockReference != null)
                {
                    // Block results get the rolled amount but no potential.
                    var Stack = new ItemStack(blockReference, amount);
                    loot.Add(Stack);
                }
            }
            // Holds zero to three stacks; draws whose code resolved to nothing add none.
            return loot;
        }

    }
}
