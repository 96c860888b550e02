/*
 * Each test builds a fresh CoralScene and drives it frame by frame, using runUntil and input
 * queued in Input before a step. It then reads the texture, flags, particle system or gizmo output
 * to check the result. Because runUntil stops at the first frame that meets its condition, the
 * following steps start right at a change of state, such as growth just having stopped.
 */
using System;
using UnityEngine;
using Xunit;

/// <summary>
/// The jobs of Test2Coral, joined as the engine joins it. They share the engine's static state
/// (Random, Input, Gizmos), so they stay in one class, which xunit runs one test at a time.
/// </summary>
public class CoralJobsTests
{
    /// <summary>
    /// Caps each wait, so a run that never reaches its condition fails its assertion instead of
    /// looping forever.
    /// </summary>
    const int frameBound = 3000;

    static bool runUntil(CoralScene scene, Func<bool> done, int maxFrames = frameBound)
    {
        for (int i = 0; i < maxFrames && !done(); ++i)
        {
            scene.step();
        }
        // done is checked once more after the loop, so a condition met on the last allowed frame
        // still counts. A condition that is already true returns without any step.
        return done();
    }

    static bool hasColour(Color c)
    {
        // Alpha is ignored because the glow textures are RGB24, so colour alone shows whether glow
        // was written.
        return c.r + c.g + c.b > 0.0f;
    }

    [Fact]
    public void Start_BuildsTheTexturesAndBeginsTheFirstRun()
    {
        CoralScene scene = new CoralScene();
        Texture2D texture = scene.coral.texture;

        Assert.Same(texture, scene.coral.materialBase.mainTexture);
        Assert.Equal((1024, 1024, TextureFormat.ARGB32, FilterMode.Bilinear), (texture.width, texture.height, texture.format, texture.filterMode));
        for (int i = 0; i < 6; ++i)
        {
            Texture2D glow = scene.coral.glowTextures[i];
            Assert.Same(glow, scene.coral.materialAdditives[i].mainTexture);
            // 512 >> i gives sizes 512, 256, 128, 64, 32 and 16 for the six glow textures.
            Assert.Equal((512 >> i, 512 >> i, TextureFormat.RGB24, TextureWrapMode.Clamp), (glow.width, glow.height, glow.format, glow.wrapMode));
        }
        Assert.True(scene.coral.acceptNewGrowth);
        Assert.True(scene.coralPixels() > 0);
    }

    [Theory]
    [InlineData(0, new int[] { 516, 516 })]
    [InlineData(1, new int[] { 472, 432, 552, 432, 512, 552 })]
    [InlineData(2, new int[] { 612, 512, 518, 611, 413, 524, 494, 414 })]
    [InlineData(3, new int[] { 341, 341, 682, 341 })]
    [InlineData(4, new int[] { 0, 512, 1023, 512, 512, 0, 512, 1023 })]
    public void Start_SeedsTheSceneThatRandomPicks(int initScene, int[] seededPixels)
    {
        // Finds the lowest Random state whose first Range(0, 5) gives initScene. Reseeding with it
        // makes the next such draw repeat that value, which the test takes as the scene's pick.
        int state = 0;
        while (pickScene(state) != initScene)
        {
            ++state;
        }
        UnityEngine.Random.InitState(state);
        CoralScene scene = new CoralScene();

        for (int i = 0; i < seededPixels.Length; i += 2)
        {
            Assert.True(scene.baseTexture.GetPixel(seededPixels[i], seededPixels[i + 1]).a > 0.0f);
        }
        // Scene 4's checked pixels are the four edge midpoints, (0, 512), (1023, 512), (512, 0)
        // and (512, 1023). Growth from them must also still come to an end within the frame bound.
        if (initScene == 4)
        {
            Assert.True(runUntil(scene, () => !scene.coral.acceptNewGrowth));
        }
    }

    static int pickScene(int state)
    {
        UnityEngine.Random.InitState(state);
        return UnityEngine.Random.Range(0, 5);
    }

    [Fact]
    public void Growth_SticksWalkersToTheCoralUntilAnEndingCell()
    {
        CoralScene scene = new CoralScene();
        int seeded = scene.coralPixels();

        Assert.True(runUntil(scene, () => !scene.coral.acceptNewGrowth));
        int grown = scene.coralPixels();
        Assert.True(grown > seeded);
        Assert.Equal(scene.coral.maxParticleCount, scene.coral.particleCount);
        foreach (Texture2D glow in scene.coral.glowTextures)
        {
            bool glows = false;
            for (int i = 0; i < glow.width * glow.height && !glows; ++i)
            {
                glows = hasColour(glow.GetPixel(i % glow.width, i / glow.width));
            }
            Assert.True(glows);
        }

        // One more frame after growth stops must add no coral pixels.
        scene.step();
        Assert.Equal(grown, scene.coralPixels());
    }

    [Fact]
    public void Walkers_AreShownInRangeThenFadeAfterGrowthStops()
    {
        // setFields runs before Start, so these values are in place when Start reads them. The
        // 1000-slot buffer exceeds 300, so GetParticles returns the full shown count.
        CoralScene scene = new CoralScene(coral => { coral.visParticleCount = 300; coral.rangeMin = 10.0f; coral.rangeMax = 20.0f; });
        ParticleSystem.Particle[] shown = new ParticleSystem.Particle[1000];

        scene.step();
        Assert.Equal(300, scene.particleSystem.GetParticles(shown));
        for (int i = 0; i < 300; ++i)
        {
            Assert.InRange(shown[i].position.x, 10.0f, 20.0f);
            Assert.InRange(shown[i].position.y, 10.0f, 20.0f);
        }

        Assert.True(runUntil(scene, () => !scene.coral.acceptNewGrowth));
        int count = scene.particleSystem.GetParticles(shown);
        Assert.True(count > 0);
        for (int i = 0; i < count; ++i)
        {
            Assert.True(shown[i].size < scene.coral.particleSize);
        }
        Assert.True(runUntil(scene, () => scene.particleSystem.particleCount == 0, 60));
    }

    [Fact]
    public void Press_InTheBottomStripRestarts()
    {
        CoralScene scene = new CoralScene();
        Assert.True(runUntil(scene, () => !scene.coral.acceptNewGrowth));

        // None of these must restart: button 0 at y 500, button 1 inside the strip, and a touch at
        // y 500. Button 0 at y 50 and a touch at y 99 then do restart.
        Input.PressMouseButton(0, new Vector3(10.0f, 500.0f, 0.0f));
        scene.step();
        Input.PressMouseButton(1, new Vector3(10.0f, 50.0f, 0.0f));
        scene.step();
        Input.BeginTouch(new Vector2(10.0f, 500.0f));
        scene.step();
        Assert.False(scene.coral.acceptNewGrowth);

        Input.PressMouseButton(0, new Vector3(10.0f, 50.0f, 0.0f));
        scene.step();
        Assert.True(scene.coral.acceptNewGrowth);

        Assert.True(runUntil(scene, () => !scene.coral.acceptNewGrowth));
        Input.BeginTouch(new Vector2(10.0f, 99.0f));
        scene.step();
        Assert.True(scene.coral.acceptNewGrowth);
    }

    [Fact]
    public void KeyP_TogglesAutoRestart()
    {
        CoralScene scene = new CoralScene();
        Assert.True(runUntil(scene, () => !scene.coral.acceptNewGrowth));
        Assert.True(scene.particleSystem.particleCount > 0);

        Input.PressKey(KeyCode.P);
        scene.step();
        Assert.True(scene.coral.acceptNewGrowth);

        Assert.True(runUntil(scene, () => !scene.coral.acceptNewGrowth));
        // With auto-restart on, a finished run must begin again within 60 frames. After the second
        // P it must not within 100.
        Assert.True(runUntil(scene, () => scene.coral.acceptNewGrowth, 60));

        Input.PressKey(KeyCode.P);
        scene.step();
        Assert.True(runUntil(scene, () => !scene.coral.acceptNewGrowth));
        Assert.False(runUntil(scene, () => scene.coral.acceptNewGrowth, 100));
    }

    [Fact]
    public void Gizmo_DrawsTheParticleRangeAsAGreenWireCube()
    {
        CoralScene scene = new CoralScene(coral => { coral.rangeMin = -10.0f; coral.rangeMax = 30.0f; coral.particleSize = 4.0f; });
        scene.gameObject.transform.position = new Vector3(1.0f, 2.0f, 3.0f);

        scene.gameObject.SendMessage("OnDrawGizmosSelected");
        // 44 is rangeMax − rangeMin plus particleSize (40 + 4). The depth is particleSize, and the
        // centre is the transform's position.
        Assert.Equal((new Vector3(1.0f, 2.0f, 3.0f), new Vector3(44.0f, 44.0f, 4.0f), Color.green), Gizmos.lastWireCube);
    }

    [Fact]
    public void FirstRun_FollowsRandomSeedAndRandomState()
    {
        Color[] first = firstRun(1);
        Assert.Equal(first, firstRun(1));
        Assert.NotEqual(first, firstRun(2));
    }

    static Color[] firstRun(int randomSeed)
    {
        // Random's state is fixed, so only randomSeed differs between calls. Pixels are read row
        // by row over the 1024 × 1024 base texture.
        UnityEngine.Random.InitState(5);
        CoralScene scene = new CoralScene(coral => coral.randomSeed = randomSeed);
        for (int i = 0; i < 50; ++i)
        {
            scene.step();
        }
        Color[] pixels = new Color[1024 * 1024];
        for (int i = 0; i < pixels.Length; ++i)
        {
            pixels[i] = scene.baseTexture.GetPixel(i % 1024, i / 1024);
        }
        return pixels;
    }
}
