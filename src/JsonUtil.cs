/*
 * Wraps JavaScriptSerializer for the server's response envelope, a top-level object holding
 * serverResponseResult and serverResponseObject. JsonParser flattens only top-level object values
 * into a dictionary for lookups through ExtractValueFromDictionary, and ExtractValue combines the
 * two to read one field of serverResponseObject. JsonParserNested returns the whole tree and is
 * used when the payload is an array. JsonParser and ExtractValue turn failures into empty results,
 * while JsonParserNested lets exceptions reach the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace VAgent.Installer
{
    /// <summary>
    /// Json Util class
    /// </summary>
    public static class JsonUtil
    {
        /// <summary>
        /// Parse json into dictionary
        /// </summary>
        /// <param name="i_Json">Json to parse</param>
        /// <returns>Dictionary result</returns>
        public static Dictionary<string, object> JsonParser(string i_Json)
        {
            // Never null: empty input or a parse failure gives an empty dictionary.
            Dictionary<string, object> result = new Dictionary<string, object>();

            if (!string.IsNullOrEmpty(i_Json))
            {
                try
                {
                    JavaScriptSerializer Jss = new JavaScriptSerializer();
                    // Lifts the serializer's default length limit so large responses still parse.
                    Jss.MaxJsonLength = Int32.MaxValue;

                    // Only a top-level JSON object enumerates as key/value pairs; an array or a
                    // scalar throws inside this loop and ends in the catch with whatever was
                    // collected.
                    foreach (KeyValuePair<string, object> data in Jss.DeserializeObject(i_Json) as ICollection)
                    {
                        if (!result.ContainsKey(data.Key))
                        {
                            // The "as" cast stores non-object values as null, so
                            // {"a":{"x":1},"b":5} gives a mapped to a dictionary and b mapped to
                            // null.
                            result.Add(data.Key, data.Value as Dictionary<string, object>);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(string.Format("JsonParser(): {0}", ex.Message.ToString()));
                    Logger.Trace(string.Format("Json: {0}", i_Json));
                }
            }

            return result;
        }

        /// <summary>
        /// Parse json into dictionary
        /// </summary>
        /// <param name="i_Json">Json to parse</param>
        /// <returns>Dictionary result</returns>
        public static Dictionary<string, object> JsonParserNested(string i_Json)
        {
            // Parse errors, and a top-level value that is not an object (which fails the cast),
            // throw to the caller.
            JavaScriptSerializer Jss = new JavaScriptSerializer();
            Jss.MaxJsonLength = Int32.MaxValue;

            if (string.IsNullOrEmpty(i_Json))
            {
                return null;
            }

            return (Dictionary<string, object>)Jss.DeserializeObject(i_Json);
        }

        /// <summary>
        /// Extract a value from JSON by value key
        /// </summary>
        /// <param name="i_Response">The response JSON</param>
        /// <param name="i_Value">The value key</param>
        /// <returns>The value</returns>
        public static string ExtractValue(string i_Response, string i_Value)
        {
            // For {"serverResponseObject":{"token":"t"}} and key "token" the result is "t"; any
            // missing piece or failure gives "".
            string result = string.Empty;

            try
            {
                if (!string.IsNullOrEmpty(i_Response))
                {
                    var jsonParser = JsonUtil.JsonParser(i_Response);
                    if (jsonParser != null && jsonParser.ContainsKey("serverResponseObject"))
                    {
                        var dictionaryKey = JsonUtil.ExtractValueFromDictionary(jsonParser["serverResponseObject"] as Dictionary<string, object>, i_Value);
                        result = dictionaryKey != null ? dictionaryKey.ToString() : string.Empty;
                    }
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Extract value from dictionary
        /// </summary>
        /// <param name="i_Object">The object to parse the dictionary from</param>
        /// <param name="i_Key">The object key to seek after</param>
        /// <returns></returns>
        public static object ExtractValueFromDictionary(object i_Object, string i_Key)
        {
            // Returns null when the object is not a string-keyed dictionary, the key is absent or
            // its value is null; otherwise the raw value.
            Dictionary<string, object> dictionary = null;

            try
            {
                if(i_Object != null)
                {
                    dictionary = i_Object as Dictionary<string, object>;
                }
            }
            catch
            {
            }

            if (dictionary == null || !dictionary.ContainsKey(i_Key) || dictionary[i_Key] == null)
            {
                return null;
            }

            return dictionary[i_Key];
        }

        /// <summary>
        /// Convert json response to object array
        /// </summary>
        /// <param name="i_Response">json to convert</param>
        /// <returns>object array</returns>
        public static object[] ConvertServerResponseToObjectArray(string i_Response)
        {
            object[] result = null;

            if(!string.IsNullOrEmpty(i_Response))
            {
                var jsonParser = JsonUtil.JsonParserNested(i_Response);
                if(jsonParser != null && jsonParser.ContainsKey("serverResponseObject"))
                {
                    // null when serverResponseObject is not a JSON array.
                    result = jsonParser["serverResponseObject"] as object[];
                }
            }

            return result;
        }
    }
}
