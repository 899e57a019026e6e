/*
 * Unit tests of loading and saving Settings and of LabelRenderer's rendering and encoding, on
 * temporary files. The assembly attribute stops test classes from running in parallel, so the
 * windows, message loops and real input of JobTests never overlap.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LabelOMatic
{
    public class LabelTests
    {
        private static string TempFile()
        {
            // The folder is not created here; tests create it when they need a file before saving.
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "einstellungen.json");
        }

        [Fact]
        public void LoadRefusesAnEmptyFileAndRepairsCopiesAndTemplates()
        {
            var path = TempFile();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "");
            // An empty file is refused instead of being read as defaults.
            Assert.Throws<InvalidDataException>(() => Settings.Load(path));

            // Copies 0 becomes the default 3; the null entry and the blank-named template are
            // dropped, leaving "A", whose copies of 1000 is also reset to 3.
            File.WriteAllText(path, "{\"copies\":0,\"templates\":[null,{\"name\":\" \"},{\"name\":\"A\",\"copies\":1000}]}");
            var settings = Settings.Load(path);
            Assert.Equal(3, settings.copies);
            Assert.Equal("A", Assert.Single(settings.templates).name);
            Assert.Equal(3, settings.templates[0].copies);

            // 999 copies is kept, and null templates becomes an empty list.
            File.WriteAllText(path, "{\"copies\":999,\"templates\":null}");
            settings = Settings.Load(path);
            Assert.Equal(999, settings.copies);
            Assert.Empty(settings.templates);
        }

        [Fact]
        public void SaveCreatesTheFolderAndKeepsTheLastVersionAsBak()
        {
            var path = TempFile();
            // Saving creates the missing folder; the second save keeps the previous content in the
            // .bak file.
            new Settings { heading = "Erste" }.Save(path);
            new Settings { heading = "Zweite" }.Save(path);
            Assert.Equal("Zweite", Settings.Load(path).heading);
            Assert.Equal("Erste", Settings.Load(path + ".bak").heading);
        }

        [Fact]
        public void RenderReportsWhatDoesNotFit()
        {
            Assert.Equal("Bitte eine Überschrift eingeben.", Assert.Throws<ArgumentException>(() => LabelRenderer.Render(" ", "x")).Message);
            Assert.Equal("Bitte mindestens einen Inhaltseintrag eingeben.", Assert.Throws<ArgumentException>(() => LabelRenderer.Render("A", " \r\n ")).Message);
            // 20000 characters are refused as too long, and 60 short lines as too many to fit
            // legibly.
            Assert.Equal("Der Text ist zu lang. Bitte kürzen.", Assert.Throws<ArgumentException>(() => LabelRenderer.Render("A", new string('x', 20000))).Message);
            Assert.StartsWith("Der Text passt nicht lesbar", Assert.Throws<ArgumentException>(() => LabelRenderer.Render("A", string.Concat(Enumerable.Repeat("Zeile\n", 60)))).Message);
        }

        [Fact]
        public void EncodeSetsABitForEachDarkPixelAndRefusesWrongInput()
        {
            // An 800×1200 image is accepted, while a 10×10 one is refused.
            using (var label = new Bitmap(800, 1200))
            {
                using (var g = Graphics.FromImage(label)) g.Clear(Color.White);
                label.SetPixel(0, 0, Color.Black);
                // Grey 100 counts as dark and grey 200 as light.
                label.SetPixel(9, 1, Color.FromArgb(100, 100, 100));
                label.SetPixel(10, 1, Color.FromArgb(200, 200, 200));
                var zpl = LabelRenderer.Encode(label, 12);
                // 23 is the length of the header prefix; 800 px make 100 bytes a row, and 1200
                // rows make 120000 bytes, written as 240000 hex digits.
                var hex = zpl.Substring(zpl.IndexOf("^GFA,120000,120000,100,") + 23, 240000);
                // Pixel (0,0) is the high bit of byte 0, "80"; row 1 starts at byte 100, and pixel
                // 9 is the second bit of byte 101, "40".
                Assert.Equal("80" + new string('0', 198) + "0040", hex.Substring(0, 204));
                Assert.Equal(2, hex.Replace("0", "").Length);
                Assert.EndsWith("^FS^PQ12,0,1,N^XZ", zpl);
                // Both 0 and 1000 copies are out of range.
                Assert.Throws<ArgumentOutOfRangeException>(() => LabelRenderer.Encode(label, 0));
                Assert.Throws<ArgumentOutOfRangeException>(() => LabelRenderer.Encode(label, 1000));
            }
            using (var small = new Bitmap(10, 10)) Assert.Throws<ArgumentException>(() => LabelRenderer.Encode(small, 1));
        }
    }
}
