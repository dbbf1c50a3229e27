// Skeleton: members only; issue 6 writes the body.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CitySim.Buildings
{
    public sealed class BuildingPackage
    {
        public sealed class Part
        {
            public string Name;
            public string Role;
            public int Lod;
            public Mesh Mesh;

            public void Seat(float groundMetres, out Vector3 localPos, out Vector3 localScale) { throw new NotImplementedException(); }
        }

        public static float[] HouseProvisionalTransitions;
        public static float[] CommercialProvisionalTransitions;
        public static float[] ResidentialProvisionalTransitions;
        public static float[] CivicProvisionalTransitions;

        public string Folder;
        public string MeshName;
        public Material Material;
        public Mesh[] Lods;
        public Mesh[] CoreLods;
        public Mesh[] GlassLods;
        public float[] LodTransitions;
        public float GroundClearanceMetres;
        public int FootprintTiles;
        public AtlasRoles Atlas;
        public PaneList Panes;
        public PlantRects Plants;
        public PaneList Openings;
        public HouseFrontageData Frontage;
        public bool IsSplit;
        public Mesh[][] PieceMeshes;
        public Matrix4x4[][] PieceMatrices;
        public Part[] Parts;
        public Dictionary<string, Vector3> Attachments;
        public Transform Attachment;
        public Mesh Selection;

        public static BuildingPackage Load(string folder, string id) { throw new NotImplementedException(); }
        public static string ResourcePath(string path) { throw new NotImplementedException(); }
        public Mesh MergedLod(int lod) { throw new NotImplementedException(); }
        public int TrianglesOfLod(int lod) { throw new NotImplementedException(); }
        public BuildingInstance Spawn(Transform parent, Vector3 pos, int yawSteps, string name, Func<Part, bool> include = null, bool colliders = true) { throw new NotImplementedException(); }
        public void SyncSheetMaterial() { throw new NotImplementedException(); }
    }
}
