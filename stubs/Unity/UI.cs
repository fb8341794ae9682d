// Stand-in for the Unity engine: canvases, graphics, selectables, layout components and the
// event system, as the plug-in uses them. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        internal static void RaiseWillRender()
        {
            if (willRenderCanvases == null) return;
            foreach (WillRenderCanvases h in willRenderCanvases.GetInvocationList())
            {
                try { h(); }
                catch (Exception e) { Engine.Log(e); }
            }
        }

        public bool isRootCanvas
        {
            get
            {
                for (Transform t = transform.parent; t != null; t = t.parent) if (t.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1;
        public bool interactable = true, blocksRaycasts = true;
    }

    public sealed class CanvasRenderer : Component
    {
        float alpha = 1;
        public void SetAlpha(float a) => alpha = a;
        public float GetAlpha() => alpha;
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader that carries that name, whereas Unity's Shader.Find returns
        /// null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { m_name = name };
    }

    public class Material : Object
    {
        public Shader shader;
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; m_name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader; m_name = source.m_name;
            foreach (var kv in source.props) props[kv.Key] = kv.Value;
        }
        internal override Object CloneSelf() => new Material(this);
    }

    // Nothing is drawn, so a texture keeps no pixels and no size: nothing reads them.
    public class Texture : Object
    {
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { }
        public void SetPixel(int x, int y, Color c) { }
        public void SetPixels32(Color32[] colors) { }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        // Checks only that the data is a PNG; the picture is not decoded.
        public static bool LoadImage(Texture2D tex, byte[] data) =>
            data != null && data.Length >= 24 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G';
    }

    public sealed class Sprite : Object
    {
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            // Only the border is kept, and the texture, rect, pivot and pixelsPerUnit are dropped,
            // whereas a Unity sprite reports them through its texture, rect and pivot properties.
            return new Sprite { border = border };
        }
    }

    public class Animator : Behaviour
    {
        /// <summary>
        /// Both bodies are empty, so nothing is animated, unlike Unity, where Rebind rebinds the
        /// animator to its object and Update advances it by deltaTime.
        /// </summary>
        public void Rebind() { }
        public void Update(float deltaTime) { }
    }

    public static class RectTransformUtility
    {
        // Screen points are world points (overlay canvases only).
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) =>
            RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 p) && rect.rect.Contains(p);
        }
        /// <summary>
        /// The camera is ignored and the result is always true, unlike Unity, which projects the
        /// point through the camera and returns false when it does not meet the rectangle's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }

    public class Camera : Behaviour { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent
    {
        [NonSerialized] List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() { foreach (UnityAction a in calls.ToArray()) a(); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        public bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public bool sendNavigationEvents = true;
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        void OnEnable() => current = this;
        void OnDisable() { if (current == this) current = null; }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public interface IEventSystemHandler { }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);
        public static EventFunction<ISubmitHandler> submitHandler { get; } = (h, d) => h.OnSubmit(d);

        // Calls the handler on each active and enabled component of the target that takes it.
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            bool any = false;
            foreach (T h in target.GetComponents<T>())
            {
                if (h is Behaviour b && !b.isActiveAndEnabled) continue;
                // A handler that throws here ends Execute and skips the remaining handlers,
                // whereas Unity's ExecuteEvents catches and logs the exception and goes on.
                functor(h, eventData);
                any = true;
            }
            return any;
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform)), RequireComponent(typeof(CanvasRenderer))]
    public class Graphic : UIBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public bool raycastTarget = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => (RectTransform)transform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum Origin360 { Bottom, Right, Top, Left }

        public Sprite sprite;
        public Type type;
        public FillMethod fillMethod = FillMethod.Radial360;
        public float fillAmount = 1;
        public int fillOrigin;
        public bool fillClockwise = true, fillCenter = true, preserveAspect;
        public float pixelsPerUnitMultiplier = 1;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour { }

    public class Shadow : UIBehaviour
    {
        public Color effectColor = new Color(0, 0, 0, 0.5f);
        public Vector2 effectDistance = new Vector2(1, -1);
    }

    public struct Navigation
    {
        [Flags]
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
    }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        [SerializeField] bool m_Interactable = true;
        public Navigation navigation = new Navigation { mode = Navigation.Mode.Automatic };
        public Transition transition = Transition.ColorTint;
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public bool IsInteractable()
        {
            if (!m_Interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>())
                    if (g.enabled && !g.interactable) return false;
            return true;
        }
        public virtual void Select() { if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject); }
    }

    public class Button : Selectable, ISubmitHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        public virtual void OnSubmit(BaseEventData eventData) { if (IsActive() && IsInteractable()) onClick.Invoke(); }
    }

    public class Toggle : Selectable, ISubmitHandler
    {
        public bool isOn;
        public virtual void OnSubmit(BaseEventData eventData) { if (IsActive() && IsInteractable()) isOn = !isOn; }
    }

    public class Slider : Selectable
    {
        [SerializeField] float m_Value;
        public float minValue, maxValue = 1;
        public bool wholeNumbers;
        public float value
        {
            get => m_Value;
            set
            {
                float v = Mathf.Clamp(value, minValue, maxValue);
                m_Value = wholeNumbers ? Mathf.Round(v) : v;
            }
        }
    }

    public class Scrollbar : Selectable { }

    public class InputField : Selectable { }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        public RectTransform content, viewport;
        public bool vertical = true;
        public Vector2 velocity;
        RectTransform ViewRect => viewport != null ? viewport : (RectTransform)transform;

        // 0 shows the bottom of the content, 1 its top; set, it moves content.anchoredPosition.
        public float verticalNormalizedPosition
        {
            get
            {
                if (content == null) return 0;
                (float view, float min, float hidden) = Span();
                return hidden <= 0 ? (view > min ? 1 : 0) : (view - min) / hidden;
            }
            set
            {
                if (content == null) return;
                (float view, float min, float hidden) = Span();
                float move = view - Mathf.Clamp01(value) * Mathf.Max(hidden, 0) - min;
                float scale = content.parent != null ? content.parent.lossyScale.y : 1;
                content.anchoredPosition += new Vector2(0, move / (scale == 0 ? 1 : scale));
            }
        }

        // The bottom of the view and of the content, and how much of the content's height is hidden (world units).
        (float, float, float) Span()
        {
            var c = new Vector3[4];
            ViewRect.GetWorldCorners(c);
            float viewMin = c[0].y, viewH = c[1].y - c[0].y;
            content.GetWorldCorners(c);
            return (viewMin, c[0].y, c[1].y - c[0].y - viewH);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour { }

    public class HorizontalLayoutGroup : LayoutGroup { }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour { }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Nothing is queued, and the layout groups and size fitter in this stub do no layout,
        /// unlike Unity, which recalculates the marked layout in its next canvas update.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }
}
