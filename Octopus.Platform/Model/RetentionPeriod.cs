namespace Octopus.Platform.Model
{
    public enum RetentionUnit
    {
        Days,
        Items
    }

    /// <summary>
    /// How many days or items to keep; zero to keep for ever.
    /// </summary>
    public class RetentionPeriod
    {
        public RetentionPeriod(int quantityToKeep, RetentionUnit unit)
        {
            QuantityToKeep = quantityToKeep;
            Unit = unit;
        }

        public int QuantityToKeep { get; private set; }
        public RetentionUnit Unit { get; private set; }

        public bool ShouldKeepForever
        {
            get { return QuantityToKeep == 0; }
        }

        public static RetentionPeriod KeepForever()
        {
            return new RetentionPeriod(0, RetentionUnit.Items);
        }
    }
}
