/*
 * Stores label settings and named templates as JSON, draws a heading and a bulleted item list onto
 * an 800×1200 bitmap, and turns that bitmap into a ZPL print job. Settings.Load resets bad copy
 * counts and drops unnamed templates, while Save writes through a temporary file.
 * LabelRenderer.Render produces the bitmap first, and Encode accepts only that exact size. Encode
 * reduces each pixel to one bit and wraps the hex data with the copy count.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

namespace LabelOMatic
{
    public class Template
    {
        public string name { get; set; }
        public string heading { get; set; }
        public string contents { get; set; }
        public int copies { get; set; }

        public Template()
        {
            name = "";
            heading = "";
            contents = "";
            copies = 3;
        }
    }

    public class Settings
    {
        public string address { get; set; }
        public string port { get; set; }
        public string heading { get; set; }
        public string contents { get; set; }
        public int copies { get; set; }
        public string templateName { get; set; }
        public List<Template> templates { get; set; }

        public Settings()
        {
            address = "";
            port = "9100";
            heading = "Gruppe A";
            contents = "2 x Halterung\r\n4 x Schraube M8\r\n1 x Montageanleitung";
            copies = 3;
            templateName = "";
            templates = new List<Template>();
        }

        /// <summary>
        /// Out-of-range counts fall back to the default 3 rather than the nearest bound, so 0 and
        /// 1000 both become 3.
        /// </summary>
        public static int ValidCopies(int count)
        {
            return count >= 1 && count <= 999 ? count : 3;
        }

        public static Settings Load(string path)
        {
            if (!File.Exists(path))
            {
                return new Settings();
            }

            // A file holding only the JSON literal null deserializes to null, which is rejected
            // below.
            var value = new JavaScriptSerializer().Deserialize<Settings>(
                File.ReadAllText(path, Encoding.UTF8));
            if (value == null)
            {
                throw new InvalidDataException("Leere Einstellungsdatei.");
            }
            value.copies = Settings.ValidCopies(value.copies);
            // A missing list becomes empty, and null or blank-named templates are removed, so
            // callers get a non-null list of named entries.
            value.templates = (value.templates ?? new List<Template>())
                .Where(t => t != null && !string.IsNullOrWhiteSpace(t.name))
                .ToList();
            foreach (var t in value.templates)
            {
                t.copies = Settings.ValidCopies(t.copies);
            }
            return value;
        }

        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The new content goes to path.tmp first, so an interrupted write leaves the existing
            // file untouched. File.Replace then swaps it in and keeps the previous file as
            // path.bak.
            File.WriteAllText(path + ".tmp", new JavaScriptSerializer().Serialize(this), Encoding.UTF8);
            if (File.Exists(path))
            {
                File.Replace(path + ".tmp", path, path + ".bak");
            }
            else
            {
                File.Move(path + ".tmp", path);
            }
        }
    }

    public static class LabelRenderer
    {
        public static Bitmap Render(string title, string content)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                throw new ArgumentException("Bitte eine Überschrift eingeben.");
            }
            // CR and LF are separate separators, and RemoveEmptyEntries drops the empty piece
            // between them. Whitespace-only lines are filtered out too. For example, "2 x
            // A\r\n\r\n  B " yields "•  2 x A" and "•  B".
            var lines = content.Split(new[] { '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => "•  " + s.Trim()).ToArray();
            if (lines.Length == 0)
            {
                throw new ArgumentException("Bitte mindestens einen Inhaltseintrag eingeben.");
            }
            // The limit counts the raw content, including the blank lines and spaces stripped
            // above.
            if (title.Length + content.Length > 20000)
            {
                throw new ArgumentException("Der Text ist zu lang. Bitte kürzen.");
            }

            var label = new Bitmap(800, 1200, PixelFormat.Format24bppRgb);
            try
            {
                using (var g = Graphics.FromImage(label))
                using (var format = new StringFormat())
                {
                    g.Clear(Color.White);
                    // Glyphs are drawn without antialiasing, so the threshold in Encode sees pure
                    // black or white pixels.
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
                    format.FormatFlags = StringFormatFlags.LineLimit;
                    var body = string.Join("\n", lines);

                    // Body sizes 42 down to 24 in steps of 2 are tried, and the first that fits is
                    // used. The title is 1.7 times the body size but never below 48 px: size 42
                    // gives 71.4 px, while size 24 gives 40.8, raised to 48.
                    for (var size = 42; size >= 24; size -= 2)
                    using (var titleFont = new Font("Arial", Math.Max(48, size * 1.7f), FontStyle.Bold, GraphicsUnit.Pixel))
                    using (var bodyFont = new Font("Arial", size, FontStyle.Regular, GraphicsUnit.Pixel))
                    {
                        // Text wraps at 720 px, the 800 px width less 40 px margins on both sides.
                        // Heights are rounded up and given 12 px slack.
                        var titleHeight = (float)Math.Ceiling(g.MeasureString(title.Trim(), titleFont, 720, format).Height) + 12;
                        var bodyHeight = (float)Math.Ceiling(g.MeasureString(body, bodyFont, 720, format).Height) + 12;
                        // The 100 px allowance covers the 40 px top margin and the 20 px and 28 px
                        // gaps around the rule. 1120 leaves a bottom margin on the 1200 px label.
                        if (titleHeight > 330 || titleHeight + bodyHeight + 100 > 1120)
                        {
                            continue;
                        }

                        g.DrawString(title.Trim(), titleFont, Brushes.Black,
                            new RectangleF(40, 40, 720, titleHeight), format);
                        var ruleY = 40 + titleHeight + 20;
                        using (var pen = new Pen(Color.Black, 3))
                        {
                            g.DrawLine(pen, 40, ruleY, 760, ruleY);
                        }
                        g.DrawString(body, bodyFont, Brushes.Black,
                            new RectangleF(40, ruleY + 28, 720, bodyHeight), format);
                        return label;
                    }
                    // This is reached only when even size 24 does not fit.
                    throw new ArgumentException("Der Text passt nicht lesbar auf das Etikett. Bitte kürzen.");
                }
            }
            catch
            {
                // Every failure disposes the bitmap, the no-fit exception included, so the caller
                // owns it only on success.
                label.Dispose();
                throw;
            }
        }

        public static string Encode(Bitmap bitmap, int copies)
        {
            // The range matches ValidCopies, but here a bad count is an error instead of a reset
            // to 3.
            if (copies < 1 || copies > 999)
            {
                throw new ArgumentOutOfRangeException("copies");
            }
            if (bitmap.Width != 800 || bitmap.Height != 1200)
            {
                throw new ArgumentException("Falsches Etikettenformat.");
            }
            // Each 24bpp pixel is three bytes. Rows are addressed by stride because a row may be
            // padded beyond 800 × 3 bytes.
            var data = bitmap.LockBits(new Rectangle(0, 0, 800, 1200),
                ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                var stride = Math.Abs(data.Stride);
                var bytes = new byte[stride * 1200];
                Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
                var hex = new StringBuilder(240000);
                for (var y = 0; y < 1200; y++)
                {
                    // Each row has 100 bytes, and each byte packs 8 horizontal pixels with the
                    // leftmost in the most significant bit.
                    for (var byteIndex = 0; byteIndex < 100; byteIndex++)
                    {
                        var value = 0;
                        for (var bit = 0; bit < 8; bit++)
                        {
                            var offset = y * stride + (byteIndex * 8 + bit) * 3;
                            // The three channels sum to between 0 and 765, and a sum below 384
                            // counts as black. A grey of 128,128,128 sums to exactly 384 and stays
                            // white.
                            var luma = bytes[offset] + bytes[offset + 1] + bytes[offset + 2];
                            if (luma < 384)
                            {
                                value |= 1 << (7 - bit);
                            }
                        }
                        // Two hex digits per byte give 1200 × 100 × 2 = 240000 characters, the
                        // capacity reserved above.
                        hex.Append(value.ToString("X2"));
                    }
                }
                // The ^GFA header declares 120000 bytes in total with 100 bytes per row, matching
                // the loops. ^PQ sets how many copies print.
                return "^XA^PW800^LL1200^LH0,0^FO0,0^GFA,120000,120000,100,"
                    + hex + "^FS^PQ" + copies + ",0,1,N^XZ";
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }
    }
}
