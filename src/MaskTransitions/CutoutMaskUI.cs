/*
 * An Image that renders with a copy of its usual material whose stencil comparison is NotEqual, so
 * it draws only where the stencil value differs. The copy is made on first request and destroyed
 * with the component.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;

namespace MaskTransitions
{
    public class CutoutMaskUI : Image
    {
        Material cachedMaterial;
        public override Material materialForRendering
        {
            get
            {
                if (cachedMaterial == null)
                {
                    cachedMaterial = new Material(base.materialForRendering);
                    cachedMaterial.SetInt("_StencilComp", (int)CompareFunction.NotEqual);
                }
                return cachedMaterial;
            }
        }

        protected override void OnDestroy()
        {
            if (cachedMaterial != null)
            {
                // Destroy is used in play mode; outside play mode the material is freed with
                // DestroyImmediate.
                if (Application.isPlaying)
                    Destroy(cachedMaterial);
                else
                    DestroyImmediate(cachedMaterial);
            }

            base.OnDestroy();
        }
    }
}
