namespace CitySim.Simulation.Core
{
    /// <summary>
    /// One parsed data file kept on its own (not merged into the simulation's GameData bag), read
    /// by dotted key as GameData reads it; the region terrain options come from one.
    /// </summary>
    public sealed class DataTable
    {
        private readonly GameData _values = new GameData();

        public static DataTable Parse(string text)
        {
            var t = new DataTable();
            t._values.Load(text);
            return t;
        }

        public int Int(string key) => _values.Int(key);
    }
}
