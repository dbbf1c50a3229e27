using System.Collections.Generic;
using CitySim.Simulation;
using CitySim.Simulation.Core;
namespace CitySim.Simulation.Cities;
/// <summary>
/// The result of previewing a unit placement: whether it fits, its pad grading and cost,
/// and how many buildings it would take and at what bulldoze cost.
/// </summary>
public sealed class UnitSite
{
public bool Fits;
    public Grading.PadPlan Pad;
    public long Cost;
    // Buildings the footprint takes; TakeCost is takes x `tools.bulldoze_cost`.
    public int Takes;
    public long TakeCost;
}
public static class UnitPlacement
{
/// <summary>The tile kinds a unit tool bulldozes out of its way.</summary>
    public static bool Takes(TileKind kind)=>kind==TileKind.Developed||kind==TileKind.Church;
/// <summary>The anchors of every building a tool would take within its footprint, sorted.</summary>
public static List<int> AnchorsUnder(City c,int ax,int ay,int f)
    { CityMap m=c.Map;var anchors=new List<int>();
        for(int dy=0;dy<f;dy++)for(int dx=0;dx<f;dx++)
        { int bx=ax+dx,by=ay-dy;if(!m.InBounds(bx,by))continue;
            int t=m.Index(bx,by);if(!Takes(m.Kind[t]))continue;
            // Every tile maps to its building's anchor; Contains keeps a multi-tile building to
            // one entry.
            int a=m.Index(bx+m.AnchorDx[t],by+m.AnchorDy[t]);if(!anchors.Contains(a))anchors.Add(a);
        }
// Sorting fixes the bulldoze order.
anchors.Sort();
        return anchors;
    }
    /// <summary>Every anchor must be clearable, or the placement is refused.</summary>
    private static bool AllClear(City c,List<int> anchors)
    { int n=c.Map.Size;
        foreach(int a in anchors)if(!BulldozeCommand.Clears(c,a%n,a/n))return false;
        return true;
    }
    /// <summary>The unit's own check with the footprint's buildings counted as absent, then restored.</summary>
    public static bool CheckCleared(City c,IUnitPlacement unit,int ax,int ay,int f,bool roll,out long cost,out Grading.PadPlan pad)
    { CityMap m=c.Map;var move=new List<KeyValuePair<int,TileKind>>();
        for(int dy=0;dy<f;dy++)for(int dx=0;dx<f;dx++)
        { int bx=ax+dx,by=ay-dy;if(!m.InBounds(bx,by))continue;
            int t=m.Index(bx,by);
if(!Takes(m.Kind[t]))continue;
// Kinds are blanked only for the check; the finally below restores them even if Check throws.
move.Add(new KeyValuePair<int,TileKind>(t,m.Kind[t]));m.Kind[t]=TileKind.Empty;
}
        long envCost=0;Grading.PadPlan p=null;bool ok;
try{ ok=unit.Check(c,roll,out envCost,out p); }
finally{ foreach(var kv in move)m.Kind[kv.Key]=kv.Value; }
cost=envCost;pad=p;
return ok;
    }
    public static UnitSite Preview(City c,IUnitPlacement unit)
    { int f=unit.Footprint(c);
        List<int> anchors=AnchorsUnder(c,unit.AnchorX,unit.AnchorY,f);
        // Three buildings at a bulldoze cost of 50 give a TakeCost of 150.
        var site=new UnitSite{Takes=anchors.Count,TakeCost=anchors.Count*c.Data.Int("tools.bulldoze_cost")};
        // The check sees the tiles to be taken as empty.
        bool clear=AllClear(c,anchors);
// The preview never rolls; Apply repeats the check with roll true.
bool env=CheckCleared(c,unit,unit.AnchorX,unit.AnchorY,f,roll:false,out long cost,out Grading.PadPlan pad);
site.Fits=clear&&env;site.Cost=cost;site.Pad=pad;return site;
}
}
/// <summary>Places a unit: bulldozes the buildings in its footprint, paying the bulldoze cost per building, then places it.</summary>
public sealed class PlaceUnitCommand:ICommand
{
public readonly IUnitPlacement Unit;public int Took;
public PlaceUnitCommand(IUnitPlacement unit){Unit=unit;}
    public static UnitSite Preview(City c,IUnitPlacement unit) => UnitPlacement.Preview(c,unit);
public bool Apply(City c)
    { Took=0;
        int f=Unit.Footprint(c);
        int ax=Unit.AnchorX,ay=Unit.AnchorY;
        List<int> anchors=UnitPlacement.AnchorsUnder(c,ax,ay,f);
// A footprint holding anything that cannot be cleared is refused before anything is taken.
        bool allClear=true;
foreach(int a in anchors)if(!BulldozeCommand.Clears(c,a%c.Map.Size,a/c.Map.Size)){allClear=false;break;}
if(!allClear)return false;
if(!UnitPlacement.CheckCleared(c,Unit,ax,ay,f,roll:true,out long cost,out Grading.PadPlan pad))return false;
long takeCost=anchors.Count*c.Data.Int("tools.bulldoze_cost");
// Funds must cover the unit cost and all the bulldozing together.
if(cost+takeCost>c.Funds)return false;
        // The dig: one bulldoze per occupied anchor.
foreach(int a in anchors)
{ if(!new BulldozeCommand(a%c.Map.Size,a/c.Map.Size).Apply(c))return false;Took++; }
return Unit.Place(c,cost,pad);
    }
    /// <summary>
    /// Reads "over 1 building" or "over N buildings", and only when some were taken.
    /// </summary>
    public string Describe() => Took>0?Unit.Describe()+" over "+Took+(Took==1?" building":" buildings"):Unit.Describe();
}
