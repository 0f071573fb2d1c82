namespace Ocean_Leak_Test.Source
{
    /// <summary>
    /// Pass and fail counters of the production test; Total and Yields follow from them.
    /// </summary>
    public class TestCount
    {
        public int Pass { get; set; }
        public int Fail { get; set; }

        public int Total => Pass + Fail;

        /// <summary>
        /// Share of passes in percent, 0 while nothing has been tested.
        /// </summary>
        public double Yields => Total == 0 ? 0 : Pass * 100.0 / Total;
    }
}
