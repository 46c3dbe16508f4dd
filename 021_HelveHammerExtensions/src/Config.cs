namespace HelveHammerExtensions
{
    /// <summary>
    /// Settings read from and written back to helvehammerext.json; missing properties keep the
    /// defaults set here.
    /// </summary>
    public class Config
    {
        /// <summary>
        /// Default workable state of recipes that are not better defined
        /// </summary>
        public bool DefaultWorkable { get; set; } = true;

        /// <summary>
        /// If true, makes all recipes workable. Overrules DefaultWorkable
        /// </summary>
        public bool AllWorkable { get; set; }

        /// <summary>
        /// Minimum tier for recipes to be workable
        /// </summary>
        public int AnvilTier { get; set; } = 3;
    }
}
