using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ParameterExchange.Core
{
    /// <summary>
    /// Saved presets: one JSON file in the add-in's own folder under the user's application data.
    /// The path is worked out on every call, so it follows the environment.
    /// </summary>
    public static class LinkDefinitionStore
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>The add-in's own folder under the user's application data.</summary>
        public static string Folder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
                         "ParameterExchange");

        public static string FilePath => Path.Combine(Folder, "presets.json");

        /// <summary>Every saved preset; an empty list when none was saved yet.</summary>
        public static List<LinkDefinition> LoadAll()
        {
            string path = FilePath;
            if (!File.Exists(path)) return new List<LinkDefinition>();
            return JsonSerializer.Deserialize<List<LinkDefinition>>(File.ReadAllText(path), Options) ?? new List<LinkDefinition>();
        }

        /// <summary>Stores the preset, replacing one of the same name.</summary>
        public static void Save(LinkDefinition definition)
        {
            List<LinkDefinition> all = LoadAll().Where(p => p.Name != definition.Name).ToList();
            all.Add(definition);
            string path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(all, Options));
        }
    }
}
