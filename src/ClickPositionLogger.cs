/*
 * Logs the names of the Live2D drawables under the mouse on each left click. It uses a serialized
 * S_Live2DController or searches the scene for one. The ModelLoaded event keeps that reference
 * current. Each click casts a ray from the main camera through the ready model's CubismRaycaster.
 */
using System.Collections.Generic;
using Live2D.Cubism.Core;
using Live2D.Cubism.Framework.Raycasting;
using UnityEngine;

/// <summary>
/// クリック位置でレイキャストし、ヒットした Drawable 名をログに出力するスクリプト
/// </summary>
public class ClickPositionLogger : MonoBehaviour
{
    private const int RaycastResultCapacity = 8;

    [SerializeField]
    private S_Live2DController controller;

    private void OnEnable()
    {
        TryResolveController();
        if (controller != null)
        {
            // Removing the handler before adding it keeps it registered once, even when OnEnable
            // runs repeatedly.
            controller.ModelLoaded -= OnControllerModelLoaded;
            controller.ModelLoaded += OnControllerModelLoaded;
        }
    }

    private void OnDisable()
    {
        if (controller != null)
        {
            controller.ModelLoaded -= OnControllerModelLoaded;
        }
    }

    /// <summary>
    /// Adopts the controller that raised the event, so later clicks use the one that actually
    /// loaded the model.
    /// </summary>
    private void OnControllerModelLoaded(S_Live2DController loadedController)
    {
        if (loadedController != null)
        {
            controller = loadedController;
        }
    }

    private void Update()
    {
        if (Input.GetMouseButtonDown(0))
        {
            Camera cam = Camera.main;
            if (cam == null)
            {
                return;
            }

            GameObject modelRoot = ResolveModelRoot();
            if (modelRoot == null)
            {
                return;
            }

            CubismRaycaster raycaster = modelRoot.GetComponent<CubismRaycaster>();
            if (raycaster == null)
            {
                return;
            }

            Ray ray = cam.ScreenPointToRay(Input.mousePosition);
            // Hits are written into an eight-slot buffer, and 10000 is the maximum ray distance
            // passed to the raycaster.
            CubismRaycastHit[] hits = new CubismRaycastHit[RaycastResultCapacity];
            int hitCount = raycaster.Raycast(ray, hits, 10000f);

            if (hitCount > 0)
            {
                Debug.Log($"CubismRaycaster hit: {BuildRaycastHitNames(hits, hitCount)}");
            }
        }
    }

    private GameObject ResolveModelRoot()
    {
        if (!TryResolveController())
        {
            return null;
        }

        // Clicks before the model is ready are ignored.
        if (!controller.IsModelReady)
        {
            return null;
        }

        return controller.CurrentModel;
    }

    private bool TryResolveController()
    {
        if (controller == null)
        {
            // The lazy search also subscribes, which covers a controller that was not found during
            // OnEnable.
            controller = FindObjectOfType<S_Live2DController>();
            if (controller != null)
            {
                controller.ModelLoaded -= OnControllerModelLoaded;
                controller.ModelLoaded += OnControllerModelLoaded;
            }
        }

        return controller != null;
    }

    private static string BuildRaycastHitNames(CubismRaycastHit[] hits, int hitCount)
    {
        if (hits == null || hitCount <= 0)
        {
            return string.Empty;
        }

        List<string> names = new List<string>(hitCount);
        // Bounding by both hitCount and the buffer length guards against a count larger than the
        // array.
        for (int i = 0; i < hitCount && i < hits.Length; i++)
        {
            CubismDrawable drawable = hits[i].Drawable;
            if (drawable == null)
            {
                continue;
            }

            // Unnamed drawables are reported by their type name. If every hit has a null drawable,
            // the result is "(no drawable)".
            names.Add(string.IsNullOrEmpty(drawable.name) ? drawable.GetType().Name : drawable.name);
        }

        return names.Count > 0 ? string.Join(", ", names) : "(no drawable)";
    }
}
