using System;
using UnityEngine;

/// <summary>
/// Does the engine's part for Test2Coral: builds the object that the scene would hold, sends
/// Start, and runs frames of one FixedUpdate and one Update each. setFields sets the inspector's
/// fields before Start, as the scene's saved values would.
/// </summary>
public class CoralScene
{
    public readonly GameObject gameObject = new GameObject();
    public readonly ParticleSystem particleSystem;
    public readonly Test2Coral coral;
    public int frame = 0;

    public CoralScene(Action<Test2Coral> setFields = null)
    {
        particleSystem = gameObject.AddComponent<ParticleSystem>();
        coral = gameObject.AddComponent<Test2Coral>();
        coral.materialBase = new Material();
        coral.materialAdditives = new Material[6];
        for (int i = 0; i < coral.materialAdditives.Length; ++i)
        {
            coral.materialAdditives[i] = new Material();
        }
        setFields?.Invoke(coral);
        gameObject.SendMessage("Start");
    }

    public Texture2D baseTexture => (Texture2D)coral.materialBase.mainTexture;

    /// <summary>
    /// One frame, with whatever input the caller gave Input for it.
    /// </summary>
    public void step()
    {
        gameObject.SendMessage("FixedUpdate");
        gameObject.SendMessage("Update");
        Input.EndFrame();
        ++frame;
    }

    public int coralPixels()
    {
        int count = 0;
        for (int y = 0; y < baseTexture.height; ++y)
        {
            for (int x = 0; x < baseTexture.width; ++x)
            {
                if (baseTexture.GetPixel(x, y).a > 0.0f)
                {
                    ++count;
                }
            }
        }
        return count;
    }

    public string status()
    {
        return string.Format("frame {0}: growing {1}, walkers {2}, particles shown {3}, coral pixels {4}", frame, coral.acceptNewGrowth ? "yes" : "no", coral.particleCount, particleSystem.particleCount, coralPixels());
    }
}
