using System.Collections.Generic;
using Belrinor.Hub.UI;
using Newtonsoft.Json;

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
    }
}
