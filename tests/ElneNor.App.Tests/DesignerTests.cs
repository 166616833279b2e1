/*
 * Tests the designer's data side. ThemeCatalog builds templates and applies themes, and
 * FontSyncService.CaptureRequirements records the fonts a layout needs into RequiredFonts. The
 * first test mirrors save, export and import through System.Text.Json. A template must therefore
 * survive the JSON round trip with its widgets and font list intact.
 */
using System.Text.Json;
using ElneNor.App.Designer;
using ElneNor.App.Services;
using ElneNor.Core.Models;

namespace ElneNor.App.Tests;

public class DesignerTests
{
    [Theory]
    [InlineData("Classic")]
    [InlineData("Compact")]
    [InlineData("Graphs")]
    public void A_built_in_template_saves_with_its_fonts_and_reads_back_as_fpsv_json(string name)
    {
        // What the designer's Save/Export do: capture the fonts, then write the layout as indented JSON.
        var layout = ThemeCatalog.BuildTemplate(name);
        FontSyncService.CaptureRequirements(layout);
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, name + ".fpsv.json");
        File.WriteAllText(file, JsonSerializer.Serialize(layout, new JsonSerializerOptions { WriteIndented = true }));

        // What Import does.
        var back = JsonSerializer.Deserialize<OverlayLayout>(File.ReadAllText(file))!;
        // Only type, sensor and position are compared, so other widget fields are not checked by
        // this round trip.
        Assert.Equal(layout.Widgets.Select(w => (w.Type, w.SensorId, w.X, w.Y)), back.Widgets.Select(w => (w.Type, w.SensorId, w.X, w.Y)));
        // fps and graphs default to bold, stats to normal, all in the layout's font.
        Assert.Equal(["Consolas|Bold|Normal", "Consolas|Normal|Normal"],
            back.RequiredFonts.Select(f => $"{f.Family}|{f.Weight}|{f.Style}").Order());
    }

    [Fact]
    public void Capturing_fonts_keeps_a_known_hash_after_a_font_pick_and_skips_images()
    {
        // 64 characters, the length of a hex SHA-256, already recorded for the layout's own font.
        var hash = new string('a', 64);
        var layout = new OverlayLayout
        {
            FontFamily = "Orbitron",
            RequiredFonts = { new OverlayFontRequirement { Family = "Orbitron", Weight = "Normal", Style = "Normal", Sha256 = hash } },
            Widgets =
            {
                new WidgetConfig { Type = "stat" },                      // its FontAssetHash was cleared by a font pick
                new WidgetConfig { Type = "image", FontFamily = "Arial" },
                new WidgetConfig { Type = "text", FontFamily = "Arial", FontStyle = "Italic" },
            }
        };
        FontSyncService.CaptureRequirements(layout);
        // The stat widget has no font of its own, so it uses the layout's font and matches the
        // existing entry, whose known hash is kept. The image widget adds nothing. The text widget
        // adds a new entry that is bold by default, keeps its italic style, and has an empty hash
        // because none is known yet.
        Assert.Equal([("Orbitron", "Normal", "Normal", hash), ("Arial", "Bold", "Italic", "")],
            layout.RequiredFonts.Select(f => (f.Family, f.Weight, f.Style, f.Sha256)));
    }

    [Fact]
    public void A_theme_recolours_values_text_and_shapes_and_keeps_images()
    {
        var layout = ThemeCatalog.BuildTemplate("Graphs");
        layout.Widgets.Add(new WidgetConfig { Type = "rect", Color = "#123456" });
        layout.Widgets.Add(new WidgetConfig { Type = "image", Color = "#123456" });
        var ocean = ThemeCatalog.Themes.First(t => t.Name == "Ocean");
        ThemeCatalog.Apply(ocean, layout);
        Assert.Equal(ocean.Background, layout.BackgroundColor);
        // The order follows the Graphs template's widgets, then the two added ones. Three template
        // widgets take the accent and two take the text colour. The added rect takes the theme
        // background, and the image keeps its own colour.
        Assert.Equal([ocean.Accent, ocean.Accent, ocean.Accent, ocean.Text, ocean.Text, ocean.Background, "#123456"],
            layout.Widgets.Select(w => w.Color));
    }
}
