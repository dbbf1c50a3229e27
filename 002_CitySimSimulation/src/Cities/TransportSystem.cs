using System;
using CitySim.Simulation.Core;
namespace CitySim.Simulation.Cities;
/// <summary>
/// The running transport network: underfunded network tiles decay, bridges may collapse in the wind,
/// live connections at the map edge are counted, and the yearly upkeep is sized from the network.
/// </summary>
public sealed class TransportSystem
{
    private readonly CityMap _m;
    private readonly IRandom _rng;
    
// transport.decay -- every value read from the data layer.
    private readonly int _checkMask,_randomRange,_bridgeRandomRange;
    private readonly bool _subwayDecays;
    // transport.upkeep cost shape.
    private readonly int _roadPer100,_highwayPer100,_bridgePer100,_railPer100,_subwayPer100,_tunnelPer100;
    private readonly int _busDepotUnits,_mainRoadUnits;
    // Funding lines.
    private const int LineRoad=0,LineHighway=1,LineBridge=2,LineRail=3,LineSubway=4,LineTunnel=5;
    // Tile variants.
    private const byte BridgeVariant=1,TunnelVariant=2;

    /// <summary>The current wind, added to a bridge's failure roll.</summary>
    public int Wind;
    /// <summary>Live edge connections that serve commerce and industry.</summary>
    public int CommerceConnections,IndustryConnections;
    public int DecayedTiles;
    /// <summary>Set when a bridge tile failed.</summary>
    public bool LastBridgeCollapse;
    /// <summary>Funding percentage per line: road, highway, bridge, rail, subway, tunnel.</summary>
    public readonly int[] Funding={100,100,100,100,100,100};
    /// <summary>Live connection tiles per map edge.</summary>
    public readonly int[] LiveByEdge=new int[4];
    public INeighbourProvider Neighbours;
    public TransportSystem(CityMap map,IRandom growthRng,GameData d)
    { _m=map;_rng=growthRng;
        _checkMask=d.Int("transport.decay.check_mask");
        _randomRange=d.Int("transport.decay.random_range");
        _bridgeRandomRange=d.Int("transport.decay.bridge_random_range");
        _subwayDecays=d.Bool("transport.decay.subway_decays");
        _roadPer100=d.Int("transport.upkeep.road_tiles_per_100");
        _highwayPer100=d.Int("transport.upkeep.highway_tiles_per_100");
        _bridgePer100=d.Int("transport.upkeep.bridge_tiles_per_100");
        _railPer100=d.Int("transport.upkeep.rail_tiles_per_100");
        _subwayPer100=d.Int("transport.upkeep.subway_tiles_per_100");
        _tunnelPer100=d.Int("transport.upkeep.tunnel_tiles_per_100");
        _busDepotUnits=d.Int("transport.upkeep.bus_depot_road_units");
        _mainRoadUnits=d.Int("transport.upkeep.main_road_units");
    }
    /// <summary>Which funding line a tile belongs to, or -1.</summary>
    public int LineOf(int i)
    { if(_m.Variant[i]==BridgeVariant&&_m.IsNetwork(i))return LineBridge;
        if(_m.Variant[i]==TunnelVariant)return LineTunnel;
        switch(_m.Kind[i])
        { case TileKind.Road:case TileKind.OnRamp:case TileKind.RoadRailCrossing:case TileKind.MainRoad:case TileKind.MainRoadRailCrossing:return LineRoad;
          case TileKind.Highway:return LineHighway;
          case TileKind.Rail:return LineRail;
          default:return _m.IsSubway(i)?LineSubway:-1; }
    }
    /// <summary>One tile's chance to fail this step.</summary>
    public void Maintain(int x,int y)
    { int i=_m.Index(x,y);
// Only subway under an undeveloped tile decays; a network tile over a subway is tested for both
// kinds of failure.
bool net=_m.IsNetwork(i),sub=_m.IsSubway(i)&&!_m.IsDeveloped(i);
if(!net&&!sub)return;
// One masked roll gates every check: with a mask of 7, only rolls whose low three bits are all
// zero go on.
if((_rng.Next15()&_checkMask)!=0)return;
        if(net)
        { int ln=LineOf(i);int f=Funding[ln];
            // At 100% funding or more a network tile never fails.
            if(f<100)
            { if(ln==LineBridge)
            { if(Wind+_rng.Below(_bridgeRandomRange)>=f){ Fail(x,y);LastBridgeCollapse=true; }
            }
            else if(_m.Kind[i]==TileKind.Highway)
            { // a 2x2 highway area decays from its top-left tile
                // Only the even-x, even-y corner rolls, so each 2x2 block gets one roll, not four.
                if((x&1)==0&&(y&1)==0
)
{ if(_rng.Below(_randomRange)>=f)FailHighway(x,y); }
}
else
{ if(_rng.Below(_randomRange)>=f)
{ Fail(x,y); }
                }
            }
        }
if(!sub)return;
                // The subway survives when its decay is off, its funding is full, or the roll
                // lands below funding.
                if(!_subwayDecays||Funding[LineSubway]>=100||_rng.Below(_randomRange)<Funding[LineSubway])return;
        // A pipe sharing the tile survives; only the subway part is removed.
        _m.Under[i]=_m.Under[i]==Underground.PipeSubwayCrossing?Underground.Pipe:Underground.None;
DecayedTiles++;
    }
    /// <summary>A failed tile becomes rubble on land and empty over water, keeping only its utility and anchor flags.</summary>
    private void Fail(int x,int y)
{ int i=_m.Index(x,y);
bool sea=!_m.IsLand(x,y);
_m.SetSingle(x,y,sea?TileKind.Empty:TileKind.Rubble,0);
        _m.Flags[i]&=TileFlags.Powered|TileFlags.Conducts|TileFlags.Piped|TileFlags.Watered|TileFlags.PowerMark|TileFlags.Anchor|TileFlags.Salt;
DecayedTiles++;
    }
    /// <summary>One 2x2 highway area decays as one unit.</summary>
    private void FailHighway(int x,int y)
    { for(int dy=0;dy<2;dy++)for(int dx=0;dx<2;dx++)
            if(_m.InBounds(x+dx,y+dy)&&_m.Kind[_m.Index(x+dx,y+dy)]==TileKind.Highway)Fail(x+dx,y+dy);
    }
    /// <summary>Counts the live edge connections: commerce uses road-like tiles; industry uses rail, highway and crossings.</summary>
public void CountConnections()
    { CommerceConnections=0;IndustryConnections=0;
        Array.Clear(LiveByEdge,0,4);
        int n=_m.Size*_m.Size;for(int i=0;i<n;i++)if(_m.IsConnection(i)&&ConnectionLive(i))
        { TileKind k=_m.Kind[i];
            LiveByEdge[(byte)EdgeOf(i)]++;
            if(_m.IsRoadLike(i))CommerceConnections++;
            if(k==TileKind.Rail||k==TileKind.Highway||k==TileKind.RoadRailCrossing||k==TileKind.MainRoadRailCrossing)IndustryConnections++;
    }
    }
public Edge EdgeOf(int i)
{ int x=i%_m.Size,y=i/_m.Size;
// Corners resolve in the order north, east, south, west: (Size-1,0) counts as North, (0,Size-1) as
// South.
return y==0?Edge.North:x==_m.Size-1?Edge.East:y==_m.Size-1?Edge.South:Edge.West;
    }
/// <summary>Does this connection tile continue outside the map? No provider = always live.</summary>
public bool ConnectionLive(int i)
{ if(Neighbours==null)return true;
TileKind k=_m.Kind[i];var type=k==TileKind.Highway?ConnectionType.Highway:k==TileKind.Rail?ConnectionType.Rail:ConnectionType.Road;
int x=i%_m.Size,y=i/_m.Size;var e=EdgeOf(i);
// The position along the edge is x on the north and south edges, y on the east and west.
return Neighbours.IsConnectionLive(e,type,e==Edge.North||e==Edge.South?x:y);
    }
/// <summary>The yearly upkeep per line: road (main roads and bus depots weigh extra), highway, bridge, rail, subway and tunnel, each as units*100/register.</summary>
public long[] YearlyUpkeep()
{ long rd=0,hw=0,br=0,rail=0,sub=0,tun=0;
int n=_m.Size*_m.Size;for(int i=0;i<n;i++)
{ TileKind k=_m.Kind[i];byte v=_m.Variant[i];if(_m.IsNetwork(i)&&v==BridgeVariant)br++;
if(v==TunnelVariant)tun++;
// A main road adds _mainRoadUnits in place of the single unit other road-like tiles add.
if(k==TileKind.MainRoad||k==TileKind.MainRoadRailCrossing)rd+=_mainRoadUnits;else if(_m.IsRoadLike(i))rd++;if(k==TileKind.Highway)hw++;
switch(k)
{ case TileKind.Rail:case TileKind.RoadRailCrossing:case TileKind.MainRoadRailCrossing:case TileKind.SubwayRailJunction:case TileKind.RailDepot:rail++;break; }
if(_m.IsSubway(i)||k==TileKind.SubwayStation)sub++;
// Only the anchor tile counts, so each depot adds its units once.
if(k==TileKind.BusDepot&&_m.IsAnchor(i))rd+=_busDepotUnits;
}
// Integer division floors: 250 road units at 50 per 100 give 100*250/50 = 500.
return new long[]{100*rd/_roadPer100,100*hw/_highwayPer100,100*br/_bridgePer100,100*rail/_railPer100,100*sub/_subwayPer100,100*tun/_tunnelPer100};
    }
}
