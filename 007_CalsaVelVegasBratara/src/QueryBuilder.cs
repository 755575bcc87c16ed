/*
 * Builds a URL query string by reflecting over an object's public properties. Each non-null
 * property becomes an escaped name=value pair, and the pairs are joined with ampersands. Append
 * returns this, so several objects, such as authentication and then a request, can add to one
 * query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RestSharp.Extensions;
using RestSharp.Serializers;

namespace CalsaVel.Vegas.Bratara
{
    public class QueryBuilder
    {
        private List<string> queryParameters = new List<string>();

        public QueryBuilder Append<Type>(Type obj)
        {
            foreach(var propertyInfo in typeof(Type).GetProperties())
            {
                var value = propertyInfo.GetValue(obj);
                if (value == null) continue;

                // Returns value of SerializeAs
                var serialzableAttribute = propertyInfo.GetAttribute<SerializeAsAttribute>();
                // Booleans are lowercased, so true is sent as true instead of True.
                if (value is bool)
                {
                    value = value.ToString().ToLower();
                }

                 // Prevents exception due to failed serialization
                var escapedValue = Uri.EscapeDataString(value.ToString());
                var kv = $"{serialzableAttribute?.Name ?? propertyInfo.Name}={escapedValue}";

                queryParameters.Add(kv);
            }

            return this;
        }
        
        public override string ToString() => string.Join("&", queryParameters);
    }
}
