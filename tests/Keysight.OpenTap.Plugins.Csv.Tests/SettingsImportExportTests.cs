/*
 * Checks that SettingsImportExport writes an annotated object's settings to a string matrix and
 * reads them back onto another object, covering flags, nested objects and lists. It also checks
 * that a matrix without the index column is refused.
 */
using System.IO;
using Keysight.OpenTap.Plugins.Csv;
using OpenTap;
using Xunit;

public class SettingsImportExportTests
{
    [Flags]
    public enum Modes { None = 0, Fast = 1, Safe = 2, Loud = 4 }

    public class Inner { public string Label { get; set; } public int Level { get; set; } }

    public class Sample
    {
        public string Name { get; set; }
        public double Ratio { get; set; }
        public Modes Modes { get; set; }
        public Inner Nested { get; set; } = new Inner();
        /// <summary>
        /// Items and Numbers start as empty lists, so the collection initializers below add to them
        /// and the import target has lists to fill.
        /// </summary>
        public List<Inner> Items { get; set; } = new List<Inner>();
        public List<int> Numbers { get; set; } = new List<int>();
    }

    [Fact]
    public void RoundTripsScalarsNestedObjectsListsAndFlags()
    {
        var source = new Sample
        {
            Name = "bench", Ratio = 0.25, Modes = Modes.Fast | Modes.Loud,
            Nested = new Inner { Label = "in", Level = 3 },
            Items = { new Inner { Label = "a", Level = 1 }, new Inner { Label = "b", Level = 2 } },
            Numbers = { 5, 6, 7 }
        };
        var matrix = new SettingsImportExport(AnnotationCollection.Annotate(source)).GetMatrix();

        var target = new Sample();
        new SettingsImportExport(AnnotationCollection.Annotate(target)).SetMatrix(matrix);

        // Fast | Loud must come back as both flags together.
        Assert.Equal(("bench", 0.25, Modes.Fast | Modes.Loud), (target.Name, target.Ratio, target.Modes));
        Assert.Equal(("in", 3), (target.Nested.Label, target.Nested.Level));
        Assert.Equal(new[] { ("a", 1), ("b", 2) }, target.Items.Select(i => (i.Label, i.Level)));
        Assert.Equal(new[] { 5, 6, 7 }, target.Numbers);
    }

    [Fact]
    public void ImportWithoutIndexColumnThrows()
    {
        // The matrix has one header row and one value row but no index column, so the import
        // throws InvalidDataException.
        var matrix = new[] { new[] { "Name" }, new[] { "bench" } };
        var importer = new SettingsImportExport(AnnotationCollection.Annotate(new Sample()));
        Assert.Throws<InvalidDataException>(() => importer.SetMatrix(matrix));
    }
}
