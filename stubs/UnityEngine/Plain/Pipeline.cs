// Stand-in for UnityEngine.Rendering (ShadowCastingMode, CameraEvent, CommandBuffer, Volume and its profile
// and parameters), UnityEngine.Rendering.Universal (pipeline asset, Vignette, DepthOfField), UnityEngine.XR
// (XRSettings) and UnityEngine.Sprites (DataUtility): values are kept, nothing is rendered.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

    public enum CameraEvent
    {
        BeforeDepthTexture, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer, AfterGBuffer,
        BeforeLighting, AfterLighting, BeforeFinalPass, AfterFinalPass, BeforeForwardOpaque, AfterForwardOpaque,
        BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha,
        BeforeImageEffects, AfterImageEffects, AfterEverything
    }

    /// <summary>Records the renderers and materials it is asked to draw; nothing executes them.</summary>
    public class CommandBuffer : System.IDisposable
    {
        readonly List<(Renderer renderer, Material material)> m_Draws = new List<(Renderer, Material)>();
        public string name { get; set; } = "";
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) => m_Draws.Add((renderer, material));
        public void Clear() => m_Draws.Clear();
        public void Release() => m_Draws.Clear();
        public void Dispose() => Release();
    }

    public abstract class VolumeParameter<T>
    {
        protected T m_Value;
        public bool overrideState { get; set; }
        public virtual T value { get => m_Value; set => m_Value = value; }
        protected VolumeParameter(T value, bool overrideState) { m_Value = value; this.overrideState = overrideState; }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => m_Value; set => m_Value = System.Math.Clamp(value, min, max); }
    }

    public class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get => m_Value; set => m_Value = System.Math.Max(value, min); }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
    }

    /// <summary>Holds volume components; Add&lt;T&gt; puts one in (the start builds profiles with it).</summary>
    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (Has<T>()) throw new System.InvalidOperationException("Component already exists in the volume");
            var c = ScriptableObject.CreateInstance<T>();
            components.Add(c);
            return c;
        }
        public bool Has<T>() where T : VolumeComponent => TryGet<T>(out _);
        public void Remove<T>() where T : VolumeComponent => components.RemoveAll(c => c is T);
        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components) if (c is T t) { component = t; return true; }
            component = null;
            return false;
        }
    }

    public class Volume : MonoBehaviour
    {
        VolumeProfile m_Profile;
        public VolumeProfile sharedProfile;
        /// <summary>The profile set on this volume, else the shared one.</summary>
        public VolumeProfile profile { get => m_Profile ?? sharedProfile; set => m_Profile = value; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : ScriptableObject { }

    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
    }

    public sealed class DepthOfField : VolumeComponent
    {
        public MinFloatParameter focusDistance = new MinFloatParameter(10f, 0.1f);
        public ClampedFloatParameter aperture = new ClampedFloatParameter(5.6f, 1f, 32f);
        public ClampedFloatParameter focalLength = new ClampedFloatParameter(50f, 1f, 300f);
    }
}

namespace UnityEngine.XR
{
    /// <summary>
    /// The devices in supportedDevices load at once ("OpenVR", the plain stand-in headset); any other name
    /// leaves no device loaded. enabled can be true only while a device is loaded.
    /// </summary>
    public static class XRSettings
    {
        static bool s_Enabled;
        public static string[] supportedDevices => new[] { "OpenVR" };
        public static string loadedDeviceName { get; private set; } = "";
        public static bool enabled { get => s_Enabled && loadedDeviceName != ""; set => s_Enabled = value && loadedDeviceName != ""; }

        public static void LoadDeviceByName(string deviceName) => LoadDeviceByName(new[] { deviceName });
        /// <summary>Loads the first name that is a supported device; "" or "None" unloads.</summary>
        public static void LoadDeviceByName(string[] prioritizedDeviceNameList)
        {
            loadedDeviceName = "";
            s_Enabled = false;
            foreach (var n in prioritizedDeviceNameList)
                if (System.Array.IndexOf(supportedDevices, n) >= 0) { loadedDeviceName = n; return; }
        }
    }
}

namespace UnityEngine.Sprites
{
    public static class DataUtility
    {
        /// <summary>The sprite's rect in its texture as UVs (xMin, yMin, xMax, yMax); zero without a sprite or texture.</summary>
        public static Vector4 GetOuterUV(Sprite sprite)
        {
            if (sprite == null || sprite.texture == null || sprite.texture.width == 0 || sprite.texture.height == 0) return Vector4.zero;
            var r = sprite.rect;
            float w = sprite.texture.width, h = sprite.texture.height;
            return new Vector4(r.xMin / w, r.yMin / h, r.xMax / w, r.yMax / h);
        }
    }
}
