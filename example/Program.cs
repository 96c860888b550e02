/*
 * Reads commands from standard input until it ends, one line at a time, split on spaces. Each
 * accepted input command queues its input in Input, then runs frames with CoralScene.step, and the
 * status line is printed afterwards. gizmo and save print their own output and show no status.
 * Known commands with bad arguments and unknown commands print a message and continue, and blank
 * lines are skipped.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

/// <summary>
/// Runs the coral as the engine would and takes commands from standard input, one a line:
/// step N, click X Y, touch X Y, key P, gizmo, save FILE.
/// </summary>
public static class Program
{
    public static void Main()
    {
        CoralScene scene = new CoralScene();
        Console.WriteLine(scene.status());

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                continue;
            }
            // The second word counts as the argument only when the line has exactly two words.
            // Otherwise it is null, so a line such as "save a b" falls to bad arguments.
            string argument = words.Length == 2 ? words[1] : null;
            int count;
            float x, y;
            KeyCode key;
            switch (words[0])
            {
                // "step 0" is accepted: it runs no frame but still prints the status. A negative
                // or non-numeric count falls to bad arguments.
                case "step" when words.Length == 2 && int.TryParse(argument, out count) && count >= 0:
                    for (int i = 0; i < count; ++i)
                    {
                        scene.step();
                    }
                    break;
                case "click" when readPoint(words, out x, out y):
                    Input.PressMouseButton(0, new Vector3(x, y, 0.0f));
                    scene.step();
                    break;
                case "touch" when readPoint(words, out x, out y):
                    Input.BeginTouch(new Vector2(x, y));
                    scene.step();
                    break;
                // Enum.TryParse is case-sensitive, so "p" fails. It also accepts numbers, so "112"
                // gives P, while IsDefined rejects numbers that name no KeyCode.
                case "key" when argument != null && Enum.TryParse(argument, out key) && Enum.IsDefined(key):
                    Input.PressKey(key);
                    scene.step();
                    break;
                case "gizmo" when words.Length == 1:
                    // If nothing is drawn, the line below prints the previous cube, or zero values
                    // if no cube has been drawn yet.
                    scene.gameObject.SendMessage("OnDrawGizmosSelected");
                    Console.WriteLine("wire cube: centre {0}, size {1}, colour {2}", Gizmos.lastWireCube.center, Gizmos.lastWireCube.size, Gizmos.lastWireCube.color);
                    continue;
                case "save" when argument != null:
                    savePpm(scene.baseTexture, argument);
                    Console.WriteLine("saved {0}", argument);
                    continue;
                // A case with a when clause is tried first, so these labels are reached only when
                // its guard failed.
                case "step":
                case "click":
                case "touch":
                case "key":
                case "gizmo":
                case "save":
                    Console.WriteLine("bad arguments: {0}", line);
                    continue;
                default:
                    Console.WriteLine("unknown command: {0}", words[0]);
                    continue;
            }
            Console.WriteLine(scene.status());
        }
    }

    /// <summary>
    /// Exactly three words are required. For any other count the first parse gets null and fails,
    /// and &amp;&amp; then keeps words[2] from being read.
    /// </summary>
    static bool readPoint(string[] words, out float x, out float y)
    {
        // y needs a value here because the second TryParse is skipped when the first fails.
        y = 0.0f;
        return float.TryParse(words.Length == 3 ? words[1] : null, NumberStyles.Float, CultureInfo.InvariantCulture, out x) && float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y);
    }

    /// <summary>
    /// The renderer's stand-in: a binary PPM of the texture, top row first, each pixel's colour
    /// times its alpha.
    /// </summary>
    static void savePpm(Texture2D texture, string path)
    {
        // File.Create overwrites an existing file. A bad path throws, and nothing here catches it.
        using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
        {
            writer.Write(System.Text.Encoding.ASCII.GetBytes(string.Format("P6\n{0} {1}\n255\n", texture.width, texture.height)));
            // The texture's last row is written first, because PPM puts the top of the image first
            // and texture rows count upward.
            for (int y = texture.height - 1; y >= 0; --y)
            {
                for (int x = 0; x < texture.width; ++x)
                {
                    Color c = texture.GetPixel(x, y);
                    // Multiplying by alpha turns uncovered pixels black. Converting to Color32
                    // rounds each channel, for example r 0.5 with a 0.5 gives 0.25 × 255 = 63.75,
                    // stored as 64.
                    Color32 shown = new Color(c.r * c.a, c.g * c.a, c.b * c.a, 1.0f);
                    writer.Write(new byte[] { shown.r, shown.g, shown.b });
                }
            }
        }
    }
}
