/*
 * Builds the geometry for one square street tile from a 4-bit connection mask (N=1, E=2, S=4, W=8)
 * and caches one Shape per mask and set of main arms. Build walks the tile boundary in centred
 * coordinates from -0.5 to 0.5, emitting the road outline: open arm mouths, concave fillets
 * between adjacent arms, and convex rounded corners where neither arm exists. It offsets that
 * outline outward by the kerb width, triangulates road, kerb, pavement and painted markings, and
 * shifts everything to 0..1 tile space. Triangles are then split along the x=y diagonal and welded
 * into indexed layers. Build also records kerb segments, lamp and tree slots, and the road outline
 * that InRoad uses for point tests.
 */
using System.Collections.Generic;
using UnityEngine;
namespace CitySim.CityPlay
{
    public static class CityStreetShape
    {
        /// <summary>
        /// A and AM are road half-widths for normal and main roads. BendR and BendRM are outer
        /// radii of convex corners, and Fillet caps the radius of concave corners between two arms.
        /// </summary>
        public const float A=0.23f;public const float AM=0.34f;public const float BendRM=0.5f;
        /// <summary>
        /// Kw is the kerb width, measured outward from the road outline.
        /// </summary>
        public const float Kw=0.016f;public const float Fillet=0.2f;public const float BendR=0.34f;
        /// <summary>
        /// ArcSteps is the number of segments per boundary arc, so each Arc call adds ArcSteps+1
        /// points.
        /// </summary>
        public const float KerbStep=0.009f;public const int ArcSteps=5;
        /// <summary>
        /// Arm bits are indexed 0..3 in the order N, E, S, W. Arm i points along ArmDir[i], so N
        /// faces -y in centred coordinates.
        /// </summary>
        public const int N=1,E=2,S=4,W=8;
        /// <summary>
        /// Both caches are indexed by mask*16+armMain, which stays in 0..255 because both values
        /// are clipped to 4 bits.
        /// </summary>
        static readonly Shape[] s_shapes=new Shape[256];static readonly Shape[] s_shapesMain=new Shape[256];
        /// <summary>
        /// Returns a cached shape, building it on first request. Main and non-main shapes are
        /// cached separately because main changes the widths, markings and slots.
        /// </summary>
        public static Shape Get(int mask,bool main=false,int armMain=0)
        {
            // An empty mask is treated as a straight E–W road, so every built shape has at least
            // one arm and one gap post.
            mask&=0xF;if(mask==0)mask=E|W;
            // Main flags on arms that are not connected are dropped, so they cannot create a
            // separate cache entry.
            armMain&=mask;
            var k=mask*16+armMain;if(main){var cached=s_shapesMain[k];if(cached==null)s_shapesMain[k]=cached=Build(mask,main:true,armMain:armMain);return cached;}
            var sh=s_shapes[k];if(sh==null)s_shapes[k]=sh=Build(mask,main:false,armMain:armMain);return sh;
        }
        /// <summary>
        /// Counts the set bits among the four arm flags.
        /// </summary>
        static int Bits(int m)=>((m&N)!=0?1:0)+((m&E)!=0?1:0)+((m&S)!=0?1:0)+((m&W)!=0?1:0);
        /// <summary>
        /// Rotates a 4-bit mask left k times, mapping N→E→S→W→N.
        /// </summary>
        static int RotMask(int m,int k){for(int i=0;i<k;i++)m=((m<<1)&0xF)|(m>>3);return m;}
        /// <summary>
        /// Applies k quarter turns of (x,y)→(-y,x). One turn sends the N direction (0,-1) to E
        /// (1,0), which matches one step of RotMask.
        /// </summary>
        static Vector2 Rot(Vector2 p,int k){for(int i=0;i<k;i++)p=new Vector2(-p.y,p.x);return p;}
        /// <summary>
        /// Converts centred tile coordinates (-0.5..0.5) to tile-local coordinates (0..1).
        /// </summary>
        static Vector2 Loc(Vector2 c)=>new Vector2(c.x+.5f,c.y+.5f);
        /// <summary>
        /// The boundary loop is built first. Kerb offsets, fills, markings, diagonal splitting and
        /// welding then all derive from it, in that order.
        /// </summary>
        static Shape Build(int mask,bool main,int armMain)
        {
            var sh=new Shape{Mask=mask,Arms=Bits(mask)};
            bool[] has={(mask&N)!=0,(mask&E)!=0,(mask&S)!=0,(mask&W)!=0};
            float m=main?AM:A;
            var halfArm=new float[4];
            // Each arm uses the main half-width only when the tile is main and that arm is
            // flagged. Any other arm keeps A.
            for(int i=0;i<4;i++)halfArm[i]=main&&((armMain&(1<<i))!=0)?AM:A;
            var loop=new List<Node>();
            // For each arm these are the two mouth points on the tile edge, ordered so that
            // walking d=0..3 traces one continuous loop around the tile.
            var gap=new Vector2[][]{new[]{new Vector2(-halfArm[0],-.5f),new Vector2(halfArm[0],-.5f)},new[]{new Vector2(.5f,-halfArm[1]),new Vector2(.5f,halfArm[1])},new[]{new Vector2(halfArm[2],.5f),new Vector2(-halfArm[2],.5f)},new[]{new Vector2(-.5f,halfArm[3]),new Vector2(-.5f,-halfArm[3])}};
            for(int d=0;d<4;d++)
            {
                // The first mouth point is flagged CloseNext: the segment across the arm opening
                // lies on the tile edge and gets no kerb, edge or offset normal.
                if(has[d]){loop.Add(new Node{P=gap[d][0],CloseNext=true});loop.Add(new Node{P=gap[d][1]});}
                int e=(d+1)&3;
                // xs and ys are the quadrant signs of the corner between arm d and the next arm,
                // e.g. d=0 (N to E) gives (+,-).
                float xs=(d==0||d==1)?1f:-1f,ys=(d==0||d==3)?-1f:1f;
                if(has[d]&&has[e])
                {
                    // _h is the N or S arm, whose half-width extends along x. _v is the E or W
                    // arm, whose half-width extends along y.
                    var _h=(d&1)==0?d:e;var _v=(d&1)==0?e:d;
                    float hx=halfArm[_h],vy2=halfArm[_v];
                    // Limits the fillet so it stays inside the tile. With a main arm, 0.472-0.34
                    // gives 0.132; with two normal arms, 0.472-0.23=0.242, so Fillet (0.2) wins.
                    float _fillet=Mathf.Min(Fillet,0.472f-Mathf.Max(hx,vy2));
                    // The fillet centre sits diagonally outside both arm edges, so the arc bulges
                    // into the corner and the road outline turns concave there.
                    var _ic=new Vector2(xs*(hx+_fillet),ys*(vy2+_fillet));
                    var _a=new Vector2(xs*hx,ys*(vy2+_fillet));var _b=new Vector2(xs*(hx+_fillet),ys*vy2);
                    // The start and end points swap on odd d so the arc runs in the same direction
                    // as the loop walk.
                    Arc(loop,_ic,_fillet,(d&1)==0?_a:_b,(d&1)==0?_b:_a);
                }
                else if(!has[d]&&!has[e])
                {
                    // With one arm the radius is m about the tile centre, so the two empty corners
                    // form a round cap. With more arms the larger bend radius puts the centre past
                    // the origin. For a normal N|E bend at d=2 the centre is (0.11,-0.11) with
                    // radius 0.34, which gives a gentler outer curve.
                    float ro=Bits(mask)<=1?m:main?BendRM:BendR;
                    Arc(loop,new Vector2(xs*(m-ro),ys*(m-ro)),ro,
                        (d&1)==0?new Vector2(xs*(m-ro),ys*m):new Vector2(xs*m,ys*(m-ro)),
                        (d&1)==0?new Vector2(xs*m,ys*(m-ro)):new Vector2(xs*(m-ro),ys*m));
                }
            }
            // Drops points within 1e-5 of their successor, except gap starts, while more than
            // three points remain; without this, offsetting would meet zero-length edges.
            for(int i=loop.Count-1;i>=0;i--){int j=(i+1)%loop.Count;if(loop.Count>3&&(loop[i].P-loop[j].P).sqrMagnitude<1e-10f&&!loop[i].CloseNext)loop.RemoveAt(i);}
            int n=loop.Count;float ssum=0f;
            for(int i=0;i<n;i++)
            {
                var p=loop[i].P;var q=loop[(i+1)%n].P;
                // Shoelace sum. Its sign gives the loop's winding, so EdgeNormal can always point
                // away from the road.
                ssum+=p.x*q.y-q.x*p.y;
            }
            float orient=ssum>0f?1f:-1f;
            var inner=new Vector2[n];
            for(int i=0;i<n;i++)
            {
                int a0=(i+n-1)%n;
                int a1=(i+1)%n;
                bool open0=!loop[a0].CloseNext;
                bool open1=!loop[i].CloseNext;
                // Only kerb edges contribute normals, so a mouth point moves along its single
                // adjacent kerb's normal, which runs along the tile edge when that kerb meets the
                // edge squarely.
                Vector2 na=open0?EdgeNormal(loop[a0].P,loop[i].P,orient):Vector2.zero;
                Vector2 nb=open1?EdgeNormal(loop[i].P,loop[a1].P,orient):Vector2.zero;
                // If the two normals cancel, the near-zero raw sum is kept and the point barely
                // moves.
                Vector2 dir=na+nb;float dmag=dir.magnitude;dir=dmag>1e-6f?dir/dmag:na+nb;
                float miter=1f;
                // The miter keeps the offset band Kw wide along both edges: at a right angle the
                // dot product is about 0.707, giving a factor of about 1.41. The 0.35 floor caps
                // the factor near 2.86 at sharp turns.
                if(open0&&open1)miter=1f/Mathf.Max(0.35f,Vector2.Dot(dir,na));
                // These offset points lie Kw outside the road outline and form the outer edge of
                // the kerb and the inner edge of the pavement.
                inner[i]=loop[i].P+dir*(Kw*miter);
            }
            var roadPoly=new List<Vector2>(n);for(int i=0;i<n;i++)roadPoly.Add(loop[i].P);
            // RoadLoop keeps the untriangulated outline in 0..1 coordinates for InRoad's
            // point-in-polygon test.
            sh.RoadLoop=new Vector2[n];for(int i=0;i<n;i++)sh.RoadLoop[i]=Loc(loop[i].P);
            Fill(roadPoly,sh.Road);
            for(int i=0;i<n;i++)
            {
                if(loop[i].CloseNext)continue;
                int j=(i+1)%n;
                // Each kerb quad spans from a road edge out to its offset edge. Mouth segments
                // were skipped above, so arm openings stay open.
                Quad(loop[i].P,loop[j].P,inner[j],inner[i],sh.Kerb);
                // The stored normal is a direction only, so it needs no Loc shift.
                var nrm=EdgeNormal(loop[i].P,loop[j].P,orient);           
                sh.Edges.Add(new Seg{P0=Loc(loop[i].P),P1=Loc(loop[j].P),Normal=nrm});
            }
            {
                // There is one post per arm, in N, E, S, W order, so prot[pi] below is the arm
                // direction of post pi.
                var posts=new List<int>();
                for(int i=0;i<n;i++)
                    if(loop[i].CloseNext)posts.Add(i);
                // yellow[d] is the tile corner between arm d and arm d+1, e.g. yellow[0] is the
                // N–E corner.
                var yellow=new Vector2[]{new(.5f,-.5f),new(.5f,.5f),new(-.5f,.5f),new(-.5f,-.5f)};
                var prot=new int[posts.Count];
                {
                    int pr=0;
                    for(int d=0;d<4;d++)if(has[d])prot[pr++]=d;
                    for(int pi=0;pi<posts.Count;pi++)
                    {
                        int pj=(pi+1)%posts.Count;
                        // Each pavement piece starts after one arm mouth and ends at the next
                        // arm's mouth, following the offset kerb line.
                        int from=posts[pi]+1,to=posts[pj];
                        var seq=new List<Vector2>();
                        // With a single post, from wraps around the whole loop back to to. The
                        // count check stops the walk if to is never reached.
                        for(int i=from;;i=(i+1)%n){seq.Add(inner[i]);if(i==to||seq.Count>n+2)break;}
                        int da=prot[pi],db=prot[pj];
                        // k counts the tile corners passed between the two arms: N to S gives 2. A
                        // lone arm gets all 4, so the pavement wraps the whole tile.
                        int k=db>da?db-da:db+4-da;if(posts.Count==1)k=4;
                        var corn=new List<Vector2>();
                        for(int t=0;t<k;t++)corn.Add(yellow[(da+t)&3]);
                        // The corners are appended in reverse so the polygon returns along the
                        // tile boundary to where the kerb path began.
                        for(int t=corn.Count-1;t>=0;t--)seq.Add(corn[t]);     
                        Fill(seq,sh.Pave);
                    }
                }
                // Main tiles get lane markings. Non-main tiles with flagged arms get dashed rows
                // at those arms instead.
                if(main)
                    MainMarks(sh,mask,armMain);
                else if(armMain!=0)
                    GiveWay(sh,armMain);
                // Straight non-main roads get one short centre dash 0.3 long and 0.012 wide.
                if(!main&&mask==(N|S))Quad(new Vector2(-.006f,-.15f),new Vector2(.006f,-.15f),new Vector2(.006f,.15f),new Vector2(-.006f,.15f),sh.Mark);
                if(!main&&mask==(E|W))Quad(new Vector2(-.15f,-.006f),new Vector2(.15f,-.006f),new Vector2(.15f,.006f),new Vector2(-.15f,.006f),sh.Mark);
                // Splitting happens after all triangles are added in centred coordinates. Each
                // list is shifted to 0..1 and cut along x=y.
                ToLocal(sh.Pave);ToLocal(sh.Kerb);ToLocal(sh.Road);ToLocal(sh.Mark);
                // Welding runs last so the indexed layers reflect the split, tagged triangles.
                sh.PaveL=Layer.Weld(sh.Pave);sh.KerbL=Layer.Weld(sh.Kerb);sh.RoadL=Layer.Weld(sh.Road);sh.MarkL=Layer.Weld(sh.Mark);
            }
            // The main slot parameters use the same clamped fillet, 0.132, that Build computes for
            // main arms.
            if(main)
                Slots(sh,mask,AM,Mathf.Min(Fillet,0.132f),0.43f,0.426f);
            else
                Slots(sh,mask,A,Fillet,0.38f,0.291f);
            return sh;
        }
        /// <summary>
        /// Emits one quad per polyline segment, extending hw on each side of it. Segments are not
        /// joined at bends.
        /// </summary>
        static void Strip(List<Vector2> pts,float hw,List<Tri> to)
        {
            for(int i=0;i+1<pts.Count;i++)
            {
                var u=(pts[i+1]-pts[i]).normalized;var s=new Vector2(-u.y,u.x)*hw;

                Quad(pts[i]-s,pts[i+1]-s,pts[i+1]+s,pts[i]+s,to);
            }
        }
        /// <summary>
        /// Samples steps+1 points on a circle. The parameter t runs from t0 to t1 as a fraction of
        /// the sweep from deg0 to deg1, so sub-ranges yield dashes.
        /// </summary>
        static List<Vector2> ArcPts(Vector2 c,float r,float deg0,float deg1,float t0,float t1,int steps)
        {
            var l=new List<Vector2>();
            for(int i=0;i<=steps;i++){float t=t0+(t1-t0)*i/steps,a=(deg0+(deg1-deg0)*t)*Mathf.Deg2Rad;l.Add(c+new Vector2(Mathf.Cos(a),Mathf.Sin(a))*r);}
            return l;
        }
        /// <summary>
        /// Unit directions from the tile centre to each arm's edge, indexed like the arm bits.
        /// </summary>
        static readonly Vector2[] ArmDir={new(0f,-1f),new(1f,0f),new(0f,1f),new(-1f,0f)};
        static void MainMarks(Shape sh,int mask,int armMain)
        {
            int arms=Bits(mask);
            // Straight main roads with both arms main get a full-length double centre line plus
            // two dashed lane lines on each side, drawn N–S and rotated a quarter turn for E–W.
            if(mask==(N|S)||mask==(E|W))
            {
                if(armMain==mask)
                {                   int rot=mask==(N|S)?0:1;       
                    var tris=new List<Tri>();
                    // Each centre line is 0.009 wide, centred at ±0.0085.
                    Quad(new Vector2(-.013f,-.5f),new Vector2(-.0040000007f,-.5f),new Vector2(-.0040000007f,.5f),new Vector2(-.013f,.5f),tris);
                    Quad(new Vector2(.0040000007f,-.5f),new Vector2(.013f,-.5f),new Vector2(.013f,.5f),new Vector2(.0040000007f,.5f),tris);
                    // Dashes are 0.14 long, starting at -0.35 and 0.15, at lane offsets ±0.17.
                    foreach(float ax in new[]{-.17f,.17f})
                        foreach(float cz in new[]{-.35f,.15f})
                            Quad(new Vector2(ax-.0045f,cz),new Vector2(ax+.0045f,cz),new Vector2(ax+.0045f,cz+.14f),new Vector2(ax-.0045f,cz+.14f),tris);
                    foreach(var t in tris)sh.Mark.Add(new Tri{A=Rot(t.A,rot),B=Rot(t.B,rot),C=Rot(t.C,rot)});
                    return;
                }
            }
            // A bend whose two arms are both main draws curved markings for the N|E case and
            // rotates them to the actual mask.
            if(arms==2&&armMain==mask&&mask!=(N|S)&&mask!=(E|W))
            {
                // Every two-arm non-straight mask is a rotation of N|E, so this search finds a
                // match.
                int gapM=N|E,rot=0;
                while(rot<4&&RotMask(gapM,rot)!=mask)rot++;
                var gc=new Vector2(.5f,-.5f);
                var tris=new List<Tri>();
                // The arcs are centred on the N–E tile corner with radius about 0.5, running from
                // the N edge midpoint (180°) to the E edge midpoint (90°), one line per offset.
                foreach(float off in new[]{-.0085f,.0085f})Strip(ArcPts(gc,.5f+off,180,90,0f,1f,14),.0045f,tris);
                foreach(float sx in new[]{-.17f,.17f})
                    foreach(var seg in new[]{new Vector2(.15f,.29f),new Vector2(.65f,.79f)})Strip(ArcPts(gc,.5f+sx,180,90,seg.x,seg.y,3),.0045f,tris);
                foreach(var tr in tris)sh.Mark.Add(new Tri{A=Rot(tr.A,rot),B=Rot(tr.B,rot),C=Rot(tr.C,rot)});
                return;
            }
            // Fallback for other main tiles: a short double line from each main arm's edge toward
            // the centre, ending at 0.18 for a dead end and at 0.3 otherwise.
            float reach=arms==1?.18f:.3f;
            for(int i=0;i<4;i++)
            {
                if((armMain&(1<<i))==0)continue;
                var dir=ArmDir[i];var perp=new Vector2(-dir.y,dir.x);
                foreach(float off in new[]{-.0085f,.0085f})
                    Quad(dir*.5f+perp*(off-.0045f),dir*.5f+perp*(off+.0045f),dir*reach+perp*(off+.0045f),dir*reach+perp*(off-.0045f),sh.Mark);
            }
        }
        /// <summary>
        /// Draws two dashed rows across each flagged arm, set back 0.045 and 0.075 from the tile
        /// edge. Dashes are 0.012 thick and 0.05 long.
        /// </summary>
        static void GiveWay(Shape sh,int armMain)
        {
            for(int i=0;i<4;i++)
            {
                if((armMain&(1<<i))==0)continue;
                var dir=ArmDir[i];var perp=new Vector2(-dir.y,dir.x);
                // Dash starts run from -0.21 in steps of 0.085, giving -0.21, -0.125, -0.04, 0.045
                // and 0.13 (five dashes per row).
                foreach(float setback in new[]{.045f,.075f})
                    for(float s=-.21000001f;s<.185f;s+=.085f)Quad(dir*(.5f-setback-.006f)+perp*s,dir*(.5f-setback+.006f)+perp*s,dir*(.5f-setback+.006f)+perp*(s+.05f),dir*(.5f-setback-.006f)+perp*(s+.05f),sh.Mark);
            }
        }
        /// <summary>
        /// Appends ArcSteps+1 plain nodes from from to to around c.
        /// </summary>
        static void Arc(List<Node> loop,Vector2 c,float r,Vector2 from,Vector2 to)
        {
            float a0=Mathf.Atan2(from.y-c.y,from.x-c.x);
            // DeltaAngle takes the shortest signed sweep, within ±180°, so the arc direction
            // follows the order of from and to.
            float sweep=Mathf.DeltaAngle(a0*Mathf.Rad2Deg,Mathf.Atan2(to.y-c.y,to.x-c.x)*Mathf.Rad2Deg)*Mathf.Deg2Rad;
            for(int i=0;i<=ArcSteps;i++){float a=a0+sweep*i/ArcSteps;loop.Add(new Node{P=c+new Vector2(Mathf.Cos(a),Mathf.Sin(a))*r});}
        }
        struct Node{public Vector2 P;public bool CloseNext;}
        public struct Seg{public Vector2 P0,P1,Normal;}
        public struct Slot{public Vector2 Pos,ToRoad;public int Towards;}
        /// <summary>
        /// Side is 0 for the part of the tile where x≥y and 1 for the part where x≤y, as assigned
        /// by ClipDiagonal.
        /// </summary>
        public struct Tri{public Vector2 A,B,C;public byte Side;}   
        public sealed class Layer
        {
            public Vector2[] Pts;
            public byte[] Side;
            public int[] Idx;
            /// <summary>
            /// Merges vertices that round to the same 1e-5 grid cell. A shared vertex keeps the
            /// Side of the first triangle that introduced it.
            /// </summary>
            public static Layer Weld(List<Tri> tris)
            {
                var l=new Layer();
                var map=new Dictionary<long,int>();
                var pts=new List<Vector2>();var sid=new List<byte>();var idx=new List<int>(tris.Count*3);
                foreach(var t in tris)
                    for(int q=0;q<3;q++)
                    {
                        var p=q==0?t.A:q==1?t.B:t.C;
                        // The y part is cast to uint so a negative value cannot sign-extend over
                        // the x bits in the key.
                        long key=((long)Mathf.RoundToInt(p.x*100000f)<<32)^((uint)Mathf.RoundToInt(p.y*100000f));
                        if(!map.TryGetValue(key,out int k)){k=pts.Count;map[key]=k;pts.Add(p);sid.Add(t.Side);}
                        idx.Add(k);
                    }
                l.Pts=pts.ToArray();l.Side=sid.ToArray();l.Idx=idx.ToArray();return l;
            }
        }
        public sealed class Shape
        {
            public Layer PaveL,KerbL,RoadL,MarkL;
            public Vector2[] RoadLoop;                    
            public int Arms;
            public int Mask;
            public readonly List<Tri> Pave=new List<Tri>(),Kerb=new List<Tri>(),Road=new List<Tri>(),Mark=new List<Tri>();
            public readonly List<Seg> Edges=new List<Seg>();
            public readonly List<Slot> Lamps=new List<Slot>(),Trees=new List<Slot>();
            /// <summary>
            /// Counts stored triangles plus two per kerb edge.
            /// </summary>
            public int TriCount=>Pave.Count+Kerb.Count+Road.Count+Mark.Count+Edges.Count*2;
        }
        /// <summary>
        /// Rebuilds the list in place: each triangle is shifted to 0..1 space and split on the
        /// diagonal.
        /// </summary>
        static void ToLocal(List<Tri> list)
        {
            var tmp=new List<Tri>(list);list.Clear();
            foreach(var t in tmp)ClipDiagonal(Loc(t.A),Loc(t.B),Loc(t.C),list);
        }
        static void Quad(Vector2 a,Vector2 b,Vector2 c,Vector2 d,List<Tri> to){to.Add(new Tri{A=a,B=b,C=c});to.Add(new Tri{A=a,B=c,C=d});}
        /// <summary>
        /// Unit normal rotated clockwise from p→q, flipped by orient. For either winding of the
        /// loop it points away from the road.
        /// </summary>
        static Vector2 EdgeNormal(Vector2 p,Vector2 q,float orient)
        {
            var u=(q-p).normalized;
            return new Vector2(u.y,-u.x)*orient;
        }
        /// <summary>
        /// Ear-clipping triangulation of a simple polygon, emitting counter-clockwise triangles.
        /// Polygons with fewer than 3 distinct points add nothing.
        /// </summary>
        static void Fill(List<Vector2> poly,List<Tri> to)
        {
            int n=poly.Count;if(n<3)return;
            var v=new List<Vector2>(n);
            for(int i=0;i<n;i++)
            {
                var p=poly[i];
                // Removes consecutive duplicates, then any closing points that repeat the first
                // one.
                if(v.Count>0&&(p-v[v.Count-1]).sqrMagnitude<=1e-10f)continue;
                v.Add(p);
            }
            while(v.Count>1&&(v[0]-v[v.Count-1]).sqrMagnitude<=1e-10f)v.RemoveAt(v.Count-1);
            if(v.Count<3)return;
            float s=0f;
            for(int i=0;i<v.Count;i++)
            {
                var p=v[i];var q=v[(i+1)%v.Count];
                s+=p.x*q.y-q.x*p.y;
            }
            // Forces counter-clockwise winding so that a positive cross product marks a convex
            // vertex.
            if(s<0f)v.Reverse();
            // Caps the iteration count at n²+10.
            int guard=v.Count*v.Count+10;
            while(v.Count>3&&guard-->0)
            {
                int m=v.Count,best=-1;
                for(int i=0;i<m&&best<0;i++)
                {
                    var a=v[(i+m-1)%m];var b=v[i];var c=v[(i+1)%m];
                    float cr=(b.x-a.x)*(c.y-b.y)-(b.y-a.y)*(c.x-b.x);
                    // A collinear vertex is removed at once. Its zero-area triangle is not emitted
                    // because of the area test below.
                    if(Mathf.Abs(cr)<1e-9f){best=i;break;}
                    if(cr<0f)continue;
                    bool clear=true;
                    for(int j=0;j<m;j++)
                    {
                        if(j==(i+m-1)%m||j==i||j==(i+1)%m)continue;
                        var p=v[j];
                        if(p==a||p==b||p==c)continue;
                        if(PointInTri(p,a,b,c)){clear=false;break;}
                    }
                    if(clear)best=i;
                }
                // If no ear is found, the first vertex is clipped anyway so the loop still
                // shrinks.
                if(best<0)best=0;

                int bi=best;
                var ba=v[(bi+m-1)%m];var bb=v[bi];var bc=v[(bi+1)%m];
                if(Mathf.Abs((bb.x-ba.x)*(bc.y-bb.y)-(bb.y-ba.y)*(bc.x-bb.x))>1e-9f)to.Add(new Tri{A=ba,B=bb,C=bc});
                v.RemoveAt(bi);
            }
            if(v.Count==3&&Mathf.Abs((v[1].x-v[0].x)*(v[2].y-v[1].y)-(v[1].y-v[0].y)*(v[2].x-v[1].x))>1e-9f)to.Add(new Tri{A=v[0],B=v[1],C=v[2]});
        }

        /// <summary>
        /// Points on an edge count as inside: the result is false only when the signs strictly
        /// disagree beyond the tolerance.
        /// </summary>
        static bool PointInTri(Vector2 p,Vector2 a,Vector2 b,Vector2 c)
        {
            float d1=Sign(p,a,b),d2=Sign(p,b,c),d3=Sign(p,c,a);
            bool neg=d1<-1e-9f||d2<-1e-9f||d3<-1e-9f;
            bool pos=d1>1e-9f||d2>1e-9f||d3>1e-9f;
            return !(neg&&pos);
        }
        static float Sign(Vector2 p1,Vector2 p2,Vector2 p3)=>(p1.x-p3.x)*(p2.y-p3.y)-(p2.x-p3.x)*(p1.y-p3.y);
        /// <summary>
        /// Splits a triangle in 0..1 space along the line x=y. Example: (0,0),(1,0),(0,1) yields
        /// (0,0),(1,0),(0.5,0.5) on side 0 and the mirror triangle on side 1.
        /// </summary>
        public static void ClipDiagonal(Vector2 a,Vector2 b,Vector2 c,List<Tri> to)
        {
            float da=a.x-a.y,db=b.x-b.y,dc=c.x-c.y;
            // Triangles lying within 1e-6 of one side pass through whole, so pieces touching the
            // diagonal are not split.
            if(da>=-1e-6f&&db>=-1e-6f&&dc>=-1e-6f){Add(a,b,c,0,to);return;}
            if(da<=1e-6f&&db<=1e-6f&&dc<=1e-6f){Add(a,b,c,1,to);return;}
            for(int part=0;part<2;part++)
            {
                var poly=new List<Vector2>(4);
                var pts=new[]{a,b,c};var psd=new[]{da,db,dc};
                float k=part==0?1f:-1f;
                for(int i=0;i<3;i++)
                {
                    int j=(i+1)%3;
                    // Each pass clips the triangle to one half-plane, x−y≥0 for part 0 and x−y≤0
                    // for part 1, in the manner of Sutherland–Hodgman.
                    bool ini=psd[i]*k>=-1e-6f;bool inj=psd[j]*k>=-1e-6f;
                    if(ini)poly.Add(pts[i]);
                    if(ini!=inj)
                    {                               
                        // t is where x−y reaches zero along edge i→j.
                        float t=psd[i]/(psd[i]-psd[j]);
                        poly.Add(pts[i]+(pts[j]-pts[i])*t);
                    }
                }
                // The clipped polygon, with 3 or 4 points, is convex, so a fan from its first
                // point covers it. Degenerate fan triangles are removed by Add.
                for(int i=1;i+1<poly.Count;i++)Add(poly[0],poly[i],poly[i+1],(byte)part,to);
            }
        }
        /// <summary>
        /// Skips triangles whose doubled area is below 1e-10, e.g. fans made from repeated
        /// intersection points.
        /// </summary>
        static void Add(Vector2 a,Vector2 b,Vector2 c,byte side,List<Tri> to)
        {                                                          
            if(Mathf.Abs((b.x-a.x)*(c.y-b.y)-(b.y-a.y)*(c.x-b.x))<1e-10f)return;
            to.Add(new Tri{A=a,B=b,C=c,Side=side});
        }
        /// <summary>
        /// Places lamps and trees for a canonical pattern (straight N|S, dead-end N, bend N|E, tee
        /// N|E|S, or cross) and rotates them to the mask. L is the tree offset and lamp is the
        /// lateral lamp offset on straights.
        /// </summary>
        static void Slots(Shape sh,int mask,float A,float Fillet,float L,float lamp)
        {
             int arms=Bits(mask),pat=0,rot=0;
            // rot is the number of quarter turns that map the pattern onto the mask. A cross needs
            // none.
            if(arms==4){pat=N|E|S|W;}else if(arms==3){pat=N|E|S;rot=0;while(rot<4&&RotMask(pat,rot)!=mask)rot++;}
            else if(arms==1){pat=N;rot=0;while(rot<4&&RotMask(pat,rot)!=mask)rot++;}else if(mask==(N|S)||mask==(E|W)){pat=N|S;rot=0;while(rot<4&&RotMask(pat,rot)!=mask)rot++;}
            else{pat=N|E;rot=0;while(rot<4&&RotMask(pat,rot)!=mask)rot++;}
            var local=new List<Slot>();var localT=new List<Slot>();
            // d places corner lamps 0.03 past the kerb's outer edge: the fillet radius less Kw
            // less 0.03, measured from the fillet centre. With normal roads this gives
            // 0.2−0.016−0.03=0.154.
            float d=Fillet-Kw-.03f;                        const float k=.7071f;
            if(pat==(N|S)){local.Add(new Slot{Pos=new Vector2(-lamp,0),ToRoad=new Vector2(1,0)});local.Add(new Slot{Pos=new Vector2(lamp,0),ToRoad=new Vector2(-1,0)});localT.Add(new Slot{Pos=new Vector2(-L,-.25f),Towards=N});localT.Add(new Slot{Pos=new Vector2(L,.25f),Towards=S});}
            else if(pat==N){local.Add(new Slot{Pos=new Vector2(0,.36f),ToRoad=new Vector2(0,-1)});localT.Add(new Slot{Pos=new Vector2(-L,-.22f),Towards=N});localT.Add(new Slot{Pos=new Vector2(L,-.22f),Towards=N});}
            else if(pat==(N|E))
            {
                var ic1=new Vector2(A+Fillet,-A-Fillet);
                // ic1 matches the N–E fillet centre in Build. The lamp moves from it toward the
                // road, and ToRoad points the same way.
                local.Add(new Slot{Pos=ic1+new Vector2(-k,k)*d,ToRoad=new Vector2(-k,k)});
                local.Add(new Slot{Pos=new Vector2(-.31f,.31f),ToRoad=new Vector2(k,-k)});
                localT.Add(new Slot{Pos=new Vector2(L,-L)});localT.Add(new Slot{Pos=new Vector2(-L,L)});
            }
            else if(pat==(N|E|S))
            {
                var ic1=new Vector2(A+Fillet,-A-Fillet);var ic2=new Vector2(A+Fillet,A+Fillet);
                local.Add(new Slot{Pos=ic1+new Vector2(-k,k)*d,ToRoad=new Vector2(-k,k)});local.Add(new Slot{Pos=ic2+new Vector2(-k,-k)*d,ToRoad=new Vector2(-k,-k)});
                localT.Add(new Slot{Pos=new Vector2(-L,0)});
            }
            else
            {
                var c1=new Vector2(A+Fillet,-A-Fillet);var c2=new Vector2(-A-Fillet,A+Fillet);var c3=new Vector2(A+Fillet,A+Fillet);var c4=new Vector2(-A-Fillet,-A-Fillet);
                local.Add(new Slot{Pos=c1+new Vector2(-k,k)*d,ToRoad=new Vector2(-k,k)});
                local.Add(new Slot{Pos=c2+new Vector2(k,-k)*d,ToRoad=new Vector2(k,-k)});
                local.Add(new Slot{Pos=c3+new Vector2(-k,-k)*d,ToRoad=new Vector2(-k,-k)});
                local.Add(new Slot{Pos=c4+new Vector2(k,k)*d,ToRoad=new Vector2(k,k)});
            }
            // Lamps are rotated and shifted into 0..1 space. Their Towards stays 0 because RotBit
            // keeps 0 as 0.
            foreach(var s in local)sh.Lamps.Add(new Slot{Pos=Loc(Rot(s.Pos,rot)),ToRoad=Rot(s.ToRoad,rot),Towards=RotBit(s.Towards,rot)});
            foreach(var s in localT)sh.Trees.Add(new Slot{Pos=Loc(Rot(s.Pos,rot)),ToRoad=Vector2.zero,Towards=RotBit(s.Towards,rot)});
        }
        static int RotBit(int bit,int k)=>bit==0?0:RotMask(bit,k);
        /// <summary>
        /// Tests a point given in 0..1 tile space against the road outline. A positive margin also
        /// rejects points closer than margin to any kerb edge.
        /// </summary>
        public static bool InRoad(Shape sh,Vector2 p,float margin)
        {
            var poly=sh.RoadLoop;
            bool inside=false;
            for(int i=0,j=poly.Length-1;i<poly.Length;j=i++)
                if((poly[i].y>p.y)!=(poly[j].y>p.y)&&p.x<(poly[j].x-poly[i].x)*(p.y-poly[i].y)/(poly[j].y-poly[i].y)+poly[i].x)inside=!inside;
            if(!inside)return false;
            // A margin of zero or less skips the kerb-distance check.
            if(margin<=0f)return true;
            foreach(var seg in sh.Edges)
            {
                var d=seg.P1-seg.P0;float l2=d.sqrMagnitude;
                if(l2<1e-12f)continue;
                float t=Mathf.Clamp01(Vector2.Dot(p-seg.P0,d)/l2);
                // Distance to the closest point on the segment, using the projection clamped to
                // its ends, compared in squared form.
                if((p-(seg.P0+d*t)).sqrMagnitude<margin*margin)return false;
            }
            return true;
        }
    }
}
