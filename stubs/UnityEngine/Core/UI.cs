// Stand-in for the Unity engine's UI packages: Unity UI (Canvas, Image, ...), the event system's pointer test, TextMeshPro text.
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        public bool cullTransparentMesh { get; set; }
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class GraphicRaycaster : MonoBehaviour { }

    public class InputField : MonoBehaviour
    {
        /// <summary>
        /// Never assigned, so always false, unlike Unity UI, where it is true while the field is
        /// being edited.
        /// </summary>
        public bool isFocused { get; }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        /// <summary>
        /// Never assigned, so always null, whereas Unity tracks the selected object here.
        /// </summary>
        public GameObject currentSelectedGameObject { get; }

        void OnEnable() => current = this;
        void OnDisable() { if (current == this) current = null; }

        // True when the pointer is over a raycast-target Image on an active screen-space-overlay canvas with a GraphicRaycaster.
        public bool IsPointerOverGameObject()
        {
            Vector3 mouse = Input.mousePosition;
            foreach (GameObject go in GameObject.all)
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                Canvas canvas = go.GetComponent<Canvas>();
                GraphicRaycaster raycaster = go.GetComponent<GraphicRaycaster>();
                if (canvas == null || !canvas.enabled || canvas.renderMode != RenderMode.ScreenSpaceOverlay || raycaster == null || !raycaster.enabled) continue;
                if (Hit(go.transform, new Rect(0f, 0f, Screen.width, Screen.height), new Vector2(mouse.x, mouse.y))) return true;
            }
            return false;
        }

        static bool Hit(Transform parent, Rect parentRect, Vector2 point)
        {
            foreach (Transform child in parent.children)
            {
                if (child.destroyed || !child.gameObject.activeSelf) continue;
                Rect rect = child is RectTransform rt ? rt.Place(parentRect) : parentRect;
                Image image = child.GetComponent<Image>();
                if (image != null && image.enabled && image.raycastTarget && rect.Contains(point)) return true;
                if (Hit(child, rect, point)) return true;
            }
            return false;
        }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Never assigned, so always false, as with InputField.isFocused.
        /// </summary>
        public bool isFocused { get; }
    }
}
