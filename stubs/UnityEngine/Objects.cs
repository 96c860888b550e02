// Stand-in for the Unity engine's objects: game objects with their components, textures,
// materials and the particle system. Only the members that Test2Coral and its host call; the
// renderer is not here, so textures and particles are kept where the host can read them.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class GameObject
    {
        readonly List<Component> components = new List<Component>();

        public readonly Transform transform;

        public GameObject()
        {
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return default(T);
        }

        /// <summary>
        /// Calls the parameterless method of that name, private ones included, on each component
        /// that has one, as the engine calls Start, FixedUpdate and Update.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (Component component in components.ToArray())
            {
                MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
                method?.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
            }
        }
    }

    public class Component
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        public Vector3 position;
    }

    public class Material
    {
        public Texture mainTexture;
    }

    public enum TextureFormat
    {
        RGB24 = 3,
        ARGB32 = 5
    }

    public enum TextureWrapMode
    {
        Clamp = 1
    }

    public enum FilterMode
    {
        Bilinear = 1
    }

    public class Texture
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    public class Texture2D : Texture
    {
        readonly Color[] pixels;

        public TextureFormat format { get; }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            pixels[y * width + x] = color;
        }

        public Color GetPixel(int x, int y)
        {
            return pixels[y * width + x];
        }

        /// <summary>
        /// There is no graphics card here: the pixels that SetPixel keeps are the ones shown, so
        /// there is nothing to upload.
        /// </summary>
        public void Apply(bool updateMipmaps = true)
        {
        }
    }

    public class ParticleSystem : Component
    {
        public struct Particle
        {
            public Vector3 position;
            public Color32 color;
            public float startLifetime;
            public float lifetime;
            public float size;
        }

        Particle[] shown = new Particle[0];

        public int particleCount => shown.Length;

        public void SetParticles(Particle[] particles, int size)
        {
            shown = new Particle[size];
            Array.Copy(particles, shown, size);
        }

        public int GetParticles(Particle[] particles)
        {
            int count = Math.Min(shown.Length, particles.Length);
            Array.Copy(shown, particles, count);
            return count;
        }
    }
}
