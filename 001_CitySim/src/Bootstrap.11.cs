// Skeleton: members only; issue 11 writes the body.
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace CitySim
{
    public sealed partial class Bootstrap : MonoBehaviour
    {
        private void PreviewCity(int plot, float yaw, float pitch) { throw new System.NotImplementedException(); }
        private IEnumerator LogoProbe(string mid) { throw new System.NotImplementedException(); }
        private void BareScene(bool on) { throw new System.NotImplementedException(); }
        private void OnBeginCamera(ScriptableRenderContext context, Camera cam) { throw new System.NotImplementedException(); }
        private void OnEndCamera(ScriptableRenderContext context, Camera cam) { throw new System.NotImplementedException(); }
        private string TraceSummary() { throw new System.NotImplementedException(); }
        private void WriteTrace(string path) { throw new System.NotImplementedException(); }
    }
}
