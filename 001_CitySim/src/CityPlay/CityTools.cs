using System;
using System.Collections.Generic;
using CitySim.Simulation.Cities;
using CitySim.Simulation.Core;
using CitySim.UiMock;
using UnityEngine;

namespace CitySim.CityPlay
{
    /// <summary>The city's tool loop. Every frame the tile under the pointer is picked and the rail's tool
    /// (<see cref="ActiveTool"/>, an id of <see cref="UiFrameData.Groups"/>) is planned there as the
    /// simulation's command with its price; a click or a drag applies it through <see cref="CityGame.Do"/>.
    /// <see cref="Script"/> is the text form of the same tools ("road,10,10,20,10"), on the same path.</summary>
    public sealed class CityTools : MonoBehaviour
    {
        /// <summary>The bulldoze pane's option: the right button bulldozes whatever tool is picked.</summary>
        public static bool RightClickBulldoze;

        public Func<string> ActiveTool;
        public Action ClearTool;
        public Func<bool> PointerOverUi;
        /// <summary>Unscaled time of the last click a panel handled (-10 when none).</summary>
        public Func<float> LastUiClick;
        public Action<int, int> OnQuery;
        /// <summary>The hint line for the picked tool: its name and what the pointer would do.</summary>
        public string Note;
        /// <summary>The price of the drag or placement under the pointer; null when there is none.</summary>
        public string PriceText;
        /// <summary>True when the city cannot pay <see cref="PriceText"/>.</summary>
        public bool PriceRed;
        /// <summary>Why the last use of a tool was refused; null after one that was taken.</summary>
        public string Refusal;

        public const string MsgFunds = "Not enough funds.";
        public const string MsgNothing = "Nothing to do here.";
        public const string MsgUnavailable = "Not available yet.";
        public const string MsgCoastal = "Coastal sites only.";
        public const string MsgJunction = "Only where a rail line runs over a subway.";
        const string MsgRefused = "Cannot do that here.";
        /// <summary>A click this soon after a panel's own click belongs to the panel.</summary>
        const float UiClickGrace = 0.25f;

        static readonly string[] ZoneIds = { "zone-none", "zone-res-light", "zone-res-dense", "zone-com-light", "zone-com-dense",
            "zone-ind-light", "zone-ind-dense", "zone-military", "zone-air", "zone-sea" };

        static readonly Dictionary<string, TileKind> Buildings = new Dictionary<string, TileKind>
        {
            { "pump", TileKind.WaterPump }, { "tower", TileKind.WaterTower }, { "treatment", TileKind.WaterTreatment },
            { "desal", TileKind.Desalination }, { "bus", TileKind.BusDepot }, { "rail-depot", TileKind.RailDepot },
            { "subway-station", TileKind.SubwayStation }, { "police", TileKind.PoliceStation }, { "fire", TileKind.FireStation },
            { "hospital", TileKind.Hospital }, { "school", TileKind.School }, { "college", TileKind.College },
            { "library", TileKind.Library }, { "museum", TileKind.Museum }, { "prison", TileKind.Prison },
            { "park-small", TileKind.SmallPark }, { "park-big", TileKind.BigPark }, { "zoo", TileKind.Zoo },
            { "stadium", TileKind.Stadium }, { "marina", TileKind.Marina }, { "reward-mayor", TileKind.MayorHouse },
            { "reward-hall", TileKind.CityHall }, { "reward-statue", TileKind.Statue }, { "reward-dome", TileKind.Dome }
        };

        /// <summary>One use of a tool worked out: its commands, their price, and why it would be refused.</summary>
        sealed class Plan
        {
            public readonly List<ICommand> Cmds = new List<ICommand>();
            public long Price;
            public string Why;
            /// <summary>What the use leaves undone though it is taken (tiles skipped, gaps).</summary>
            public string Info;
            public Plan With(ICommand c) { Cmds.Add(c); return this; }
        }

        CityGame _g;
        string _tool;
        int _button = -1;
        string _dragTool;
        int _sx, _sy;

        public void Init(CityGame g)
        {
            _g = g;
            ToolOptions.Init(g.Data);
            Rebind();
        }

        /// <summary>Follows the game's city anew (a bench swaps it): any drag under way is dropped.</summary>
        public void Rebind()
        {
            _button = -1;
            Note = PriceText = Refusal = null;
            PriceRed = false;
        }

        /// <summary>A tool the rail offers and this class can use: in <see cref="UiFrameData.Groups"/>, not
        /// marked locked there, and done by a command of the simulation.</summary>
        public static bool IsKnown(string toolId)
        {
            UiFrameData.Tool t;
            return Find(toolId, out t, out _) && !t.Locked && Done(toolId);
        }

        static bool Done(string id)
        {
            switch (id)
            {
                case "bulldoze": case "road": case "mainroad": case "bridge": case "highway": case "onramp": case "connection":
                case "rail": case "subway": case "line": case "pipe": case "bus-stop": case "raise": case "lower": case "level":
                case "trees": case "query": case "unit-fire": case "unit-police": case "unit-military":
                case "junction": case "arco-0": case "arco-1": case "arco-2": case "arco-3":
                    return true;
                default:
                    return Buildings.ContainsKey(id) || Array.IndexOf(PowerSystem.PlantTypes, id) >= 0 || Zone(id) >= 0;
            }
        }

        static bool Find(string id, out UiFrameData.Tool tool, out UiFrameData.Group group)
        {
            foreach (var g in UiFrameData.Groups)
                foreach (var t in g.Tools)
                    if (t.Id == id) { tool = t; group = g; return true; }
            tool = default; group = default;
            return false;
        }

        static int Zone(string id) { return id != null && id.StartsWith("zone-") ? Array.IndexOf(ZoneIds, id) : -1; }

        /// <summary>Tools used by dragging a rectangle or a line; the others are placed where the pointer is let go.</summary>
        static bool Drags(string id)
        {
            switch (id)
            {
                case "bulldoze": case "road": case "mainroad": case "bridge": case "highway": case "rail": case "subway":
                case "line": case "pipe": case "raise": case "lower": case "level": case "trees":
                    return true;
                default: return Zone(id) >= 0;
            }
        }

        void Update()
        {
            if (_g == null || _g.Sim == null) return;
            string tool = ActiveTool != null ? ActiveTool() : null;
            if (tool != _tool) { _tool = tool; _button = -1; Refusal = null; }
            bool overUi = (PointerOverUi != null && PointerOverUi())
                || (LastUiClick != null && Time.unscaledTime - LastUiClick() < UiClickGrace);
            Camera cam = Camera.main;
            int x = -1, y = -1;
            float fx = 0.5f, fy = 0.5f;
            bool onMap = false;
            if (!overUi && cam != null)
            {
                Ray ray = cam.ScreenPointToRay(Input.mousePosition);
                string picks = _button >= 0 ? _dragTool : tool;
                // The query and the bulldozer take the building in front; the others the ground under it.
                onMap = picks == "query" || picks == "bulldoze" ? _g.Pick(ray, out x, out y) : _g.PickWithinTile(ray, out x, out y, out fx, out fy);
            }
            if (_button < 0 && onMap && Input.GetMouseButtonDown(1))
            {
                // The right button bulldozes when so set, dezones with a zone tool, and else puts the tool away.
                if (RightClickBulldoze) Begin(1, "bulldoze", x, y);
                else if (Zone(tool) >= 0) Begin(1, "zone-none", x, y);
                else if (tool != null && ClearTool != null) { ClearTool(); Show(null, null, 0, 0, 0, 0); return; }
            }
            if (_button < 0 && onMap && tool != null && Input.GetMouseButtonDown(0)) Begin(0, tool, x, y);
            string use = _button >= 0 ? _dragTool : tool;
            if (use == null || !onMap)
            {
                if (_button >= 0 && Input.GetMouseButtonUp(_button)) _button = -1;
                Show(use, null, 0, 0, 0, 0);
                return;
            }
            int sx = _button >= 0 && Drags(use) ? _sx : x, sy = _button >= 0 && Drags(use) ? _sy : y;
            Plan p = PlanFor(use, sx, sy, x, y, fx, fy);
            Show(use, p, sx, sy, x, y);
            if (_button >= 0 && Input.GetMouseButtonUp(_button))
            {
                _button = -1;
                Use(use, p, x, y);
            }
        }

        void Begin(int button, string tool, int x, int y) { _button = button; _dragTool = tool; _sx = x; _sy = y; }

        /// <summary>The text form of the tools: "tool,x,y" clicks tile x,y and "tool,x0,y0,x1,y1" drags from
        /// one tile to the other (a placed tool goes to the second). Answers a status line.</summary>
        public string Script(string spec)
        {
            if (_g == null || _g.Sim == null) return "no city";
            string[] a = (spec ?? "").Split(',');
            string tool = a[0].Trim();
            if (!Find(tool, out _, out _)) return "unknown tool " + tool;
            var n = new int[a.Length - 1];
            for (int i = 1; i < a.Length; i++)
                if (!int.TryParse(a[i].Trim(), out n[i - 1])) return "not a tile coordinate: " + a[i];
            if (n.Length != 2 && n.Length != 4) return "usage: " + tool + ",x,y or " + tool + ",x0,y0,x1,y1";
            int x1 = n[n.Length - 2], y1 = n[n.Length - 1];
            int x0 = Drags(tool) ? n[0] : x1, y0 = Drags(tool) ? n[1] : y1;
            Plan p = PlanFor(tool, x0, y0, x1, y1, 0.5f, 0.5f);
            Show(tool, p, x0, y0, x1, y1);
            return Use(tool, p, x1, y1);
        }

        /// <summary>Fills the HUD's lines for the tool's plan under the pointer (none when off the map).</summary>
        void Show(string tool, Plan p, int x0, int y0, int x1, int y1)
        {
            UiFrameData.Tool t;
            UiFrameData.Group gr;
            if (tool == null || !Find(tool, out t, out gr)) { Note = PriceText = null; PriceRed = false; return; }
            PriceText = p != null && p.Price > 0 ? "$" + p.Price.ToString("N0") : null;
            PriceRed = p != null && p.Price > _g.Sim.Funds;
            string size = p != null && Drags(tool) && (x0 != x1 || y0 != y1)
                ? " " + (Math.Abs(x1 - x0) + 1) + "x" + (Math.Abs(y1 - y0) + 1) : "";
            Note = t.Name + size + ": " + (p == null ? gr.Hint : p.Why ?? p.Info ?? gr.Hint);
        }

        /// <summary>Carries a plan out: the query hands its tile on, a refused plan is told, the rest go
        /// through <see cref="CityGame.Do"/>. Answers a status line.</summary>
        string Use(string tool, Plan p, int x, int y)
        {
            if (tool == "query")
            {
                if (OnQuery != null) OnQuery(x, y);
                return "query " + x + "," + y;
            }
            City c = _g.Sim;
            string why = p.Why ?? (p.Price > c.Funds ? MsgFunds : p.Cmds.Count == 0 ? MsgNothing : null);
            if (why != null)
            {
                Refusal = why;
                _g.Say(why);
                return "refused " + tool + ": " + why;
            }
            long funds = c.Funds;
            var done = new List<string>();
            bool ok = true;
            foreach (ICommand cmd in p.Cmds)
            {
                // A building cleared through one of its tiles leaves nothing on the others.
                var b = cmd as BulldozeCommand;
                if (b != null && !BulldozeCommand.Clears(c, b.X, b.Y)) continue;
                if (_g.Do(cmd, MsgRefused)) done.Add(cmd.Describe()); else ok = false;
            }
            Refusal = ok ? null : MsgRefused;
            if (done.Count == 0) return "refused " + tool + ": " + MsgRefused;
            if (tool == "raise" || tool == "lower" || tool == "level") { if (_g.TerrainChanged != null) _g.TerrainChanged(); }
            // A reward stands once: its tool is put away once it is placed.
            if (tool.StartsWith("reward-") && ClearTool != null && ActiveTool != null && ActiveTool() == tool) ClearTool();
            return "ok " + string.Join("; ", done) + ", $" + (funds - c.Funds).ToString("N0") + (p.Info != null ? " (" + p.Info + ")" : "");
        }

        /// <summary>The tool's commands from tile x0,y0 to x1,y1 (a placed tool at x1,y1; fx,fy where in that tile).</summary>
        Plan PlanFor(string tool, int x0, int y0, int x1, int y1, float fx, float fy)
        {
            City c = _g.Sim;
            CityMap m = c.Map;
            GameData d = c.Data;
            var p = new Plan();
            UiFrameData.Tool t;
            if (!Find(tool, out t, out _) || t.Locked) { p.Why = t.Locked ? t.Note : MsgUnavailable; return p; }
            int zone = Zone(tool);
            if (zone >= 0) return PlanZone(p, (ZoneCode)zone, x0, y0, x1, y1);
            TileKind kind;
            if (Buildings.TryGetValue(tool, out kind)) return PlanBuilding(p, t, kind, x1, y1);
            int plant = Array.IndexOf(PowerSystem.PlantTypes, tool);
            if (plant >= 0)
            {
                string name = PowerSystem.PlantTypes[plant];
                Invention inv;
                if (Enum.TryParse(name, true, out inv)) p.Why = Invented(inv);
                return PlanPad(p, new PlantCommand(0, 0, plant), "power." + name, x1, y1);
            }
            if (tool.StartsWith("arco-"))
            {
                // Granted at a milestone, then each type waits for its invention.
                int type = tool[tool.Length - 1] - '0';
                p.Why = !c.Rewards.ArcologiesGranted ? t.Note : Invented((Invention)d.Int("arcology.invention_slot." + type));
                return PlanPad(p, new ArcologyCommand(0, 0, type), "arcology", x1, y1, c.Rewards.ArcologyCost(type));
            }
            switch (tool)
            {
                case "bulldoze":
                {
                    var seen = new HashSet<int>();
                    for (int y = Math.Min(y0, y1); y <= Math.Max(y0, y1); y++)
                        for (int x = Math.Min(x0, x1); x <= Math.Max(x0, x1); x++)
                        {
                            if (!BulldozeCommand.Clears(c, x, y)) continue;
                            int i = m.Index(x, y);
                            // One command per building, through the first of its tiles met.
                            if (seen.Add(m.Index(x + m.AnchorDx[i], y + m.AnchorDy[i]))) p.With(new BulldozeCommand(x, y));
                        }
                    p.Price = p.Cmds.Count * (long)d.Int("tools.bulldoze_cost");
                    return p;
                }
                case "road": case "mainroad":
                    return PlanRoad(p, tool == "mainroad", x0, y0, x1, y1);
                case "bridge": return PlanLine(p, new LineCommand(x0, y0, x1, y1, TileKind.Road));
                case "rail": return PlanLine(p, new LineCommand(x0, y0, x1, y1, TileKind.Rail));
                case "line": return PlanLine(p, new LineCommand(x0, y0, x1, y1, TileKind.PowerLine));
                case "pipe": return PlanLine(p, new PipeCommand(x0, y0, x1, y1));
                case "subway":
                    p.Why = Invented(Invention.Subways);
                    return PlanLine(p, new SubwayCommand(x0, y0, x1, y1));
                case "highway":
                    p.Why = Invented(Invention.Highways);
                    p.Price = HighwayPrice(c, x0, y0, x1, y1);
                    return p.With(new HighwayCommand(x0, y0, x1, y1));
                case "onramp":
                    p.Why = Invented(Invention.Highways);
                    p.Price = d.Int("transport.onramp.cost");
                    return p.With(new OnRampCommand(x1, y1));
                case "connection":
                    if (m.InBounds(x1, y1) && m.IsEdge(x1, y1))
                    {
                        int i = m.Index(x1, y1);
                        ConnectionOffer offer = c.Neighbours.GetConnectionOffer(c.Transport.EdgeOf(i), m.Kind[i] == TileKind.Highway
                            ? ConnectionType.Highway : m.Kind[i] == TileKind.Rail ? ConnectionType.Rail : ConnectionType.Road);
                        if (offer.Allowed) p.Price = offer.Cost;
                    }
                    return p.With(new ConnectionCommand(x1, y1));
                case "bus-stop":
                {
                    // The pavement nearest the pointer, across the road's run.
                    bool northSouth = Road(m, x1, y1 - 1) || Road(m, x1, y1 + 1);
                    int kerb = northSouth ? (fx < 0.5f ? 3 : 1) : (fy < 0.5f ? 0 : 2);
                    string why;
                    if (!c.Transit.CanStandOn(x1, y1, kerb, out why)) p.Why = why;
                    p.Price = d.Int("transit.bus_stop.cost");
                    return p.With(new BusStopCommand(x1, y1, kerb));
                }
                case "raise": case "lower": case "level":
                    p.Price = TerrainCommand.CostOf(c, x0, y0, x1, y1);
                    return p.With(new TerrainCommand(tool == "raise" ? TerrainEdit.Raise : tool == "lower" ? TerrainEdit.Lower : TerrainEdit.Level, x0, y0, x1, y1));
                case "trees":
                {
                    var cmd = new TreeCommand(x0, y0, x1, y1);
                    int count;
                    p.Price = cmd.CostOf(c, out count);
                    if (count == 0) p.Why = MsgNothing;
                    return p.With(cmd);
                }
                case "junction":
                    if (!JunctionCommand.Fits(c, x1, y1)) p.Why = MsgJunction;
                    p.Price = d.Int("transport.subway_rail_junction.cost");
                    return p.With(new JunctionCommand(x1, y1));
                case "query": return p;
                case "unit-fire": case "unit-police": case "unit-military":
                    if (!c.InDisaster) p.Why = t.Note;
                    else if (m.InBounds(x1, y1) && !m.IsLand(x1, y1)) p.Why = Grading.MsgWater;
                    return p.With(new DispatchCommand(tool == "unit-fire" ? UnitKind.Fire : tool == "unit-police" ? UnitKind.Police : UnitKind.Military, x1, y1));
                default:
                    // Shown in the rail, but the simulation has no command for it.
                    p.Why = MsgUnavailable;
                    return p;
            }
        }

        static bool Road(CityMap m, int x, int y) { return m.InBounds(x, y) && m.IsRoadLike(m.Index(x, y)); }

        /// <summary>Null when the city has the invention; else when it comes.</summary>
        string Invented(Invention inv)
        {
            City c = _g.Sim;
            return c.Inventions.Available(inv, c.Year) ? null : "Not invented yet: expected about " + c.Inventions.Year[(int)inv] + ".";
        }

        /// <summary>A zone over the rectangle; with the pane's street grid on, the grid and its blocks zoned as one.</summary>
        Plan PlanZone(Plan p, ZoneCode zone, int x0, int y0, int x1, int y1)
        {
            City c = _g.Sim;
            if (ToolOptions.BlockPreset > 0 && zone != ZoneCode.None && zone != ZoneCode.Airport && zone != ZoneCode.Seaport)
                return PlanGrid(p, ZoneStreetsCommand.FromData(c.Data, x0, y0, x1, y1, zone, ToolOptions.BlockPreset, ToolOptions.CloseEdge, ToolOptions.Pipes));
            var cmd = new ZoneCommand(x0, y0, x1, y1, zone);
            p.Price = cmd.CostOf(c);
            ZoneRefusal r;
            int blocked = cmd.CountBlocked(c, out r);
            if (p.Price < 0) p.Why = zone == ZoneCode.Airport ? Invented(Invention.Airport) ?? MsgRefused : zone == ZoneCode.Seaport ? MsgCoastal : MsgRefused;
            else if (blocked == (Math.Abs(x1 - x0) + 1) * (Math.Abs(y1 - y0) + 1)) p.Why = ZoneCommand.MessageFor(r);
            else if (blocked > 0) p.Info = blocked + " tiles left out: " + ZoneCommand.MessageFor(r);
            return p.With(cmd);
        }

        /// <summary>A street grid plan (zoned or not), quoted whole.</summary>
        Plan PlanGrid(Plan p, ZoneStreetsCommand cmd)
        {
            ZoneStreetsPlan plan = cmd.Plan(_g.Sim);
            p.Price = plan.Total;
            p.Why = !plan.Ok ? plan.Why ?? MsgRefused : plan.NothingToDo ? MsgNothing : null;
            if (plan.Gaps > 0) p.Info = plan.Gaps + " tiles left open: " + plan.GapWhy;
            return p.With(cmd);
        }

        /// <summary>Streets or main roads as the road pane's mode lays them: a line, an L, a box's ring, or a grid.</summary>
        Plan PlanRoad(Plan p, bool main, int x0, int y0, int x1, int y1)
        {
            TileKind kind = main ? TileKind.MainRoad : TileKind.Road;
            switch (ToolOptions.Mode)
            {
                case RoadMode.Grid:
                    GameData d = _g.Sim.Data;
                    return PlanGrid(p, main ? new ZoneStreetsCommand(x0, y0, x1, y1, ZoneCode.Free, ToolOptions.GridPreset, ToolOptions.CloseEdge, ToolOptions.Pipes, true)
                        : ZoneStreetsCommand.FromData(d, x0, y0, x1, y1, ZoneCode.Free, ToolOptions.GridPreset, ToolOptions.CloseEdge, ToolOptions.Pipes));
                case RoadMode.LShape:
                    return PlanPath(p, kind, new[] { x0, y0, x1, y0, x1, y1 });
                case RoadMode.Box:
                    return PlanPath(p, kind, new[] { x0, y0, x1, y0, x1, y1, x0, y1, x0, y0 });
                default:
                    return PlanLine(p, main ? (ICommand)new MainRoadCommand(x0, y0, x1, y1) : new LineCommand(x0, y0, x1, y1, kind));
            }
        }

        /// <summary>A straight line of road, rail, power line, pipe or subway: refused whole where any tile is.</summary>
        Plan PlanLine(Plan p, ICommand cmd)
        {
            CityMap m = _g.Sim.Map;
            GameData d = _g.Sim.Data;
            int made;
            Grading.LinePlan lp;
            long cost = cmd is LineCommand line ? line.CostOn(m, d, out made, out lp)
                : cmd is MainRoadCommand main ? main.CostOn(m, d, out made, out lp)
                : cmd is PipeCommand pipe ? pipe.CostOn(m, d, out made, out lp)
                : ((SubwayCommand)cmd).CostOn(m, d, out made, out lp);
            p.Price = cost;
            if (made > 0) p.Why = p.Why ?? LineWhy(lp);
            else if (cost <= 0) p.Why = p.Why ?? MsgNothing;
            return p.With(cmd);
        }

        /// <summary>Why a line plan refuses: its first refused tile off the map, on water, or the plan's own reason.</summary>
        string LineWhy(Grading.LinePlan lp)
        {
            CityMap m = _g.Sim.Map;
            for (int i = 0; i < lp.N; i++)
            {
                if (!lp.Refused[i]) continue;
                int x = lp.AlongX ? lp.X0 + i : lp.X0, y = lp.AlongX ? lp.Y0 : lp.Y0 + i;
                return !m.InBounds(x, y) ? Grading.MsgEdge : !m.IsLand(x, y) ? Grading.MsgWater : lp.Why ?? Grading.MsgBlocked;
            }
            return lp.Why ?? Grading.MsgBlocked;
        }

        /// <summary>A path of straight runs, priced as PathCommand lays it: run after run on a copy of the map,
        /// each laid whole or in the stretches that pass.</summary>
        Plan PlanPath(Plan p, TileKind kind, int[] pts)
        {
            City c = _g.Sim;
            CityMap m = c.Map.PlanningCopy();
            for (int i = 0; i + 3 < pts.Length; i += 2)
            {
                var run = new LineCommand(pts[i], pts[i + 1], pts[i + 2], pts[i + 3], kind);
                int made;
                Grading.LinePlan lp;
                long cost = run.CostOn(m, c.Data, out made, out lp);
                if (made == 0) { run.LayOn(m, lp); p.Price += cost; continue; }
                p.Info = p.Info ?? "gaps left: " + LineWhy(lp);
                foreach (int[] r in lp.Runs())
                {
                    var part = new LineCommand(r[0], r[1], r[2], r[3], kind);
                    long pc = part.CostOn(m, c.Data, out made, out lp);
                    if (made == 0) { part.LayOn(m, lp); p.Price += pc; }
                }
            }
            if (p.Price <= 0) p.Why = p.Info != null ? p.Info.Substring("gaps left: ".Length) : MsgNothing;
            return p.With(new PathCommand(kind == TileKind.MainRoad ? PathKind.MainRoad : PathKind.Road, pts));
        }

        /// <summary>A motorway's price, block by block as HighwayCommand lays it: nothing where it stands, a bridge over water.</summary>
        static long HighwayPrice(City c, int x0, int y0, int x1, int y1)
        {
            CityMap m = c.Map;
            int lx = Math.Min(x0, x1), ly = Math.Min(y0, y1), hx = Math.Max(x0, x1), hy = Math.Max(y0, y1);
            bool alongX = hx - lx >= hy - ly;
            long total = 0;
            for (int b = 0; b <= (alongX ? hx - lx : hy - ly) / 2; b++)
            {
                int have = 0, water = 0;
                for (int k = 0; k < 4; k++)
                {
                    int x = (alongX ? lx + 2 * b : lx) + (k & 1), y = (alongX ? ly : ly + 2 * b) + (k >> 1);
                    if (!m.InBounds(x, y)) continue;
                    if (m.Kind[m.Index(x, y)] == TileKind.Highway) have++;
                    else if (!m.IsLand(x, y)) water++;
                }
                if (have < 4) total += c.Data.Int(water > 0 ? "transport.highway.bridge_cost" : "transport.highway.cost");
            }
            return total;
        }

        /// <summary>A fixed building centred on the tile: a reward only once granted and not yet placed, a
        /// transit or water building only once invented.</summary>
        Plan PlanBuilding(Plan p, UiFrameData.Tool t, TileKind kind, int x, int y)
        {
            City c = _g.Sim;
            string prefix = BuildCommand.DataPrefix(kind);
            if (prefix.StartsWith("rewards.")) p.Why = !c.Rewards.RewardGranted(kind) ? t.Note : c.Rewards.RewardPlaced(kind) ? MsgUnavailable : null;
            Invention? needs = kind == TileKind.BusDepot ? Invention.Buses : kind == TileKind.SubwayStation ? Invention.Subways
                : kind == TileKind.WaterTreatment ? Invention.WaterTreatment : kind == TileKind.Desalination ? Invention.Desalination : (Invention?)null;
            if (needs != null) p.Why = p.Why ?? Invented(needs.Value);
            return PlanPad(p, new BuildCommand(kind, 0, 0), prefix, x, y);
        }

        /// <summary>Places a pad building so that its square footprint (growing east and north of its anchor)
        /// is centred on x,y; priced (&lt;prefix&gt;.cost unless a cost is given) with the pad's grading.</summary>
        Plan PlanPad(Plan p, ICommand cmd, string prefix, int x, int y, long? cost = null)
        {
            City c = _g.Sim;
            int f = c.Data.Int(prefix + ".footprint");
            int ax = x - (f - 1) / 2, ay = y + f / 2;
            var b = cmd as BuildCommand;
            var a = cmd as ArcologyCommand;
            if (b != null) { b.X = ax; b.Y = ay; } else if (a != null) { a.X = ax; a.Y = ay; } else { var pc = (PlantCommand)cmd; pc.X = ax; pc.Y = ay; }
            Grading.PadPlan pad = Grading.PlanPad(c.Map, c.Data, ax, ay, f);
            if (!pad.Ok) p.Why = p.Why ?? pad.Why;
            p.Price = (cost ?? c.Data.Int(prefix + ".cost")) + pad.Cost;
            return p.With(cmd);
        }
    }
}
