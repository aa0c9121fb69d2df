// Stand-in for UnityEngine's Canvas and CanvasGroup (retained UI roots; nothing is rendered).
namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        /// <summary>
        /// Never raised in this stub; Unity raises it before canvases are rendered.
        /// </summary>
        public static event WillRenderCanvases willRenderCanvases;

        public RenderMode renderMode;
        public int sortingOrder;
        public bool pixelPerfect;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform ? transform.parent : null; t; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c) root = c;
                }
                return root;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public bool interactable = true, blocksRaycasts = true;
    }
}
