using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities;

/// <summary>
/// Twelve weathers, each with targets for heat, wind and rain that the readings ease toward.
/// </summary>
public sealed class WeatherSystem {
    /// <summary>
    /// These index the target arrays. Blizzard and above are the severe kinds that never stay by
    /// the stay roll.
    /// </summary>
    public const int Cold = 0, Clear = 1, Hot = 2, Foggy = 3, Chilly = 4, Overcast = 5, Snow = 6, Rainy = 7,
        Windy = 8, Blizzard = 9, Hurricane = 10, Tornado = 11;

    private readonly IRandom _rng;

    // Frozen from the fixture.
    private readonly int[] _tHeat, _tWind, _tRain;
    private readonly int[][] _seasonWeights;
    private readonly int _approach, _stayPct;
    private readonly int _blizzardChance, _hurricaneChance, _tornadoChance;

    public int Type, Heat, Wind, Rain;

    public WeatherSystem(IRandom weatherRng, GameData d) {
        _rng = weatherRng;
        _tHeat = d.IntArray("weather.targets.heat"); _tWind = d.IntArray("weather.targets.wind"); _tRain = d.IntArray("weather.targets.rain");
        _seasonWeights = [d.IntArray("weather.season_weights.winter"), d.IntArray("weather.season_weights.spring"),
            d.IntArray("weather.season_weights.summer"), d.IntArray("weather.season_weights.autumn")];
        _approach = d.Int("weather.approach_fraction"); _stayPct = d.Int("weather.stay_chance_pct");
        _blizzardChance = d.Int("weather.special.blizzard_after_snow_winter");
        _hurricaneChance = d.Int("weather.special.hurricane_after_rain_spring_autumn");
        _tornadoChance = d.Int("weather.special.tornado_after_windy_summer");
        // The starting weather and readings.
        Type = d.Int("weather.start_type"); Heat = d.Int("weather.start_heat"); Wind = d.Int("weather.start_wind"); Rain = d.Int("weather.start_rain");
    }

    /// <summary>
    /// Months 11, 0 and 1 give season 0, months 2 to 4 give 1, and so on. This indexes the weights
    /// as winter, spring, summer, autumn.
    /// </summary>
    public static int Season(int month) => ((month + 1) % 12) / 3;

    /// <summary>Once per month: maybe turn severe or change the weather, then ease the readings toward its targets.</summary>
    public void Update(int month) {
        int season = Season(month);

        // && short-circuits, so the generator is drawn only when type and season match; reordering
        // these tests changes every later roll.
        if (Type == Snow && season == 0 && _rng.Below(_blizzardChance) == 0) Type = Blizzard;
        else if (Type is Rainy && season is 1 or 3 && _rng.Below(_hurricaneChance) == 0) Type = Hurricane;
        else if (Type == Windy && season == 2 && _rng.Below(_tornadoChance) == 0) Type = Tornado;
        // A non-severe weather may stay as it is.
        else if (Type < Blizzard && _rng.Below(100) < _stayPct) { /* stays */ }
        else {
            int[] w = _seasonWeights[season];
            int sum = 0; foreach (int x in w) sum += x;
            int pick = _rng.Below(sum);
            Type = Cold;
            // A weighted pick. Example: weights 2, 5, 3 give sum 10; picks 0–1 give type 0, 2–6
            // type 1, 7–9 type 2.
            for (int i = 0; i < w.Length; i++) { if (pick < w[i]) { Type = i; break; } pick -= w[i]; }
        }

        // Each reading eases toward the weather's target by an integer fraction of the gap.
        Heat += (_tHeat[Type] - Heat) / _approach;
        Wind += (_tWind[Type] - Wind) / _approach;
        Rain += (_tRain[Type] - Rain) / _approach;
    }
}
