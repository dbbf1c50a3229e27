/*
 * Static tables describe the mock interface's build menus and analysis layers as plain data, with
 * no logic. Groups holds eleven menu groups, each carrying its own array of Tool entries, and
 * Layers holds twelve id and display-name pairs. Every value is text or a flag for display: costs,
 * era notes and lock reasons are strings. Nothing here checks or acts on them. The static fields
 * are set up once when the class is first used, in the order written.
 */
using CitySim;

namespace CitySim.UiMock {
    /// <summary>
    /// The mock interface's build menus and analysis layers.
    /// </summary>
    public static class UiFrameData {

        /// <summary>
        /// One build-menu group: an id, the texts shown for it and the tools it offers. As a
        /// struct, it is copied by value when assigned to a local variable.
        /// </summary>
        public struct Group {
            /// <summary>
            /// Group ids repeat elsewhere: "bulldoze" and "query" are also the ids of their own
            /// single tool, "water" is also a terrain tool, and "transit", "power" and "water" are
            /// also layer ids, so an id alone does not say which list it came from.
            /// </summary>
            public string Id;
            /// <summary>
            /// The group's display name, such as "Roads and motorways".
            /// </summary>
            public string Name;
            /// <summary>
            /// A short instruction on how the group's tools are applied, such as "Drag a rectangle"
            /// or "Click a tile".
            /// </summary>
            public string Hint;
            /// <summary>
            /// A longer sentence of guidance for the group as a whole. It is shown text only and is
            /// not enforced by anything in this class.
            /// </summary>
            public string Foot;
            /// <summary>
            /// Every group defined below has at least one tool; bulldoze and query each have
            /// exactly one.
            /// </summary>
            public Tool[] Tools;
        }

        /// <summary>
        /// One entry in a group's menu. Cost, Note and Locked are independent, so a tool can carry
        /// a note without being locked.
        /// </summary>
        public struct Tool {
            /// <summary>
            /// Tool ids are unique within the arrays below but not across all ids here; for
            /// example, "water" is both a group id and a terrain tool id, and "junction" and
            /// "road-junction" are different tools.
            /// </summary>
            public string Id;
            public string Name;
            /// <summary>
            /// Cost is display text, not a number. It holds forms such as "$5", "$1,000",
            /// "$100,000+", "granted" and "free", so any arithmetic would need its own parsing, and
            /// the non-numeric forms have no amount at all.
            /// </summary>
            public string Cost;
            /// <summary>
            /// Most tools leave Note as the empty string. Era notes such as "From about 1920" and
            /// states such as "No disaster in progress" are only text; nothing here ties them to
            /// Locked or to the game's date.
            /// </summary>
            public string Note;
            /// <summary>
            /// Left unset, this is false. Only four tools set it to true: the junction piece, the
            /// roundabout, the tunnel and the terrain water tool, and each of them has a "Not built
            /// yet" note.
            /// </summary>
            public bool Locked;
        }

        /// <summary>
        /// The group order and each group's tool order are kept exactly as written, since nothing
        /// in this class sorts them. The field is readonly, but that fixes only the array
        /// reference; the array's elements can still be replaced at run time.
        /// </summary>
        public static readonly Group[] Groups = new Group[] {
            new Group { Id = "bulldoze", Name = "Bulldoze", Hint = "Click or drag, $1 a tile",
                Foot = "Rubble must be cleared before a zone regrows.",
                Tools = new[] { new Tool { Id = "bulldoze", Name = "Bulldoze", Cost = "$1", Note = "" } } },

            new Group { Id = "zone", Name = "Zones", Hint = "Drag a rectangle",
                Foot = "Light zones only ever grow single homes or shops; dense zones grow to 3x3 (spec 02).",
                Tools = new[] {
                    new Tool { Id = "zone-res-light", Name = "Residential, light", Cost = "$5", Note = "" },
                    new Tool { Id = "zone-res-dense", Name = "Residential, dense", Cost = "$10", Note = "" },
                    new Tool { Id = "zone-com-light", Name = "Commercial, light", Cost = "$5", Note = "" },
                    new Tool { Id = "zone-com-dense", Name = "Commercial, dense", Cost = "$10", Note = "" },
                    new Tool { Id = "zone-ind-light", Name = "Industrial, light", Cost = "$5", Note = "" },
                    new Tool { Id = "zone-ind-dense", Name = "Industrial, dense", Cost = "$10", Note = "" },
                    new Tool { Id = "zone-sea", Name = "Seaport", Cost = "$150", Note = "" },
                    new Tool { Id = "zone-air", Name = "Airport", Cost = "$250", Note = "From about 1920" },
                    new Tool { Id = "zone-none", Name = "Dezone", Cost = "$1", Note = "" } } },

            new Group { Id = "road", Name = "Roads and motorways", Hint = "Drag along a line",
                Foot = "Roads snap to the grid; junctions and roundabouts are placed pieces (R-26).",
                Tools = new[] {
                    new Tool { Id = "road", Name = "Street", Cost = "$10", Note = "" },
                    new Tool { Id = "mainroad", Name = "Main Road", Cost = "$20", Note = "Dark, four lanes; upgrades a street for the difference" },
                    new Tool { Id = "road-junction", Name = "Junction piece", Cost = "$10", Locked = true, Note = "Not built yet" },
                    new Tool { Id = "road-roundabout", Name = "Roundabout", Cost = "$40", Locked = true, Note = "Not built yet" },
                    new Tool { Id = "bridge", Name = "Bridge (causeway)", Cost = "$25", Note = "Lay a road across water" },
                    new Tool { Id = "tunnel", Name = "Tunnel", Cost = "$150", Locked = true, Note = "Not built yet" },
                    new Tool { Id = "highway", Name = "Motorway", Cost = "$100", Note = "From about 1920" },
                    new Tool { Id = "onramp", Name = "On-ramp", Cost = "$25", Note = "From about 1920" },
                    new Tool { Id = "connection", Name = "Neighbour connection", Cost = "$1,000", Note = "" } } },

            new Group { Id = "transit", Name = "Rail, subway, buses", Hint = "Drag or place",
                Foot = "Stations are where trips start; track alone does not count.",
                Tools = new[] {
                    new Tool { Id = "rail", Name = "Rail", Cost = "$25", Note = "" },
                    new Tool { Id = "rail-depot", Name = "Rail depot", Cost = "$500", Note = "" },
                    new Tool { Id = "subway", Name = "Subway", Cost = "$100", Note = "" },
                    new Tool { Id = "subway-station", Name = "Subway station", Cost = "$250", Note = "" },
                    new Tool { Id = "junction", Name = "Subway to rail junction", Cost = "$250", Note = "" },
                    new Tool { Id = "bus", Name = "Bus depot", Cost = "$250", Note = "From about 1910" },
                    new Tool { Id = "bus-stop", Name = "Bus stop", Cost = "$50", Note = "On a pavement; buses come from a depot within 2 km" } } },

            new Group { Id = "power", Name = "Power", Hint = "Place",
                Foot = "Plants need the invention of their era; lines cross roads.",
                Tools = new[] {
                    new Tool { Id = "line", Name = "Power line", Cost = "$5", Note = "" },
                    new Tool { Id = "coal", Name = "Coal plant", Cost = "$4,000", Note = "" },
                    new Tool { Id = "hydro", Name = "Hydro", Cost = "$400", Note = "" },
                    new Tool { Id = "oil", Name = "Oil plant", Cost = "$6,600", Note = "" },
                    new Tool { Id = "gas", Name = "Gas plant", Cost = "$2,000", Note = "From about 1940" },
                    new Tool { Id = "nuclear", Name = "Nuclear plant", Cost = "$15,000", Note = "From about 1950" },
                    new Tool { Id = "wind", Name = "Wind turbine", Cost = "$100", Note = "From about 1970" },
                    new Tool { Id = "solar", Name = "Solar plant", Cost = "$1,300", Note = "From about 1980" },
                    new Tool { Id = "microwave", Name = "Microwave plant", Cost = "$28,000", Note = "From about 2020" },
                    new Tool { Id = "fusion", Name = "Fusion plant", Cost = "$40,000", Note = "From about 2050" } } },

            new Group { Id = "water", Name = "Water", Hint = "Place or drag pipes",
                Foot = "Pipes are underground; pumps near fresh water give the most.",
                Tools = new[] {
                    new Tool { Id = "pipe", Name = "Pipe", Cost = "$3", Note = "" },
                    new Tool { Id = "pump", Name = "Pump", Cost = "$100", Note = "" },
                    new Tool { Id = "tower", Name = "Water tower", Cost = "$250", Note = "" },
                    new Tool { Id = "treatment", Name = "Treatment plant", Cost = "$500", Note = "From about 1925" },
                    new Tool { Id = "desal", Name = "Desalination plant", Cost = "$1,000", Note = "From about 1980" } } },

            new Group { Id = "civic", Name = "Services and rewards", Hint = "Place",
                Foot = "Police and fire cover their own area; hospitals and schools count city-wide.",
                Tools = new[] {
                    new Tool { Id = "police", Name = "Police station", Cost = "$500", Note = "" },
                    new Tool { Id = "fire", Name = "Fire station", Cost = "$500", Note = "" },
                    new Tool { Id = "hospital", Name = "Hospital", Cost = "$500", Note = "" },
                    new Tool { Id = "school", Name = "School", Cost = "$250", Note = "" },
                    new Tool { Id = "college", Name = "College", Cost = "$1,000", Note = "" },
                    new Tool { Id = "library", Name = "Library", Cost = "$500", Note = "" },
                    new Tool { Id = "museum", Name = "Museum", Cost = "$1,000", Note = "" },
                    new Tool { Id = "prison", Name = "Prison", Cost = "$3,000", Note = "" },
                    new Tool { Id = "reward-mayor", Name = "Mayor's house", Cost = "granted", Note = "Granted at a population milestone" },
                    new Tool { Id = "reward-hall", Name = "City hall", Cost = "granted", Note = "Granted at a population milestone" },
                    new Tool { Id = "reward-statue", Name = "Statue", Cost = "granted", Note = "Granted at a population milestone" },
                    new Tool { Id = "reward-dome", Name = "Dome", Cost = "granted", Note = "Granted at a population milestone" },
                    new Tool { Id = "arco-0", Name = "Arcology A (industrial)", Cost = "$100,000+", Note = "Above 120,000 people" },
                    new Tool { Id = "arco-1", Name = "Arcology B (garden)", Cost = "$100,000+", Note = "Above 120,000 people" },
                    new Tool { Id = "arco-2", Name = "Arcology C (shadow)", Cost = "$100,000+", Note = "Above 120,000 people" },
                    new Tool { Id = "arco-3", Name = "Arcology D (rocket)", Cost = "$100,000+", Note = "Above 120,000 people" } } },

            new Group { Id = "park", Name = "Parks and recreation", Hint = "Place",
                Foot = "Big parks, zoos, stadiums and marinas raise the residential cap.",
                Tools = new[] {
                    new Tool { Id = "park-small", Name = "Small park", Cost = "$20", Note = "" },
                    new Tool { Id = "park-big", Name = "Big park", Cost = "$150", Note = "" },
                    new Tool { Id = "zoo", Name = "Zoo", Cost = "$3,000", Note = "" },
                    new Tool { Id = "stadium", Name = "Stadium", Cost = "$5,000", Note = "" },
                    new Tool { Id = "marina", Name = "Marina", Cost = "$1,000", Note = "" } } },

            new Group { Id = "terrain", Name = "Landscape", Hint = "Click or drag",
                Foot = "Raise, lower, level, water, trees.",
                Tools = new[] {
                    new Tool { Id = "raise", Name = "Raise", Cost = "$25", Note = "" },
                    new Tool { Id = "lower", Name = "Lower", Cost = "$25", Note = "" },
                    new Tool { Id = "level", Name = "Level", Cost = "$25", Note = "" },
                    new Tool { Id = "water", Name = "Water", Cost = "$100", Locked = true, Note = "Not built yet: changes the island's water" },
                    new Tool { Id = "trees", Name = "Trees", Cost = "$3", Note = "" } } },

            new Group { Id = "query", Name = "Query", Hint = "Click a tile",
                Foot = "Shows land value, pollution, crime, power and water for any tile; a panel for buildings.",
                Tools = new[] {
                    new Tool { Id = "query", Name = "Query tile or building", Cost = "free", Note = "" } } },

            new Group { Id = "emergency", Name = "Emergency", Hint = "Only during a disaster",
                Foot = "One unit per police or fire station, plus the base.",
                Tools = new[] {
                    new Tool { Id = "unit-fire", Name = "Fire unit", Cost = "free", Note = "No disaster in progress" },
                    new Tool { Id = "unit-police", Name = "Police unit", Cost = "free", Note = "No disaster in progress" },
                    new Tool { Id = "unit-military", Name = "Military unit", Cost = "free", Note = "No base yet" } } }
        };

        /// <summary>The analysis layers: a stable id and the name shown for it.</summary>
        public static readonly string[][] Layers = new[] {
            new[] { "form", "City form" },
            new[] { "roads", "Roads and traffic" },
            new[] { "load", "Traffic load" },
            new[] { "jt", "Journey time" },
            new[] { "transit", "Public transport" },
            new[] { "power", "Power grid" },
            new[] { "water", "Water system" },
            new[] { "pop", "Population density and growth" },
            new[] { "crime", "Crime and police cover" },
            new[] { "poll", "Pollution" },
            new[] { "value", "Land value" },
            new[] { "serv", "Services: fire, schools" }
        };
    }
}
