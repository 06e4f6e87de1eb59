// Stand-in for the engine's saved trees and its math types. A tree holds a slot's name, transform,
// component types and children; it is written as JSON whatever format is asked for.
using System.Text.Json;
using Elements.Core;

namespace Elements.Core
{
    public record struct float3(float x, float y, float z);

    public record struct floatQ(float x, float y, float z, float w);
}

namespace FrooxEngine
{
    public class DataTreeDictionary
    {
        public string Name { get; set; } = "";
        public float3 Position { get; set; }
        public floatQ Rotation { get; set; }
        public float3 Scale { get; set; }
        public List<string> Components { get; set; } = [];
        public List<DataTreeDictionary> Children { get; set; } = [];
    }

    public enum DataTreeFormat { Binary }

    public static class DataTreeConverter
    {
        public static void Save(DataTreeDictionary data, Stream stream, DataTreeFormat format) => JsonSerializer.Serialize(stream, data);

        public static DataTreeDictionary LoadAuto(Stream stream) => JsonSerializer.Deserialize<DataTreeDictionary>(stream)!;
    }
}
