using System.Collections.Generic;
using CitySim.Buildings;
using CitySim.Simulation.Cities;
using UnityEngine;

namespace CitySim.CityPlay
{
    /// <summary>
    /// The Information panel's picture: a copy of the queried building on the ground around it, in a
    /// layer of its own that only the preview's camera draws, rendered into Texture under daylight.
    /// </summary>
    public sealed class CityInfoPreview : MonoBehaviour
    {
        /// <summary>An otherwise unused layer: the copy stands where the building does.</summary>
        const int PreviewLayer = 29;
        const int Width = 512, Height = 256;
        /// <summary>Tiles of ground shown around the footprint.</summary>
        const int Margin = 2;

        public RenderTexture Texture { get; private set; }

        CityGame _g;
        CityRenderer _r;
        CityDayNight _dayNight;
        Camera _cam;
        Material _mat;
        GameObject _root;
        int _x = -1, _y = -1, _edits = -1;
        readonly List<Object> _owned = new List<Object>();
        readonly CityMeshBuf _buf = new CityMeshBuf();

        public void Init(CityGame g, CityRenderer r, CityDayNight dayNight)
        {
            _g = g; _r = r; _dayNight = dayNight;
            Texture = new RenderTexture(Width, Height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { name = "Info preview" };
            var go = new GameObject("Info preview camera");
            go.transform.SetParent(transform, false);
            _cam = go.AddComponent<Camera>();
            // Rendered by hand in Tick, never by itself.
            _cam.enabled = false;
            _cam.targetTexture = Texture;
            _cam.cullingMask = 1 << PreviewLayer;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color32(232, 238, 248, 255);
            _cam.fieldOfView = 30f;
            var main = Camera.main;
            if (main != null) main.cullingMask &= ~(1 << PreviewLayer);
            _mat = new Material(Resources.Load<Shader>("Shaders/CitySimCityTiles")) { name = "Info preview tiles" };
        }

        /// <summary>Stages the building or structure at tile (x, y); the same tile again keeps what is
        /// staged until the map changes.</summary>
        public void Show(int x, int y)
        {
            CityMap m = _g.Sim.Map;
            if (_root != null && x == _x && y == _y && m.Edits == _edits) return;
            Clear();
            _x = x; _y = y; _edits = m.Edits;
            Footprint(m, x, y, out int x0, out int y0, out int x1, out int y1);
            _root = new GameObject("Info preview");
            // The ground around the footprint, as the city view colours it.
            _buf.Clear();
            _r.Patch(_buf, x0 - Margin, y0 - Margin, x1 + Margin, y1 + Margin);
            var ground = new Mesh { name = "Info preview ground" };
            _owned.Add(ground);
            _buf.Apply(ground);
            var g = new GameObject("Ground");
            g.transform.SetParent(_root.transform, false);
            g.AddComponent<MeshFilter>().sharedMesh = ground;
            g.AddComponent<MeshRenderer>().sharedMaterial = _mat;
            Model(m, x0, y1);
            // The line pieces of the footprint and its margin.
            if (_r.Motorways != null)
            {
                _r.Motorways.BeginPreview();
                Pieces(m, x0, y0, x1, y1, _r.Motorways.Handles, _r.Motorways.Tile);
                _r.Motorways.EndPreview(_root.transform, PreviewLayer, _owned);
            }
            if (_r.Power != null)
            {
                _r.Power.BeginPreview();
                Pieces(m, x0, y0, x1, y1, _r.Power.Handles, _r.Power.Tile);
                _r.Power.EndPreview(_root.transform, PreviewLayer, _owned);
            }
            foreach (var t in _root.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = PreviewLayer;
            Aim(x0, y0, x1, y1);
        }

        // A copy of the model standing for the building anchored at (ax, ay), if a layer draws one.
        void Model(CityMap m, int ax, int ay)
        {
            if (_g.Houses != null && HouseModels.IsHouse(m, m.Index(ax, ay)))
            {
                _g.Houses.SpawnPreview(_root.transform, ax, ay, out _);
                return;
            }
            BuildingInstance standing = _g.Workshops != null ? _g.Workshops.InstanceAt(ax, ay) : null;
            if (standing == null && _g.Shops != null) standing = _g.Shops.InstanceAt(ax, ay);
            if (standing == null && _g.Civic != null)
                foreach (var kv in _g.Civic.Stations())
                    if (kv.Key.x == ax && kv.Key.y == ay) standing = kv.Value;
            if (standing == null) return;
            var copy = Instantiate(standing.gameObject, _root.transform);
            copy.transform.SetPositionAndRotation(standing.transform.position, standing.transform.rotation);
            copy.SetActive(true);
            // A preview must never be picked.
            foreach (var c in copy.GetComponentsInChildren<Collider>(true)) { c.enabled = false; Destroy(c); }
        }

        void Pieces(CityMap m, int x0, int y0, int x1, int y1, System.Func<int, bool> handles, System.Action<int, int> tile)
        {
            for (int y = y0 - Margin; y <= y1 + Margin; y++)
                for (int x = x0 - Margin; x <= x1 + Margin; x++)
                    if (m.InBounds(x, y) && handles(m.Index(x, y))) tile(x, y);
        }

        // The camera looks down at the footprint's middle from the south-west, far enough back for
        // the footprint and its margin.
        void Aim(int x0, int y0, int x1, int y1)
        {
            float cx = _g.X0 + (x0 + x1 + 1) * 0.5f, cz = _g.Z1 - (y0 + y1 + 1) * 0.5f;
            var target = new Vector3(cx, _g.Field.HeightAt(cx, cz) + 0.3f, cz);
            float extent = Mathf.Max(x1 - x0, y1 - y0) + 1 + Margin;
            float dist = extent / Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            var rot = Quaternion.Euler(35f, 35f, 0f);
            _cam.transform.SetPositionAndRotation(target - rot * Vector3.forward * dist, rot);
            _cam.nearClipPlane = 0.05f;
            _cam.farClipPlane = dist * 3f;
        }

        /// <summary>Renders the staged building into Texture under the scene's daylight.</summary>
        public void Tick()
        {
            if (_root == null || _cam == null) return;
            if (_dayNight != null) _dayNight.RenderInDaylight(_cam.Render);
            else _cam.Render();
        }

        public void Hide()
        {
            Clear();
            _x = _y = -1;
        }

        void Clear()
        {
            if (_root != null) Destroy(_root);
            _root = null;
            foreach (var o in _owned) Destroy(o);
            _owned.Clear();
        }

        void OnDestroy()
        {
            Clear();
            if (_mat != null) Destroy(_mat);
            if (Texture != null) { Texture.Release(); Destroy(Texture); }
        }

        /// <summary>The tile rectangle (x0, y0)..(x1, y1), both corners inclusive, of the building or
        /// structure on tile (x, y): its anchor is the south-west tile, its footprint square, or for an
        /// airport, seaport or military part Footprint wide and Variant deep.</summary>
        public static void Footprint(CityMap m, int x, int y, out int x0, out int y0, out int x1, out int y1)
        {
            int i = m.Index(x, y);
            int ax = x + m.AnchorDx[i], ay = y + m.AnchorDy[i];
            var k = m.Kind[i];
            int w = Mathf.Max(1, m.Footprint[i]);
            int h = k == TileKind.AirportPart || k == TileKind.SeaportPart || k == TileKind.MilitaryPart ? Mathf.Max(1, (int)m.Variant[i]) : w;
            x0 = ax; x1 = ax + w - 1;
            y0 = ay - h + 1; y1 = ay;
        }
    }
}
