using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace PandaHearth.Inventory
{
    /// <summary>
    /// Baking state of one bake slot. A stack's browning threshold and full bake time come from its
    /// combustible properties (melting point and melting duration).
    /// </summary>
    public class HearthBakeSlot
    {
        public float BakeProgress { get; set; }
        public float SlotHeat { get; set; } = 20f;
        public float BrowningThreshold { get; set; }
        public float FullBakeDuration { get; set; }
        public float RiseFactor { get; set; } = 1f;

        public HearthBakeSlot()
        {
        }

        public HearthBakeSlot(ItemStack stack)
        {
            var props = stack?.Collectible?.CombustibleProps;
            BrowningThreshold = props?.MeltingPoint ?? 0;
            FullBakeDuration  = props?.MeltingDuration ?? 0;
        }

        public void WriteToTree(ITreeAttribute tree, int index)
        {
            tree.SetFloat("bakeProgress" + index, BakeProgress);
            tree.SetFloat("slotHeat" + index, SlotHeat);
            tree.SetFloat("browning" + index, BrowningThreshold);
            tree.SetFloat("bakeDuration" + index, FullBakeDuration);
            tree.SetFloat("rise" + index, RiseFactor);
        }

        public static HearthBakeSlot ReadFromTree(ITreeAttribute tree, int index)
        {
            return new HearthBakeSlot
            {
                BakeProgress      = tree.GetFloat("bakeProgress" + index),
                SlotHeat          = tree.GetFloat("slotHeat" + index, 20f),
                BrowningThreshold = tree.GetFloat("browning" + index),
                FullBakeDuration  = tree.GetFloat("bakeDuration" + index),
                RiseFactor        = tree.GetFloat("rise" + index, 1f),
            };
        }
    }
}
