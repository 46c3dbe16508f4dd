// Stand-in for the engine's food and perishing types: nutrition, transition properties and their state on a stack.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    /// <summary>Indexes arrays: Fruit..Unknown are 0..5.</summary>
    public enum EnumFoodCategory { Fruit = 0, Vegetable = 1, Protein = 2, Grain = 3, Dairy = 4, Unknown = 5, NoNutrition = -1 }

    public class FoodNutritionProperties
    {
        public EnumFoodCategory FoodCategory;
        public float Satiety;
        public float Health;
        public float Intoxication;
        public JsonItemStack EatenStack;

        public FoodNutritionProperties Clone() => (FoodNutritionProperties)MemberwiseClone();
        public float Psychedelic;
    }

    public enum EnumTransitionType { Perish, Dry, Burn, Cure, Ripen, Melt, Harden, Convert }

    public class TransitionableProperties
    {
        public EnumTransitionType Type;
        public NatFloat FreshHours = NatFloat.Zero;
        public NatFloat TransitionHours = NatFloat.Zero;
        public JsonItemStack TransitionedStack;
        public float TransitionRatio = 1;
    }

    /// <summary>How far a stack has come along one of its transitions.</summary>
    public class TransitionState
    {
        public TransitionableProperties Props;
        public float FreshHours;
        public float TransitionHours;
        public float TransitionedHours;
        public float FreshHoursLeft;
        /// <summary>0 while fresh, then up to 1 when fully transitioned.</summary>
        public float TransitionLevel;
    }
}
