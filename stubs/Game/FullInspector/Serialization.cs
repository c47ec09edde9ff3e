// Stand-in for the inspector package's serialization helpers: a JSON serializer of public instance fields (properties and engine-object references are not stored), used to copy game state as text.
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace FullInspector {
    public abstract class BaseSerializer {
        public abstract string Serialize(Type storageType, object value);
        public abstract object Deserialize(Type storageType, string serializedState);
    }

    /// <summary>Stores every public instance field (recursively) as JSON; enums as numbers, cycles cut.</summary>
    public class FullSerializerSerializer : BaseSerializer {
        private static readonly JsonSerializerOptions Options = CreateOptions();

        private static JsonSerializerOptions CreateOptions() {
            DefaultJsonTypeInfoResolver resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(info => {
                if (info.Kind != JsonTypeInfoKind.Object) return;
                for (int i = info.Properties.Count - 1; i >= 0; i--)
                    if (!(info.Properties[i].AttributeProvider is FieldInfo) || typeof(UnityEngine.Object).IsAssignableFrom(info.Properties[i].PropertyType))
                        info.Properties.RemoveAt(i);
            });
            return new JsonSerializerOptions {
                IncludeFields = true,
                TypeInfoResolver = resolver,
                ReferenceHandler = ReferenceHandler.IgnoreCycles,
                NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
            };
        }

        public override string Serialize(Type storageType, object value) { return JsonSerializer.Serialize(value, storageType, Options); }
        public override object Deserialize(Type storageType, string serializedState) { return JsonSerializer.Deserialize(serializedState, storageType, Options); }
    }

    public static class SerializationHelpers {
        public static string SerializeToContent<T, TSerializer>(T value) where TSerializer : BaseSerializer, new() {
            return new TSerializer().Serialize(typeof(T), value);
        }

        public static T DeserializeFromContent<T, TSerializer>(string content) where TSerializer : BaseSerializer, new() {
            return (T)new TSerializer().Deserialize(typeof(T), content);
        }
    }
}
