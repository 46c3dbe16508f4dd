namespace ForgivingQuench
{
    /// <summary>
    /// Read as a percentage of maximum durability; the default of 30 removes 30 of 100 durability
    /// per failed quench.
    /// </summary>
    public class ForgivingQuenchConfig
    {
        // Of maximium durability
        public int QuenchFailDurabilityLoss = 30;
    }
}
