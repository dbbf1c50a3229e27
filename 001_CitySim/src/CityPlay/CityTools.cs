// Skeleton: members only; issue 10 writes the body.
using System;
using UnityEngine;

namespace CitySim.CityPlay
{
    public sealed class CityTools : MonoBehaviour
    {
        public static bool RightClickBulldoze;

        public Func<string> ActiveTool;
        public Action ClearTool;
        public Func<bool> PointerOverUi;
        public Func<float> LastUiClick;
        public Action<int, int> OnQuery;
        public string Note;
        public string PriceText;
        public bool PriceRed;
        public string Refusal;

        public static bool IsKnown(string toolId) { throw new System.NotImplementedException(); }
        public void Init(CityGame g) { throw new System.NotImplementedException(); }
        public void Rebind() { throw new System.NotImplementedException(); }
        public string Script(string spec) { throw new System.NotImplementedException(); }
    }
}
