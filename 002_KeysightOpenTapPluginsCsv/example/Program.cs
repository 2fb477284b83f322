using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using OpenTap;

namespace Keysight.OpenTap.Plugins.Csv.Example
{
    public class Address
    {
        public string City { get; set; }
        public int Zip { get; set; }
    }

    public class Channel
    {
        public string Name { get; set; }
        public double Gain { get; set; }
    }

    public class ExampleSettings
    {
        public string Title { get; set; }
        public Address Address { get; set; } = new Address();
        public List<Channel> Channels { get; set; } = new List<Channel>();

        public override string ToString() => $"Title={Title}; Address={Address.City} {Address.Zip}; Channels=[{string.Join(", ", Channels.Select(c => c.Name + ":" + c.Gain))}]";
    }

    /// <summary>Exports a settings object as CSV (file given as the argument, or settings.csv in the temp folder), reads it back into a fresh object and prints both.</summary>
    static class Program
    {
        static void Main(string[] args)
        {
            var exported = new ExampleSettings
            {
                Title = "Bench, north",
                Address = new Address { City = "Santa Rosa", Zip = 95403 },
                Channels = { new Channel { Name = "CH1", Gain = 1.5 }, new Channel { Name = "CH2", Gain = -3 } }
            };
            var path = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "settings.csv");
            var matrix = new SettingsImportExport(AnnotationCollection.Annotate(exported)).GetMatrix();
            File.WriteAllLines(path, matrix.Select(row => string.Join(",", row.Select(Quote))));
            Console.WriteLine($"Wrote {path}:");
            Console.Write(File.ReadAllText(path));

            var imported = new ExampleSettings();
            new SettingsImportExport(AnnotationCollection.Annotate(imported)).SetMatrix(ReadCsv(File.ReadAllText(path)));
            Console.WriteLine("Exported:  " + exported);
            Console.WriteLine("Read back: " + imported);
        }

        static string Quote(string cell) => cell.IndexOfAny(new[] { ',', '"', '\n' }) < 0 ? cell : "\"" + cell.Replace("\"", "\"\"") + "\"";

        static string[][] ReadCsv(string text)
        {
            var rows = new List<string[]>();
            var row = new List<string>();
            var cell = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted && c == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else if (c == '"') quoted = !quoted;
                else if (quoted || c != ',' && c != '\n' && c != '\r') cell.Append(c);
                else if (c == ',') { row.Add(cell.ToString()); cell.Clear(); }
                else if (c == '\n') { row.Add(cell.ToString()); cell.Clear(); rows.Add(row.ToArray()); row.Clear(); }
            }
            return rows.ToArray();
        }
    }
}
