/*
 * Converts BaseAction subclasses to and from JSON without type-name metadata, using the ActionType
 * property to tell them apart. Writing reflects over the runtime type's public properties, so
 * subclass fields appear even where the declared type is BaseAction. Reading builds the matching
 * subclass from ActionType and lets the serializer fill in the rest.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Belrinor.Hub.UI
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "IdentifierTypo")]
    public class BaseActionConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(BaseAction).IsAssignableFrom(objectType);
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value), "Value cannot be null.");
            }

            var jsonObject = new JObject();

            // Null-valued properties are left out, so on reading they keep whatever the new
            // instance's constructor gave them.
            foreach (PropertyInfo property in value.GetType().GetProperties())
            {
                var propValue = property.GetValue(value);
                if (propValue != null)
                {
                    jsonObject.Add(property.Name, JToken.FromObject(propValue, serializer));
                }
            }

            jsonObject.WriteTo(writer);
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            var jsonObject = JObject.Load(reader);
            // The key must be exactly "ActionType" because the JObject indexer is case-sensitive;
            // WriteJson emits that name from the property.
            var actionType = jsonObject["ActionType"].ToString();

            // Parsing ignores case, so camelCase names written by StringEnumConverter, such as
            // "importClip", still match; a numeric string also parses, and one with no case below
            // throws InvalidOperationException.
            if (!Enum.TryParse<ActionType>(actionType, true, out var type))
            {
                throw new JsonSerializationException($"Unknown ActionType: {actionType}");
            }

            BaseAction action = type switch
            {
                ActionType.CreateProject => new CreateProjectAction(),
                ActionType.ImportClip => new ImportClipAction(),
                ActionType.Title => new TitleAction(),
                ActionType.AddToProjectMedia => new AddToProjectMediaAction(),
                ActionType.RecordTimelineCursorPosition => new RecordTimelineCursorPosition(),
                ActionType.SetTimelineCursorPosition => new SetTimelineCursorPosition(),
                _ => throw new InvalidOperationException("Unknown ActionType")
            };

            serializer.Populate(jsonObject.CreateReader(), action);
            
            return action;
        }
    }
}
