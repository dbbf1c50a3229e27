using System;
using System.Collections.Generic;
using CitySim.Simulation.Core;
namespace CitySim.Simulation.Cities;
/// <summary>
/// Real trips: a zoned tile needs a reachable destination of a class it does not occupy, or a live connection at the map edge.
/// The search runs cheapest-first over road, highway, bus, rail and subway states and charges traffic along the found path.
/// </summary>
public sealed class TripSystem
{
    private readonly CityMap _m;
    /// <summary>Tile offsets that count as within reach of a tile.</summary>
    private readonly int[,] _reach;
    private readonly int _costLimit,_costLimitLevel1;
    private readonly int _cCarRoad,_cCarHighway,_cRampJoin,_cBusRoad,_cBusHighway,_cStation,_cRail,_cSubway;
    private readonly bool _edgeConnections;
    private readonly int[] _cost,_from;
    public long BusPassengers,RailPassengers,SubwayPassengers;
    public INeighbourProvider Neighbours;
    private readonly List<int> _touched=new List<int>();
    private readonly List<Step> _steps=new List<Step>(4);
    private const byte TunnelVariant=2;
    public TripSystem(CityMap map,GameData d)
    { _m=map;
        int n=d.Int("zoning.reach.offsets.length");
        _reach=new int[n,2];
        for(int k=0;k<n;k++)
        { _reach[k,0]=d.Int("zoning.reach.offsets."+k+".0");
            _reach[k,1]=d.Int("zoning.reach.offsets."+k+".1"); }
        _costLimit=d.Int("transport.trip.cost_limit");
        _costLimitLevel1=d.Int("transport.trip.cost_limit_level1");
        _cCarRoad=d.Int("transport.trip.cost.car_road");
        _cCarHighway=d.Int("transport.trip.cost.car_highway");
        _cRampJoin=d.Int("transport.trip.cost.car_highway_from_ramp");
        _cBusRoad=d.Int("transport.trip.cost.bus_road");
        _cBusHighway=d.Int("transport.trip.cost.bus_highway");
        _cStation=d.Int("transport.trip.cost.station_entry");
        _cRail=d.Int("transport.trip.cost.rail");
        _cSubway=d.Int("transport.trip.cost.subway");
        _edgeConnections=d.Bool("transport.trip.edge_counts_as_destination");
        int states=map.Size*map.Size*(int)Mode.Count;
        _cost=new int[states];_from=new int[states];
        // -1 marks an unvisited state; Run resets only the states it touched, so every slot must
        // be -1 when a search starts.
        for(int s=0;s<states;s++)_cost[s]=-1;
    }
    /// <summary>The first transport access tile within reach of (x,y), or -1.</summary>
    public int FindAccess(int x,int y)
    { for(int k=0;k<_reach.GetLength(0);k++)
        { int nx=x+_reach[k,0],ny=y+_reach[k,1];if(!_m.InBounds(nx,ny))continue;
            int j=_m.Index(nx,ny);if(_m.IsTransportAccess(j))return j; }
        return -1;
    }
    /// <summary>
    /// Mode.Count is 6, so tile 10 in Rail (4) is state 64; state/6 and state%6 recover tile and
    /// mode.
    /// </summary>
    private int State(int tile,Mode mode)=>tile*(int)Mode.Count+(byte)mode;
    /// <summary>Run ONE zone tile's trip query, charging traffic along the way.</summary>
    public bool Run(int accessTile,ZoneClass origin,int level,IRandom rng,bool commit=true,bool considerStart=true)
    { int limit=level==1?_costLimitLevel1:_costLimit;
        // One roll per trip decides which of two equal-cost states is expanded first.
        int startRoll=rng.Below(2);
        var open=new List<int>();
_touched.Clear();
        Mode startMode; int access=0;
switch(_m.Kind[accessTile])
        { case TileKind.BusDepot:startMode=Mode.BusRoad;access=_cStation;break;
          case TileKind.RailDepot:startMode=Mode.Rail;access=_cStation;break;
          case TileKind.SubwayStation:startMode=Mode.Subway;access=_cStation;break;
default:startMode=Mode.CarRoad;break;
        }
        int start=State(accessTile,startMode);
_cost[start]=access;_from[start]=-1;_touched.Add(start);
open.Add(start);
        bool found=false;
        int goal=-1;
        while(open.Count>0)
        { int bestSlot=0;
// Linear scan for the cheapest open state; ties go to the larger state id when startRoll is 1, the
// smaller when it is 0.
for(int s=1;s<open.Count;s++)if(_cost[open[s]]<_cost[open[bestSlot]]||(_cost[open[s]]==_cost[open[bestSlot]]&&(startRoll==1?open[s]>open[bestSlot]:open[s]<open[bestSlot])))bestSlot=s;
            int state=open[bestSlot];
open.RemoveAt(bestSlot);
            int i=state/(int)Mode.Count,x=i%_m.Size,y=i/_m.Size;var mode=(Mode)(state%(int)Mode.Count);
            // The goal test runs when a state is taken, not when it is added, so states are tested
            // in cost order; the start tile is tested too, unless considerStart is false.
            if((considerStart||state!=start)&&(HasDestination(x,y,origin)||(_edgeConnections&&_m.IsConnection(i)&&ConnectionLive(i,x,y))))
            { found=true;goal=state;break; }
            foreach(var (dx,dy) in new[]{(0,-1),(1,0),(0,1),(-1,0)})
{ int nx=x+dx,ny=y+dy;if(!_m.InBounds(nx,ny))continue;
                int j=_m.Index(nx,ny);
foreach(var s in Steps(i,mode,j))
                { int c=_cost[state]+s.Cost;if(c>limit)continue;
int next=State(j,s.Mode);
                    if(_cost[next]==-1){ _cost[next]=c;_from[next]=state;_touched.Add(next);open.Add(next); }
else if(c<_cost[next]){ _cost[next]=c;_from[next]=state; }
                }
}
        }
        // Level 0 or commit false runs the search alone and charges nothing.
        if(found&&level>0&&commit)
        { for(int state=goal;state!=-1;state=_from[state])
            { int i=state/(int)Mode.Count,x=i%_m.Size,y=i/_m.Size;var mode=(Mode)(state%(int)Mode.Count);
                bool tunnelStep=_m.Variant[i]==TunnelVariant;
                if(mode==Mode.CarRoad||mode==Mode.CarHighway)
                { // A tunnel tile passes cars but shows no traffic.
                    if(!tunnelStep&&_m.IsNetwork(i))_m.Traffic.AddSaturating(x,y,level);
                }
                else if(mode==Mode.BusRoad||mode==Mode.BusHighway)BusPassengers+=level;
                else if(mode==Mode.Rail)RailPassengers+=level;
                else if(mode==Mode.Subway)SubwayPassengers+=level;
            }
        }
        // Must run before returning, or the next search would start from stale costs.
        foreach(int state in _touched)_cost[state]=-1;
        return found;
    }

    /// <summary>Is this tile a live connection at the map edge that counts as a destination?</summary>
    internal bool IsLiveConnectionTile(int t){ return _edgeConnections&&_m.IsConnection(t)&&ConnectionLive(t,t%_m.Size,t/_m.Size); }
    /// <summary>Classes within reach of `i`: bit 0 for airport/seaport/military/arcology/dome, else 1 &lt;&lt; zone class.</summary>
    internal int ClassesInReach(int i)
    { int x=i%_m.Size,y=i/_m.Size;int b=0;
        for(int k=0;k<_reach.GetLength(0);k++)
        { int nx=x+_reach[k,0],ny=y+_reach[k,1];if(!_m.InBounds(nx,ny))continue;
            int j=_m.Index(nx,ny);ZoneCode z=_m.Zone[j];
            // Special sites set bit 0; a zone of class value 2 sets 1<<2 = 4.
            if(z==ZoneCode.Airport||z==ZoneCode.Seaport||z==ZoneCode.Military||_m.Kind[j]==TileKind.Arcology||_m.Kind[j]==TileKind.Dome)b|=1;
else{ ZoneClass c=Zones.ClassOf(z);if(c!=ZoneClass.None)b|=1<<(int)c; }
        }
        return b;
    }
/// <summary>
/// Same edge rule as TransportSystem.EdgeOf: corners resolve north, east, south, west.
/// </summary>
bool ConnectionLive(int i,int x,int y){ return Neighbours==null||Neighbours.IsConnectionLive(y==0?Edge.North:x==_m.Size-1?Edge.East:y==_m.Size-1?Edge.South:Edge.West,_m.Kind[i]==TileKind.Highway?ConnectionType.Highway:_m.Kind[i]==TileKind.Rail?ConnectionType.Rail:ConnectionType.Road,y==0||y==_m.Size-1?x:y); }
List<Step>Steps(int from,Mode mode,int to)
    { _steps.Clear();var k=_m.Kind[to];bool road=_m.IsRoadLike(to),hwy=k==TileKind.Highway,ramp=k==TileKind.OnRamp,bbus=k==TileKind.BusDepot,brail=k==TileKind.RailDepot,bsub=k==TileKind.SubwayStation,jsub=k==TileKind.SubwayRailJunction,rail=_m.IsRailLike(to),sub=_m.IsSubway(to);
bool fromRamp=_m.Kind[from]==TileKind.OnRamp; // a highway is joined only from an on-ramp
switch(mode)
        { case Mode.CarRoad:
                if(road)_steps.Add(new Step(Mode.CarRoad,_cCarRoad));
                if(hwy&&fromRamp)_steps.Add(new Step(Mode.CarHighway,_cRampJoin));
                if(bbus)_steps.Add(new Step(Mode.BusRoad,_cStation));
                if(brail)_steps.Add(new Step(Mode.Rail,_cStation));
                if(bsub)_steps.Add(new Step(Mode.Subway,_cStation));
                break;
case Mode.CarHighway:
                if(hwy)_steps.Add(new Step(Mode.CarHighway,_cCarHighway));
                if(ramp)_steps.Add(new Step(Mode.CarRoad,_cCarRoad));
                break;
case Mode.BusRoad:
                if(road)_steps.Add(new Step(Mode.BusRoad,_cBusRoad));
                if(hwy&&fromRamp)_steps.Add(new Step(Mode.BusHighway,_cBusHighway));
                if(brail)_steps.Add(new Step(Mode.Rail,_cStation));
                if(bsub)_steps.Add(new Step(Mode.Subway,_cStation));
                break;
case Mode.BusHighway:
                if(hwy)_steps.Add(new Step(Mode.BusHighway,_cBusHighway));
                if(ramp)_steps.Add(new Step(Mode.BusRoad,_cBusRoad));
                break;
case Mode.Rail:
                if(rail)_steps.Add(new Step(Mode.Rail,_cRail));
                // Rail and subway meet only at a junction tile, in either direction.
                if(jsub||(sub&&_m.Kind[from]==TileKind.SubwayRailJunction))_steps.Add(new Step(Mode.Subway,_cSubway));
                // Entering a rail depot from a non-rail tile stays in Rail at rail cost.
                if(brail&&!_m.IsRailLike(from))_steps.Add(new Step(Mode.Rail,_cRail));
                // Riders leave rail for the road only from a rail depot, paying the station cost.
                if(_m.Kind[from]==TileKind.RailDepot&&road)_steps.Add(new Step(Mode.CarRoad,_cStation));
                break;
case Mode.Subway:
                if(sub)_steps.Add(new Step(Mode.Subway,_cSubway));
                if(jsub||(rail&&_m.Kind[from]==TileKind.SubwayRailJunction))_steps.Add(new Step(Mode.Rail,_cRail));
                if(_m.Kind[from]==TileKind.SubwayStation&&road)_steps.Add(new Step(Mode.CarRoad,_cStation));
                break;
}
        return _steps;
    }
    /// <summary>Is there a destination within reach: airport/seaport/military/arcology/dome count for every class; a zone only for the classes it is NOT.</summary>
    private bool HasDestination(int x,int y,ZoneClass origin)
    { for(int k=0;k<_reach.GetLength(0);k++)
        { int nx=x+_reach[k,0],ny=y+_reach[k,1];if(!_m.InBounds(nx,ny))continue;
            int j=_m.Index(nx,ny);ZoneCode z=_m.Zone[j];
            if(z==ZoneCode.Airport||z==ZoneCode.Seaport||z==ZoneCode.Military||_m.Kind[j]==TileKind.Arcology||_m.Kind[j]==TileKind.Dome)return true;
            ZoneClass c=Zones.ClassOf(z);if(c!=ZoneClass.None&&c!=origin)return true;
        }
        return false;
    }
private struct Step { public Mode Mode;public int Cost;public Step(Mode m,int c){Mode=m;Cost=c;} }
private enum Mode:byte { CarRoad=0,CarHighway=1,BusRoad=2,BusHighway=3,Rail=4,Subway=5,Count=6 }
}
