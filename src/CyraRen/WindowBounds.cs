/*
 * Stores the panel window's position and size in a text file under local application data, as four
 * invariant-culture integers separated by semicolons, and reads them back for the next session.
 * Load returns null for any stored rectangle it cannot use, so the caller falls back to default
 * placement. Both methods swallow all errors.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace Zaldalia.Flare
{
    /// <summary>Persists the panel window's last bounds between sessions.</summary>
    internal static class WindowBounds
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Zaldalia", "FlareWindowBounds.txt");

        /// <summary>
        /// The saved bounds, or null when none are stored, they are malformed or too small,
        /// or no screen shows enough of them.
        /// </summary>
        public static Rectangle? Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return null;

                // Example: "100;50;480;860" gives X 100, Y 50, width 480 and height 860, while
                // three or five fields give null; a non-number makes int.Parse throw, which also
                // ends in null.
                var parts = File.ReadAllText(FilePath).Split(';');
                if (parts.Length != 4) return null;

                var bounds = new Rectangle(
                    int.Parse(parts[0], CultureInfo.InvariantCulture),
                    int.Parse(parts[1], CultureInfo.InvariantCulture),
                    int.Parse(parts[2], CultureInfo.InvariantCulture),
                    int.Parse(parts[3], CultureInfo.InvariantCulture));
                // These limits match the window's MinimumSize of 360 by 480.
                if (bounds.Width < 360 || bounds.Height < 480) return null;

                foreach (var screen in Screen.AllScreens)
                {
                    // At least 200 by 200 pixels must fall within a single screen's working area.
                    // A rectangle left on a disconnected monitor is refused, and so is one whose
                    // visible parts are each too small on two screens.
                    var visible = Rectangle.Intersect(screen.WorkingArea, bounds);
                    if (visible.Width >= 200 && visible.Height >= 200)
                        return bounds;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        public static void Save(Rectangle bounds)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // Written with the invariant culture to match how Load parses the file.
                File.WriteAllText(FilePath, string.Format(CultureInfo.InvariantCulture,
                    "{0};{1};{2};{3}", bounds.X, bounds.Y, bounds.Width, bounds.Height));
            }
            catch
            {
                // Remembering the window position is best-effort.
            }
        }
    }
}
