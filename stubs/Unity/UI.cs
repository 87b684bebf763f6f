// Stand-in for Unity's UI (UnityEngine and UnityEngine.UI): Canvas with its scaler maths and the willRenderCanvases
// event, CanvasGroup, CanvasRenderer, Graphic and Image, GraphicRaycaster, LayoutRebuilder and RectTransformUtility.
using System;
using UnityEngine.UI;

namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        private float _scaleFactor = 1f;

        /// <summary>Unity's delegate type here is Canvas.WillRenderCanvases; an Action has the same shape.</summary>
        public static event Action willRenderCanvases;

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }

        public bool isRootCanvas
        {
            get
            {
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.gameObject.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.gameObject.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        /// <summary>A root canvas's scale comes from its CanvasScaler; a nested canvas uses its root's.</summary>
        public float scaleFactor
        {
            get
            {
                if (!isRootCanvas) return rootCanvas.scaleFactor;
                CanvasScaler scaler = GetComponent<CanvasScaler>();
                return scaler != null && scaler.enabled ? scaler.ComputeScaleFactor() : _scaleFactor;
            }
            set => _scaleFactor = value;
        }

        // Root screen-space canvases are placed on the screen (a camera canvas without a camera acts as an overlay).
        internal bool DrivesTransform => isRootCanvas
            && (renderMode == RenderMode.ScreenSpaceOverlay || (renderMode == RenderMode.ScreenSpaceCamera && worldCamera == null));

        internal static void RaiseWillRender()
        {
            if (willRenderCanvases == null) return;
            foreach (Delegate handler in willRenderCanvases.GetInvocationList())
            {
                try
                {
                    ((Action)handler)();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                }
            }
        }

        internal static void ClearWillRender() => willRenderCanvases = null;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component
    {
    }

    public static class RectTransformUtility
    {
        /// <summary>Without a camera (overlay canvases) world positions already are screen pixels.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
            => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }
}

namespace UnityEngine.UI
{
    public sealed class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
            ConstantPhysicalSize,
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight,
            Expand,
            Shrink,
        }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; } = ScreenMatchMode.MatchWidthOrHeight;
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;

        internal float ComputeScaleFactor()
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            float w = Screen.width / referenceResolution.x;
            float h = Screen.height / referenceResolution.y;
            switch (screenMatchMode)
            {
                case ScreenMatchMode.Expand:
                    return Mathf.Min(w, h);
                case ScreenMatchMode.Shrink:
                    return Mathf.Max(w, h);
                default:
                    // Blended in log space, so halving one side and doubling the other at 0.5 gives 1.
                    float log = Mathf.Lerp(MathF.Log2(w), MathF.Log2(h), matchWidthOrHeight);
                    return MathF.Pow(2f, log);
            }
        }
    }

    public sealed class GraphicRaycaster : MonoBehaviour
    {
    }

    public class Graphic : MonoBehaviour
    {
        private Color _color = Color.white;

        public virtual Color color
        {
            get => _color;
            set => _color = value;
        }

        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>The nearest canvas up the parents.</summary>
        public Canvas canvas => GetComponentInParent<Canvas>();
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public static class LayoutRebuilder
    {
        // The stand-in has no layout groups, so nothing is ever pending: the rebuild is already done.
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
        }
    }
}
