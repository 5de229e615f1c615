// Stand-in for Unity's UI (Image, Text, CanvasGroup) and the HDRP volume profile with the three
// colour components the Blood Hunger tint uses, each parameter holding its value.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class ScriptableObject : Object { }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        /// <summary>
        /// In this stub a Graphic whose GameObject still has a plain Transform gets null here.
        /// Unity adds a RectTransform whenever a Graphic is added, so there this property always
        /// has a value.
        /// </summary>
        public RectTransform rectTransform => transform.TryCast<RectTransform>();
    }

    public sealed class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
        public float fillAmount { get; set; } = 1f;
    }

    public sealed class Text : Graphic
    {
        public string text { get; set; } = "";
    }
}

namespace UnityEngine.Rendering
{
    public class VolumeParameter<T>
    {
        public T value;

        public VolumeParameter(T value) { this.value = value; }
    }

    public class VolumeComponent : ScriptableObject { }

    public sealed class VolumeProfile : ScriptableObject
    {
        public Il2CppSystem.Collections.Generic.List<VolumeComponent> components { get; } = new Il2CppSystem.Collections.Generic.List<VolumeComponent>();
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public sealed class ColorAdjustments : VolumeComponent
    {
        public VolumeParameter<float> postExposure = new VolumeParameter<float>(0f);
        public VolumeParameter<float> contrast = new VolumeParameter<float>(0f);
        public VolumeParameter<float> hueShift = new VolumeParameter<float>(0f);
        public VolumeParameter<float> saturation = new VolumeParameter<float>(0f);
        public VolumeParameter<Color> colorFilter = new VolumeParameter<Color>(Color.white);
    }

    public sealed class ChromaticAberration : VolumeComponent
    {
        public VolumeParameter<float> intensity = new VolumeParameter<float>(0f);
    }

    public sealed class ShadowsMidtonesHighlights : VolumeComponent
    {
        public VolumeParameter<Vector4> shadows = new VolumeParameter<Vector4>(new Vector4(1f, 1f, 1f, 0f));
        public VolumeParameter<Vector4> midtones = new VolumeParameter<Vector4>(new Vector4(1f, 1f, 1f, 0f));
        public VolumeParameter<Vector4> highlights = new VolumeParameter<Vector4>(new Vector4(1f, 1f, 1f, 0f));
    }
}
