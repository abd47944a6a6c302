// Stand-in for UnityEngine's UI layer: RectTransform (a Transform with anchors, pivot and size), RectOffset, and
// UnityEngine.UI's graphics, masks, scroll view and layout. Layout is worked out plainly: a vertical group stacks its
// rows, a content-size fitter takes their height, a scroll position moves the content.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        RectTransform ParentRect => parent as RectTransform;

        /// <summary>The rect in local space: the parent's size between the anchors plus sizeDelta, placed by the pivot.</summary>
        public Rect rect
        {
            get
            {
                var size = sizeDelta;
                var p = ParentRect;
                if (p != null)
                {
                    var ps = p.rect.size;
                    size = new Vector2(size.x + ps.x * (anchorMax.x - anchorMin.x), size.y + ps.y * (anchorMax.y - anchorMin.y));
                }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // The point in the parent's space that anchoredPosition is measured from.
        Vector2 AnchorReference()
        {
            var p = ParentRect;
            if (p == null) return Vector2.zero;
            var pr = p.rect;
            float ax = anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x;
            float ay = anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y;
            return new Vector2(pr.x + pr.width * ax, pr.y + pr.height * ay);
        }

        public Vector2 anchoredPosition
        {
            get
            {
                var r = AnchorReference();
                return new Vector2(localPosition.x - r.x, localPosition.y - r.y);
            }
            set
            {
                var r = AnchorReference();
                localPosition = new Vector3(r.x + value.x, r.y + value.y, localPosition.z);
            }
        }

        /// <summary>Corners in world space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Il2CppStructArray<Vector3> fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        internal void CopyRectTo(RectTransform to)
        {
            to.anchorMin = anchorMin;
            to.anchorMax = anchorMax;
            to.pivot = pivot;
            to.sizeDelta = sizeDelta;
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class Mask : Behaviour
    {
    }

    public class RectMask2D : Behaviour
    {
    }

    public class ContentSizeFitter : Behaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public class LayoutGroup : Behaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
    }

    public class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class ScrollRect : Behaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        float _vertical = 1f;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;

        /// <summary>1 shows the top of the content, 0 its bottom; setting it moves the content in the viewport.</summary>
        public float verticalNormalizedPosition
        {
            // Gives back the last value set, not one read from where the content now sits, unlike
            // Unity, which works it out from the content and viewport bounds; moving the content
            // any other way leaves this value unchanged.
            get => _vertical;
            set
            {
                _vertical = movementType == MovementType.Clamped ? Mathf.Clamp01(value) : value;
                if (content == null) return;
                var view = viewport != null ? viewport : transform as RectTransform;
                float hidden = Mathf.Max(0f, content.rect.height - (view != null ? view.rect.height : 0f));
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1f - _vertical) * hidden);
            }
        }
    }

    public static class LayoutRebuilder
    {
        /// <summary>Stacks a vertical group's active rows from the top and, under a preferred-size fitter, fits its height to them.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            // Only a root that has a VerticalLayoutGroup is laid out, so a root without one leaves
            // even nested groups untouched, unlike Unity, which rebuilds every layout under it.
            // Rows keep their own sizes and x places, and left and right padding, alignment and
            // child size control are not applied.
            var group = layoutRoot.GetComponent<VerticalLayoutGroup>();
            if (group == null) return;
            float y = group.padding.top;
            int rows = 0;
            foreach (Transform child in layoutRoot)
            {
                if (child is not RectTransform row || !row.gameObject.activeSelf) continue;
                ForceRebuildLayoutImmediate(row);
                if (rows++ > 0) y += group.spacing;
                float h = row.rect.height;
                var top = layoutRoot.rect.yMax;
                row.localPosition = new Vector3(row.localPosition.x, top - y - h * (1f - row.pivot.y), row.localPosition.z);
                y += h;
            }
            y += group.padding.bottom;
            var fitter = layoutRoot.GetComponent<ContentSizeFitter>();
            // Only the vertical preferred-size fit is carried out; a horizontal fit, and a MinSize
            // fit either way, change nothing, unlike Unity's fitter.
            if (fitter != null && fitter.verticalFit == ContentSizeFitter.FitMode.PreferredSize)
            {
                var top = layoutRoot.rect.yMax;
                layoutRoot.sizeDelta = new Vector2(layoutRoot.sizeDelta.x, y);
                // Row places were taken from the old top; move them by the change so they stay under the new top.
                float shift = layoutRoot.rect.yMax - top;
                foreach (Transform child in layoutRoot)
                    if (child is RectTransform row && row.gameObject.activeSelf)
                        row.localPosition = new Vector3(row.localPosition.x, row.localPosition.y + shift, row.localPosition.z);
            }
        }
    }
}

namespace UnityEngine.Events
{
    /// <summary>A native delegate wrapping a managed one; System.Action converts to it as in Il2CppInterop.</summary>
    public class UnityAction : Il2CppSystem.Object
    {
        readonly System.Action _target;

        public UnityAction(System.Action target) { _target = target; }

        public void Invoke() => _target?.Invoke();

        public static implicit operator UnityAction(System.Action target) => target == null ? null : new UnityAction(target);
    }

    public class UnityEventBase : Il2CppSystem.Object
    {
    }

    public class UnityEvent : UnityEventBase
    {
        readonly System.Collections.Generic.List<UnityAction> _listeners = new System.Collections.Generic.List<UnityAction>();

        public int listenerCount => _listeners.Count;

        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();

        public void Invoke()
        {
            foreach (var call in _listeners.ToArray()) call?.Invoke();
        }
    }
}
