/*
 * Grows a coral-like pattern on a 1024×1024 grid by diffusion-limited aggregation: walkers wander
 * one pixel per step and, on touching existing growth, freeze into it with a value built from
 * their neighbours. Start allocates every buffer, and restart clears them and seeds one of five
 * starting shapes through addCoral or addCoralLine. FixedUpdate then runs simulateDLAParticles,
 * which calls addCoral for each freeze. addCoral updates the shared state: coral values, the base
 * texture, six halving glow textures with a blended CPU copy, and a 128×128 grid of 8×8-pixel
 * cells whose empty neighbours of growth are where newParticlePos respawns walkers. Growth stops
 * when that neighbourhood reaches an ending-condition cell or no spawn cell is left; Update
 * uploads textures, draws the first visParticleCount walkers, fades them out and can auto-restart.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Callback delegates taking zero to three arguments of any type and returning nothing.
/// </summary>
public delegate void Callback();
public delegate void Callback<T>(T arg1);
public delegate void Callback<T, U>(T arg1, U arg2);
public delegate void Callback<T, U, V>(T arg1, U arg2, V arg3);
/// <summary>
/// Anchor positions numbered from UpperLeft = 0 in declaration order, so BaselineRight is 11.
/// </summary>
public enum OrthoTextAnchor
{
    UpperLeft = 0,
    UpperCenter,
    UpperRight,
    MiddleLeft,
    MiddleCenter,
    MiddleRight,
    LowerLeft,
    LowerCenter,
    LowerRight,
    BaselineLeft,
    BaselineCenter,
    BaselineRight
}

/// <summary>
/// Start must run before the other methods, and materialBase, materialAdditives and a
/// ParticleSystem on the same object are used without null checks.
/// </summary>
public class Test2Coral : MonoBehaviour
{
    /// <summary>
    /// Number of walkers simulated, the leading entries of dlaps. addCoral resets it to the spawn
    /// cell count times particlesPerOptCell, clamped to 1..maxParticleCount, so it follows the
    /// growth frontier.
    /// </summary>
    public int particleCount;
    public int randomSeed = 1;

    public int maxParticleCount = 2000;
    /// <summary>
    /// Only the first visParticleCount walkers are drawn; initParticleArray sizes the particles
    /// array to this.
    /// </summary>
    public int visParticleCount = 500;

    public int particlesPerOptCell = 20;

    /// <summary>
    /// World-space square the map is drawn into; one map pixel spans (rangeMax - rangeMin) /
    /// mapSize units, 200 / 1024 with the defaults.
    /// </summary>
    public float rangeMin = -100.0f;
    public float rangeMax = +100.0f;

    public float particleSize = 2.0F;

    public Material materialBase;
    public Material[] materialAdditives;

    const int glowTextureCount = 6;

    /// <summary>
    /// Per glow level, how far the stored glow colour moves toward a new pixel's colour: a quarter
    /// of the way at 512², under 1% at the coarsest levels, where each texel gathers far more
    /// pixels.
    /// </summary>
    public float[] glowLayerLerpFactors = new float[glowTextureCount] { 0.25f, 0.0625f, 0.015625f, 0.0078125f, 0.0078125f, 0.0078125f };
    /// <summary>
    /// Index 0 scales the base texture, indices 1 to 6 the glow levels; addCoral lerps toward clear
    /// by 1 minus this, so 0.5 halves every channel, alpha included.
    /// </summary>
    public float[] layerMultipliers = new float[glowTextureCount + 1] { 0.5f, 0.6f, 0.8f, 0.7f, 0.6f, 0.45f, 0.3f };

    public Texture2D texture;
    public Texture2D[] glowTextures;

    /// <summary>
    /// Freezes since the last upload; Update calls Apply only while this is positive.
    /// </summary>
    private int pixUpdateCount = 0;

    ParticleSystem.Particle[] particles;

    /// <summary>
    /// A map index is y * 1024 + x, and masking with mapSizeSqMask (2^20 - 1) wraps any index back
    /// into the map.
    /// </summary>
    const int mapSizeBits = 10;
    const int mapSize = 1 << mapSizeBits;
    const int mapSizeMask = mapSize - 1;
    const int mapSizeSq = mapSize * mapSize;
    const int mapSizeSqMask = mapSizeSq - 1;

    /// <summary>
    /// One growth value per map pixel, 0 meaning none; addCoral also uses the value as the palette
    /// index.
    /// </summary>
    UInt16[] coral;

    /// <summary>
    /// Walker map indices and ages in seconds; both hold maxParticleCount entries but only the
    /// first particleCount are stepped.
    /// </summary>
    int[] dlaps;
    float[] dlapAges;
    public bool acceptNewGrowth = false;
    /// <summary>
    /// Visible particles still fading after growth stopped; Update must count this down to 0 before
    /// auto-restart runs.
    /// </summary>
    int finalActiveVisParticlesAfterNoAcceptNewGrowth = 0;
    int growthSimFrame;

    const float dlapMaxAge = 1.0f;
    const int wanderOffsetCount = 8;
    /// <summary>
    /// Offsets to the 8 neighbours, negatives pre-masked so add-then-mask acts as modular
    /// subtraction. The index is linear, so a step left from x = 0 lands on x = 1023 of row y - 1.
    /// </summary>
    private static int[] wanderOffsets = { (-mapSize - 1) & mapSizeSqMask, -mapSize & mapSizeSqMask, (-mapSize + 1) & mapSizeSqMask, -1 & mapSizeSqMask, 1, mapSize - 1, mapSize, mapSize + 1 };

    /// <summary>
    /// Coarse grid of 8×8-pixel cells, 128 per side, tracking where growth is and where walkers may
    /// spawn.
    /// </summary>
    const int optGridCellSizeBits = 3;
    const int optGridCellSize = 1 << optGridCellSizeBits;
    const int optGridSize = mapSize >> optGridCellSizeBits;

    /// <summary>
    /// A coarse cell is empty, holds growth, is empty but beside growth (a spawn cell), or stops
    /// growth when growth comes next to it.
    /// </summary>
    enum OptGridContent : byte
    {
        empty = 0,
        hasGrowth = 1,
        nearGrowth = 2,
        endingCondition = 3
    }

    /// <summary>
    /// Bit flags so configOptGrid can apply several settings in one call; allBorders is 4 | 8 | 16
    /// | 32 = 60.
    /// </summary>
    [System.Flags]
    enum OptGridConfig
    {
        init_empty = 1,

        endingCondition_center = 2,

        endingCondition_leftBorder = 4,
        endingCondition_rightBorder = 8,
        endingCondition_topBorder = 16,
        endingCondition_bottomBorder = 32,

        endingCondition_allBorders = endingCondition_leftBorder | endingCondition_rightBorder | endingCondition_topBorder | endingCondition_bottomBorder
    }

    /// <summary>
    /// Per coarse cell, a colour blended from nearby growth, given to visible walkers spawned
    /// there.
    /// </summary>
    OptGridContent[] optGrid;
    Color32[] optGridColors;

    /// <summary>
    /// CPU copy of all six glow levels back to back, which addCoral blends and writes back.
    /// </summary>
    Color32[] glowTextureColors;

    /// <summary>
    /// Used as an indexable set of spawn cell indices, key equal to value: newParticlePos picks by
    /// position in Keys, addCoral adds and removes.
    /// </summary>
    SortedList<int, int> nearGrowthEmptyOptGridCells = new SortedList<int, int>(mapSize);

    CoralRandom rng = new CoralRandom();

    /// <summary>
    /// 14 strides of 1024 &gt;&gt; 4 = 64 entries, 896 in all; the last stride is transparent, and
    /// between 8 and 11 strides of 64 are spent building the starting colour.
    /// </summary>
    const int DLA_PALETTE_STRIDES_GEN_MIN = 8;
    const int DLA_PALETTE_STRIDES_GEN_MAX = 11;
    const int DLA_PALETTE_STRIDES = 1 + 13;
    const int DLA_PALETTE_STRIDE_LENGTH = mapSize >> 4;
    const int DLA_PALETTE_TRANSPARENT_STRIDES_END = 1;
    const int DLA_PALETTE_LENGTH = DLA_PALETTE_STRIDES * DLA_PALETTE_STRIDE_LENGTH;
    Color[] palette = new Color[DLA_PALETTE_LENGTH];

    /// <summary>
    /// Allocates buffers only; restart fills them, and the palette built here is rebuilt after
    /// restart reseeds rng.
    /// </summary>
    void Start()
    {
        makeDLAPalette();

        coral = new UInt16[mapSizeSq];

        dlaps = new int[maxParticleCount];
        dlapAges = new float[maxParticleCount];

        optGrid = new OptGridContent[optGridSize * optGridSize];
        optGridColors = new Color32[optGrid.Length];

        texture = new Texture2D(mapSize, mapSize, TextureFormat.ARGB32, false);

        glowTextures = new Texture2D[glowTextureCount];

        int glowTextureSize = mapSize;
        int glowColorTotalSize = 0;

        // Each level halves the last: 512, 256, 128, 64, 32 and 16 pixels wide, 349440 colours in
        // total.
        for (int i = 0; i < glowTextureCount; ++i)
        {
            glowTextureSize = glowTextureSize >> 1;
            glowTextures[i] = new Texture2D(glowTextureSize, glowTextureSize, TextureFormat.RGB24, false);

            glowTextures[i].wrapMode = TextureWrapMode.Clamp;

            glowColorTotalSize += (glowTextureSize * glowTextureSize);
        }

        glowTextureColors = new Color32[glowColorTotalSize];

        texture.filterMode = FilterMode.Bilinear;

        materialBase.mainTexture = texture;

        // Additive material i shows glow level i; materials beyond the six levels are left
        // unchanged.
        for (int i = 0; i < materialAdditives.Length; ++i)
        {
            if (i < glowTextures.Length)
            {
                materialAdditives[i].mainTexture = glowTextures[i];
            }
        }

        restart(false);
    }

    /// <summary>
    /// Returns a random map index inside a random spawn cell and, for a visible walker, gives it
    /// that cell's colour. With no spawn cell left it stops growth and returns index 0.
    /// </summary>
    int newParticlePos(int idx)
    {
        if (nearGrowthEmptyOptGridCells.Count == 0)
        {
            acceptNewGrowth = false;
            return 0;
        }
        int nearGrowthEmptyOptGridCellsIndex = (int)rng.nextBits(24) % nearGrowthEmptyOptGridCells.Count;
        int optGridPos = nearGrowthEmptyOptGridCells.Keys[nearGrowthEmptyOptGridCellsIndex];
        // Example: cell 8256 in the 128-wide grid is cellX 64, cellY 64; shifting by 3 gives pixel
        // 512 plus a random offset inside the 8-pixel cell.
        int cellX = optGridPos % optGridSize;
        int cellY = optGridPos / optGridSize;
        
        cellX = (cellX << optGridCellSizeBits) + ((int)rng.nextBits(optGridCellSizeBits));
        cellY = (cellY << optGridCellSizeBits) + ((int)rng.nextBits(optGridCellSizeBits));

        if (idx < visParticleCount)
        {
            particles[idx].color = optGridColors[optGridPos];
        }

        return ((cellY << mapSizeBits) + cellX);
    }

    /// <summary>
    /// First raises random channels by 64 per stride to make a start colour, then for each of 13
    /// strides lowers one random channel by 1 per entry, so colour changes gradually as growth
    /// values rise.
    /// </summary>
    void makeDLAPalette()
    {
        int[] palLevels = new int[3];

        int strideCount = DLA_PALETTE_STRIDES_GEN_MIN + ((int)rng.nextBits(16) % (DLA_PALETTE_STRIDES_GEN_MAX - DLA_PALETTE_STRIDES_GEN_MIN + 1));

        for (int i = 0; i < strideCount; ++i)
        {
            int attempts = 0;
            int attemptsMax = 50;
            int addLayer;

            // Another channel is tried while this one is 255, up to 50 times; the sum is capped,
            // so four strides on one channel give 256, stored as 255.
            do
            {
                ++attempts;
                addLayer = (int)rng.nextBits(16) % 3;
            }
            while (palLevels[addLayer]== 255 && attempts < attemptsMax);

            palLevels[addLayer] += (DLA_PALETTE_STRIDE_LENGTH);
            if (palLevels[addLayer] > 255)
            {
                palLevels[addLayer] = 255;
            }
        }

        int palPos = 0;
        for (int i = 0; i < DLA_PALETTE_STRIDES; ++i)
        {
            // Only stride 13, values 832 to 895, is transparent.
            if (i >= DLA_PALETTE_STRIDES - DLA_PALETTE_TRANSPARENT_STRIDES_END)
            {
                Color transparentPixel = Color.clear;
                for (int j = 0; j < DLA_PALETTE_STRIDE_LENGTH; ++j)
                {
                    palette[palPos + j] = transparentPixel;
                }
            }
            else
            {
                int strideAttemptsInLayer = 0;
                int strideAttemptsInLayerMax = 20;
                int decreaseInLayer;

                // Prefers a channel not already 0, up to 20 tries; a channel at 0 stays clamped at
                // 0.
                do
                {
                    ++strideAttemptsInLayer;
                    decreaseInLayer = (int)rng.nextBits(16) % 3;
                }
                while (palLevels[decreaseInLayer] == 0 && strideAttemptsInLayer < strideAttemptsInLayerMax);

                int strengthenInLayer = (int)rng.nextBits(16) % 3;

                for (int j = 0; j < DLA_PALETTE_STRIDE_LENGTH; ++j)
                {
                    if (--palLevels[decreaseInLayer] < 0)
                    {
                        palLevels[decreaseInLayer] = 0;
                    }
                    // From stride 7 on, a second random channel rises by 1 per entry when it
                    // differs from the falling one and is below 255.
                    if (i >= DLA_PALETTE_STRIDES * 0.5f && decreaseInLayer != strengthenInLayer && palLevels[strengthenInLayer] < 255)
                    {
                        ++palLevels[strengthenInLayer];
                    }
                    palette[palPos].r = palLevels[0] / 255.0f;
                    palette[palPos].g = palLevels[1] / 255.0f;
                    palette[palPos].b = palLevels[2] / 255.0f;
                    palette[palPos].a = 1.0f;
                    ++palPos;
                }
            }
        }
    }

    /// <summary>
    /// Applies each set flag in turn: init_empty clears every cell, then center and border flags
    /// mark ending-condition cells.
    /// </summary>
    void configOptGrid(OptGridConfig flags)
    {
        if ((flags & OptGridConfig.init_empty) != 0)
        {
            
            for (int i = 0; i < optGrid.Length; ++i)
            {
                optGrid[i] = OptGridContent.empty;
            }
        }
        if ((flags & OptGridConfig.endingCondition_center) != 0)
        {
            // 16512 >> 1 is 8256, row 64 and column 64 of the 128-wide grid.
            optGrid[16512 >> 1] = OptGridContent.endingCondition;
        }
        if ((flags & OptGridConfig.endingCondition_leftBorder) != 0)
        {
            for (int i = 0; i < optGridSize; ++i)
            {
                optGrid[i * optGridSize] = OptGridContent.endingCondition;
            }
        }
        if ((flags & OptGridConfig.endingCondition_rightBorder) != 0)
        {
            for (int i = 0; i < optGridSize; ++i)
            {
                optGrid[i * optGridSize + optGridSize - 1] = OptGridContent.endingCondition;
            }
        }
        if ((flags & OptGridConfig.endingCondition_topBorder) != 0)
        {
            for (int i = 0; i < optGridSize; ++i)
            {
                optGrid[i] = OptGridContent.endingCondition;
            }
        }
        if ((flags & OptGridConfig.endingCondition_bottomBorder) != 0)
        {
            for (int i = 0; i < optGridSize; ++i)
            {
                optGrid[(optGridSize - 1) * optGridSize + i] = OptGridContent.endingCondition;
            }
        }
    }

    /// <summary>
    /// The order of steps matters: rng is seeded before the palette and walkers draw from it, and
    /// the textures, coral and coarse grid are cleared before the scene's addCoral calls write into
    /// them.
    /// </summary>
    void restart(bool randomizeSeed)
    {
        growthSimFrame = 0;
        rng.seed = (uint)randomSeed;
        if (randomizeSeed)
        {
            // Seeds from elapsed real time in milliseconds; otherwise randomSeed makes palette and
            // walk repeatable.
            rng.seed = (uint)(Time.realtimeSinceStartup * 1000.0f);
        }
        acceptNewGrowth = true;
        finalActiveVisParticlesAfterNoAcceptNewGrowth = visParticleCount;

        makeDLAPalette();
        initParticleArray(true);

        // erase map

        Color transparent = Color.clear;

        // SetPixel edits only the CPU copy; the Apply calls at the end upload it.
        for (int y = 0; y < mapSize; ++y)
        {
            for (int x = 0; x < mapSize; ++x)
            {
                texture.SetPixel(x, y, transparent);
            }
        }
        for (int i = 0; i < glowTextureCount; ++i)
        {
            Texture2D glowTexture = glowTextures[i];
            for (int y = 0; y < glowTexture.height; ++y)
            {
                for (int x = 0; x < glowTexture.width; ++x)
                {
                    glowTexture.SetPixel(x, y, transparent);
                }
            }
        }
        for(int i = 0; i < glowTextureColors.Length; ++i)
        {
            glowTextureColors[i] = new Color32(0, 0, 0, 0);
        }
        for (int i = 0; i < coral.Length; ++i)
        {
            coral[i] = 0;
        }

        configOptGrid(OptGridConfig.init_empty);
        // Clearing the list with the grid keeps them matched; a stale entry would let walkers
        // spawn in a cell that is now empty.
        nearGrowthEmptyOptGridCells.Clear();

        // addCoral grows particleCount from this 0, so the scene's first freeze spawns walkers
        // from index 0.
        particleCount = 0;

        // The int overload of Range excludes the upper bound, so this returns 0 to 4, one of the
        // five cases below.
        int initScene = UnityEngine.Random.Range(0, 5);
        // The scene comes from UnityEngine.Random rather than rng, so one randomSeed can start
        // from different shapes.
        switch (initScene)
        {
            case 0:
                {
                    // One seed of value 1 at index 1024 * 516 + 516, that is x = 516, y = 516.
                    addCoral(mapSize * ((mapSize >> 1) + 4) + ((mapSize >> 1) + 4), 1);
                    configOptGrid(OptGridConfig.endingCondition_allBorders);
                    break;
                }
            case 1:
                {
                    // Two lines from (472, 432) and (552, 432) meeting at (512, 552), values from
                    // 1 to 49.
                    addCoralLine(472, 432, 512, 552, 1, 50);
                    addCoralLine(552, 432, 512, 552, 1, 50);
                    configOptGrid(OptGridConfig.endingCondition_allBorders);
                    break;
                }
            case 2:
                {
                    // Around a circle of radius 100 at (512, 512), i = 0, 8, ..., 96 gives 13
                    // short segments, each one hundredth of the circle.
                    for (int i = 0; i < 100; ++i)
                    {
                        if (i % 8 != 0)
                        {
                            continue;
                        }
                        float radius = 100;
                        int midX = 512;
                        int midY = 512;
                        int x1 = midX + (int)(radius * Mathf.Cos(i * 2 * Mathf.PI / 100));
                        int y1 = midY + (int)(radius * Mathf.Sin(i * 2 * Mathf.PI / 100));
                        int x2 = midX + (int)(radius * Mathf.Cos((i + 1) * 2 * Mathf.PI / 100));
                        int y2 = midY + (int)(radius * Mathf.Sin((i + 1) * 2 * Mathf.PI / 100));
                        addCoralLine(x1, y1, x2, y2, 1, 50);
                    }
                    configOptGrid(OptGridConfig.endingCondition_allBorders);
                    break;
                }
            case 3:
                {
                    // A row at y = 341 from x = 341 to 682, 1024 / 3 and 2048 / 3 truncated, with
                    // values from rng.nextBits(8).
                    for (int i = mapSize / 3; i <= mapSize * 2 / 3; ++i)
                    {
                        addCoral(i + (mapSize / 3) * mapSize, (UInt16)rng.nextBits(8));
                    }
                    configOptGrid(OptGridConfig.endingCondition_allBorders);
                    break;
                }
            case 4:
                {
                    // Fills row 0, the last row (mapSizeSqMask - i runs it backwards), column 0
                    // and column 1023; growth moves inward and stops near the centre cell.
                    for (int i = 0; i < mapSize; ++i)
                    {
                        addCoral(i, 1);
                        addCoral(mapSizeSqMask - i, 1);
                        addCoral(i * mapSize, 1);
                        addCoral(i * mapSize + (mapSize - 1), 1);
                    }
                    configOptGrid(OptGridConfig.endingCondition_center);
                    break;
                }
        }

        // Walkers restart from rng.nextBits(20), as wide as a map index, replacing positions set
        // during the scene, and with random ages so respawns are spread out.
        for (int i = 0; i < maxParticleCount; ++i)
        {
            dlaps[i] = ((int)rng.nextBits(20));
            dlapAges[i] = rng.nextFloat() * dlapMaxAge;
        }

        // The textures were created without mip maps, so none are updated.
        texture.Apply(/* updateMipmaps = */ false);

        for (int i = 0; i < glowTextureCount; ++i)
        {
            glowTextures[i].Apply(/* updateMipmaps = */ false);
        }
    }

    /// <summary>
    /// Draws growth from (x1, y1) to (x2, y2), both ends included, with Bresenham's integer
    /// stepping; DrawLine does the per-pixel loop.
    /// </summary>
    void addCoralLine(int x1, int y1, int x2, int y2, UInt16 minValue, UInt16 maxValue)
    {
        //Bresenham line drawing

        int Dx = x2 - x1;
        int Dy = y2 - y1;

        int steps, k;
        int kIncStraight, kIncDiagonal;

        if (Dx < 0) Dx = -Dx;
        if (Dy < 0) Dy = -Dy;
        // In the shallow case x steps every pixel; y steps only when k is at least 0, a diagonal
        // step against a straight one. In the steep case the roles swap.
        if (Dx >= Dy)
        {
            // Example (0,0) to (4,2): steps 5, k starts 0, straight adds 4, diagonal adds -4; k
            // alternates 0 and -4, giving (0,0), (1,1), (2,1), (3,2), (4,2).
            steps = Dx + 1;
            k = (Dy << 1) - Dx;
            kIncStraight = Dy << 1;
            kIncDiagonal = (Dy - Dx) << 1;

            int xStepStraight = 1;
            int xStepDiagonal = 1;
            // yStepStraight is 0, so negating it changes nothing; only yStepDiagonal carries the y
            // direction.
            int yStepStraight = 0;
            int yStepDiagonal = 1;

            if (x1 > x2)
            {
                xStepStraight = -xStepStraight;
                xStepDiagonal = -xStepDiagonal;
            }
            if (y1 > y2)
            {
                yStepStraight = -yStepStraight;
                yStepDiagonal = -yStepDiagonal;
            }

            DrawLine(steps, k, kIncStraight, kIncDiagonal, xStepStraight, xStepDiagonal, yStepStraight, yStepDiagonal, minValue, maxValue, x1, y1);
        }
        else
        {
            // Steep case: y moves every step and x only on diagonal steps.
            steps = Dy + 1;
            k = (Dx << 1) - Dy;
            kIncStraight = Dx << 1;
            kIncDiagonal = (Dx - Dy) << 1;

            int xStepStraight = 0;
            int xStepDiagonal = 1;
            int yStepStraight = 1;
            int yStepDiagonal = 1;

            if (x1 > x2)
            {
                xStepStraight = -xStepStraight;
                xStepDiagonal = -xStepDiagonal;
            }
            if (y1 > y2)
            {
                yStepStraight = -yStepStraight;
                yStepDiagonal = -yStepDiagonal;
            }

            DrawLine(steps, k, kIncStraight, kIncDiagonal, xStepStraight, xStepDiagonal, yStepStraight, yStepDiagonal, minValue, maxValue, x1, y1);
        }
    }

    /// <summary>
    /// Plots steps pixels from (x1, y1) through addCoral, choosing a straight or diagonal move by
    /// the sign of k.
    /// </summary>
    void DrawLine(int steps, int k, int kIncStraight, int kIncDiagonal, int xStepStraight, int xStepDiagonal, int yStepStraight, int yStepDiagonal, UInt16 minValue, UInt16 maxValue, int x1, int y1)
    {
        for (var i = 1; i <= steps; ++i)
        {
            // Masking wraps the index, so a line leaving the map continues elsewhere in the linear
            // index instead of going out of bounds.
            int pos = ((y1 << mapSizeBits) + x1) & mapSizeSqMask;
            if (maxValue == minValue)
            {
                addCoral(pos, minValue);
            }
            else
            {
                // A value from minValue to maxValue - 1; equal bounds are handled apart because
                // the modulus would be 0.
                addCoral(pos, (UInt16)(rng.nextBits(16) % (maxValue - minValue) + minValue));
            }

            if (k < 0)
            {
                k = k + kIncStraight;
                x1 = x1 + xStepStraight;
                y1 = y1 + yStepStraight;
            }
            else
            {
                k = k + kIncDiagonal;
                x1 = x1 + xStepDiagonal;
                y1 = y1 + yStepDiagonal;
            }
        }
    }

    /// <summary>
    /// Sets one growth pixel and updates all that depends on it: base texture, six glow levels, the
    /// coarse grid and spawn list, and the walker count. It may clear acceptNewGrowth.
    /// </summary>
    void addCoral(int pos, UInt16 value)
    {
        Color transparent = Color.clear;

        coral[pos] = value;

        // Values above 895 use the last, transparent, palette entry.
        int palLUT = Mathf.Clamp(value, 0, DLA_PALETTE_LENGTH - 1);

        int px = pos % mapSize;
        int py = pos / mapSize;

        Color pc = palette[palLUT];

        texture.SetPixel(px, py, Color.Lerp(pc, transparent, 1.0f - layerMultipliers[0]));

        int levelStart = 0;
        int upperx = px;
        int uppery = py;
        int uppersize = mapSize;

        for (var glowTextureID = 0; glowTextureID < glowTextureCount; ++glowTextureID)
        {
            Texture2D glowTexture = glowTextures[glowTextureID];

            // Each level halves the coordinates: pixel (516, 516) maps to 258, 129, 64, 32, 16 and
            // 8 across the six levels.
            upperx = upperx >> 1;
            uppery = uppery >> 1;
            uppersize = uppersize >> 1;

            // glowTextureColors holds all the levels back to back, 512², then 256², and so on.
            // levelStart is the start of the current level, and the level is updated before it is
            // read.
            int glowColorIndex = levelStart + (uppery * uppersize) + upperx;

            Color32 keptColor = glowTextureColors[glowColorIndex];
            // The stored colour moves toward pc by this level's factor, so a coarse texel
            // brightens only as many pixels beneath it grow.
            Color32 c32 = Color32.Lerp(keptColor, pc, glowLayerLerpFactors[glowTextureID]);

            glowTexture.SetPixel(upperx, uppery, Color.Lerp(c32, transparent, 1.0f - layerMultipliers[glowTextureID + 1]));
            glowTextureColors[glowColorIndex] = c32;

            levelStart += (uppersize * uppersize);
        }

        int optCellX = px >> optGridCellSizeBits;
        int optCellY = py >> optGridCellSizeBits;
        int optGridPos = optCellY * optGridSize + optCellX;

        // The cell becomes hasGrowth and leaves the spawn list before its 3×3 neighbourhood is
        // visited, so it is not re-added and cannot trip the ending check.
        optGrid[optGridPos] = OptGridContent.hasGrowth;

        if (nearGrowthEmptyOptGridCells.ContainsKey(optGridPos))
        {
            nearGrowthEmptyOptGridCells.Remove(optGridPos);
        }

        // Visits the 3×3 block of cells around it, skipping those off the 128-wide grid.
        for (int paintY = optCellY - 1; paintY <= optCellY + 1; ++paintY)
        {
            if (paintY < 0 || paintY >= optGridSize)
            {
                continue;
            }

            for (int paintX = optCellX - 1; paintX <= optCellX + 1; ++paintX)
            {
                if (paintX < 0 || paintX >= optGridSize)
                {
                    continue;
                }

                int paintPos = paintY * optGridSize + paintX;

                // Growth next to an ending cell stops growth; that cell is left unchanged.
                if (optGrid[paintPos] == OptGridContent.endingCondition)
                {
                    acceptNewGrowth = false;
                }
                else
                {
                    // An empty cell takes the new colour; a coloured cell moves 10% toward it.
                    if (optGrid[paintPos] == OptGridContent.empty)
                    {
                        optGridColors[paintPos] = pc;
                    }
                    else
                    {
                        optGridColors[paintPos] = Color.Lerp(optGridColors[paintPos], pc, 0.1f);
                    }

                    // Empty neighbours become spawn cells, with grid state and list updated
                    // together.
                    if (optGrid[paintPos] == OptGridContent.empty && !nearGrowthEmptyOptGridCells.ContainsKey(paintPos))
                    {
                        optGrid[paintPos] = OptGridContent.nearGrowth;
                        nearGrowthEmptyOptGridCells.Add(paintPos, paintPos);
                    }
                }
            }
        }

        // Example: 25 spawn cells at 20 per cell give 500 walkers. Only newly added indices get
        // positions and age 0; a shrink just drops the tail.
        int ppc = particleCount;
        particleCount = nearGrowthEmptyOptGridCells.Count * particlesPerOptCell;
        particleCount = Mathf.Clamp(particleCount, 1, maxParticleCount);
        if (ppc < particleCount)
        {
            for (int dla = ppc; dla < particleCount; ++dla)
            {
                dlaps[dla] = newParticlePos(dla);
                dlapAges[dla] = 0.0f;
            }
        }
    }

    /// <summary>
    /// Outlines the world-space square the map covers, padded by one particle size.
    /// </summary>
    void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.green;
        Gizmos.DrawWireCube(transform.position, new Vector3(rangeMax - rangeMin + particleSize, rangeMax - rangeMin + particleSize, particleSize));
    }

    /// <summary>
    /// Clamps the count settings and reallocates particles when visParticleCount changed, which
    /// forces a reset; a reset parks each particle far off view, clear and with a random lifetime.
    /// </summary>
    void initParticleArray(bool restart)
    {
        maxParticleCount = Mathf.Clamp(maxParticleCount, 1, 100000);
        particleCount = Mathf.Clamp(particleCount, 1, maxParticleCount);
        visParticleCount = Mathf.Clamp(visParticleCount, 1, maxParticleCount);

        if (particles == null || particles.Length != visParticleCount)
        {
            particles = new ParticleSystem.Particle[visParticleCount];
            restart = true;
        }

        if (restart)
        {
            for (int i = 0; i < visParticleCount; ++i)
            {
                particles[i].position = new Vector3(-1000000.0f, -1000000.0f, -1000000.0f);
                particles[i].color = new Color32(0, 0, 0, 0);
                particles[i].startLifetime = 1.0f;
                particles[i].lifetime = rng.nextFloat() * particles[i].startLifetime;
                particles[i].size = particleSize;
            }
        }
    }

    /// <summary>
    /// A press in the bottom 100 screen pixels restarts with a random seed; Unity screen y counts
    /// up from the bottom.
    /// </summary>
    void handleInputDown(float x, float y)
    {
        if (y < 100.0f)
        {
            restart(true);
        }
    }

    /// <summary>
    /// One random-walk step per active walker. particleCount is re-read each iteration, so walkers
    /// added by addCoral during the pass are stepped in the same pass.
    /// </summary>
    void simulateDLAParticles(float fixedDeltaTime)
    {
        for (int i = 0; i < particleCount; ++i)
        {
            int dla = dlaps[i];
            int wanderOff = (((int)rng.nextBits(16)) % wanderOffsetCount);

            // The step goes into a copy, stored only if the walker neither expires nor freezes.
            dla = (dla + (wanderOffsets[wanderOff])) & mapSizeSqMask;

            dlapAges[i] = dlapAges[i] + fixedDeltaTime;
            // After more than 1 second of simulated time the walker respawns beside growth,
            // recycling walkers that drift away.
            if (dlapAges[i] > dlapMaxAge)
            {
                dlaps[i] = newParticlePos(i);
                dlapAges[i] = 0.0f;
            }
            else
            {
                int neighbourLayers = 0;
                // Checks the 8 neighbours of the new position, with the same wrap as the step.
                for (int j = 0; j < wanderOffsetCount; ++j)
                {
                    int dlan = (dla + wanderOffsets[j]) & mapSizeSqMask;

                    int layer = coral[dlan];
                    if (layer > 0)
                    {
                        // The new value ORs the neighbour values together and adds 1. Neighbours 3
                        // and 4 give 3 | 4 = 7, plus 1 = 8, so deeper growth moves along the
                        // palette.
                        neighbourLayers |= layer;
                    }
                }
                if (neighbourLayers > 0)
                {
                    int layer = neighbourLayers + 1;

                    // Growth is written at the walker's own position, then the walker respawns
                    // with age 0.
                    addCoral(dla, (UInt16)layer);
                    pixUpdateCount++;

                    dla = newParticlePos(i);
                    dlapAges[i] = 0.0f;
                }
                dlaps[i] = dla;
            }
        }
        ++growthSimFrame;
    }

    /// <summary>
    /// Keeps the particles array in step with visParticleCount, then runs 10 walk passes
    /// (mapSizeBits). acceptNewGrowth is read once, so a stop raised during these passes takes
    /// effect next fixed step.
    /// </summary>
    void FixedUpdate()
    {
        initParticleArray(restart: false);

        if (acceptNewGrowth)
        {
            for (int i = 0; i < mapSizeBits; ++i)
            {
                simulateDLAParticles(Time.fixedDeltaTime);
            }
        }
    }

    /// <summary>
    /// Toggled with P; when on, restart runs at once and again after each fade-out ends.
    /// </summary>
    bool keepAutoRestarting = false;

    void Update()
    {
        // Uploads pixel edits from freezes; restart uploads its own.
        if (pixUpdateCount > 0)
        {
            texture.Apply();

            for (int i = 0; i < glowTextureCount; ++i)
            {
                glowTextures[i].Apply();
            }
            pixUpdateCount = 0;
        }

        // A touch is read only when no mouse press began this frame.
        if (Input.GetMouseButtonDown(0))
        {
            handleInputDown(Input.mousePosition.x, Input.mousePosition.y);
        }
        else if (Input.touchCount > 0)
        {

            Touch touch = Input.GetTouch(0);
            if (touch.phase == TouchPhase.Began)
            {
                Vector2 v = Input.GetTouch(0).position;
                handleInputDown(v.x, v.y);
            }
        }

        if (Input.GetKeyDown(KeyCode.P))
        {
            keepAutoRestarting = !keepAutoRestarting;
            if (keepAutoRestarting)
            {
                restart(true);
            }
        }


        // Example: x = 512 with the default range of 200 gives 512 * 200 / 1024 - 100 = 0, the
        // centre.
        float range = rangeMax - rangeMin;

        if (acceptNewGrowth)
        {
            visParticleCount = Mathf.Clamp(visParticleCount, 0, maxParticleCount);
            for (int i = 0; i < visParticleCount; ++i)
            {
                int dla = dlaps[i];
                int x = dla & mapSizeMask;
                int y = dla >> mapSizeBits;
                Vector3 position;
                position.x = x * range / mapSize + rangeMin;
                position.y = y * range / mapSize + rangeMin;
                position.z = 0.0f;
                particles[i].position = position;

                // Lifetime mirrors the walker's age in seconds.
                particles[i].lifetime = dlapAges[i];
            }

            ParticleSystem ps = GetComponent<ParticleSystem>();
            ps.SetParticles(particles, visParticleCount);
        }
        else if (finalActiveVisParticlesAfterNoAcceptNewGrowth > 0)
        {
            // Fade-out: each frame every visible particle jitters by up to 4 map pixels, shrinks
            // 2%, moves 10% toward clear and ages 2 s per second. The counter counts particles
            // still under their 1 s start lifetime, ending this branch once none are.
            visParticleCount = Mathf.Clamp(visParticleCount, 0, maxParticleCount);
            float driftSpeed = 2.0f;
            float maxDriftAmount = 4.0f;

            float maxDrift = maxDriftAmount * range / mapSize;
            finalActiveVisParticlesAfterNoAcceptNewGrowth = 0;
            for (int i = 0; i < visParticleCount; ++i)
            {
                var pos = particles[i].position;
                pos.x += UnityEngine.Random.Range(-maxDrift, maxDrift);
                pos.y += UnityEngine.Random.Range(-maxDrift, maxDrift);
                pos.z = 0.0f;
                particles[i].position = pos;
                particles[i].size = particles[i].size * 0.98f;
                particles[i].color = Color.Lerp(particles[i].color, Color.clear, 0.1f);
                particles[i].lifetime += driftSpeed * Time.deltaTime;

                if (particles[i].lifetime < particles[i].startLifetime)
                {
                    ++finalActiveVisParticlesAfterNoAcceptNewGrowth;
                }
            }

            ParticleSystem ps = GetComponent<ParticleSystem>();
            // With none left, an empty set clears the system.
            if (finalActiveVisParticlesAfterNoAcceptNewGrowth == 0)
            {
                ps.SetParticles(particles, 0);
            }
            else
            {
                ps.SetParticles(particles, visParticleCount);
            }
        }
        else if (keepAutoRestarting)
        {
            // Reached only after fading has finished and growth has stopped.
            restart(true);
        }
    }
}
