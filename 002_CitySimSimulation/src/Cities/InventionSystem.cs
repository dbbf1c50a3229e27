using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities;

// Invention years: a base year per invention plus a random per-game offset drawn from the
// economy generator, and the release pass on the configured day and month.
public sealed class InventionSystem
{
    private readonly int _releaseDay;
    private readonly int _releaseMonth;
    public bool AllAvailable;

    /// <summary>
    /// One base year per invention, drawn in index order at construction. The number of draws fixes
    /// where later economy draws fall.
    /// </summary>
    public readonly int[] Year = new int[17];
    public readonly bool[] Announced = new bool[17];

    public InventionSystem(IRandom economyRng, GameData d)
    {
        var span = d.Int("inventions.random_span");
        for (var i = 0; i < Year.Length; i++)
            Year[i] = d.Int("inventions.base_years." + i) + economyRng.Below(span);
        _releaseDay = d.Int("inventions.release_day");
        _releaseMonth = d.Int("inventions.release_month");
    }

    // Whether an invention is available in the given year.
    public bool Available(Invention inv, int year) => AllAvailable || Year[(int)inv] <= year;

    // The release pass: every not-yet-announced invention whose year has arrived is
    // announced on the release day and month. Inventions dated at or before the founding
    // year are marked announced without being counted. The return is how many were
    // announced this pass.
    public int Release(int year, int month, int day, int foundingYear)
    {
        var announced = 0;
        if (AllAvailable)
        {
            for (var i = 0; i < Announced.Length; i++)
                Announced[i] = true;
            return 0;
        }

        for (var i = 0; i < Year.Length; i++)
        {
            if (Announced[i]) continue;
            // Inventions due by the founding year are marked silently on any date. Later ones wait
            // for the exact release day and month of a year at or after their own.
            if (Year[i] <= foundingYear)
                Announced[i] = true;
            else if (Year[i] <= year && month == _releaseMonth && day == _releaseDay)
            {
                Announced[i] = true;
                announced++;
            }
        }

        return announced;
    }
}
