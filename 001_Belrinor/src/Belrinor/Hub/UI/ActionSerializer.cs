using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using Belrinor.Hub.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Belrinor.Hub.UI
{
    public class ActionSerializer
    {
        public static string SerializeExportModel(ExportModel exportModel)
            {
                var settings = new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> { new BaseActionConverter() }
                };

                return JsonConvert.SerializeObject(exportModel, settings);
            }

            public static ExportModel DeserializeExportModel(string json)
            {
                
                var settings = new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> { new BaseActionConverter() }
                };
                
                return JsonConvert.DeserializeObject<ExportModel>(json, settings);
            }

        /// <summary>
        /// File.AppendAllText creates the file if it does not exist; each call adds one indented
        /// JSON array after whatever is already there. Errors are logged and never thrown.
        /// </summary>
        public static void SaveActionsToFile(string filePath, List<ExportModel> exports, ILog _logger)
        {
            var settings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.None,
                Converters = {
                    new BaseActionConverter(),
                    new StringEnumConverter(new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy(), true)
                },
                Formatting = Formatting.Indented,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore  // If there are any reference loops
            };

            try
            {
                string serializedActions = JsonConvert.SerializeObject(exports, settings);

                File.AppendAllText(filePath, serializedActions);
                _logger.Debug("Actions saved to file.");
            }
            catch (Exception ex)
            {
                _logger.Error("Error serializing actions: " + ex.Message);
            }
        }

        /// <summary>
        /// Appends to the list passed in rather than replacing it. A missing, empty or
        /// whitespace-only file adds nothing, and a parse error is logged with the list left
        /// unchanged.
        /// </summary>
        public static void ReadActionsFromFile(string filePath, List<ExportModel> exports, ILog _logger)
        {
            if (File.Exists(filePath))
            {
                try
                {
                    string fileContents = File.ReadAllText(filePath);
                    if (!string.IsNullOrWhiteSpace(fileContents))
                    {
                        var settings = new JsonSerializerSettings
                        {
                            TypeNameHandling = TypeNameHandling.None,
                            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                            Converters = {
                                new BaseActionConverter(),
                                new StringEnumConverter(new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy(), true),
                            }
                        };

                        // The recorder appends one array per prompt: read every one, in order.
                        var deserializedActions = new List<ExportModel>();
                        using (var reader = new JsonTextReader(new StringReader(fileContents)) { SupportMultipleContent = true })
                            while (reader.Read())
                                deserializedActions.AddRange(JsonSerializer.Create(settings).Deserialize<List<ExportModel>>(reader) ?? new List<ExportModel>());

                        exports.AddRange(deserializedActions);
                    }
                }
                catch (Exception e)
                {
                    _logger?.Error($"Error parsing action from replay file: {e.Message}");
                }
            }
        }
    }
}
